/*
 * Evaluates a cubic spline through control points, each pairing an abscissa with a position.
 * UpdateDerivatives must run after the points change: it solves for each point's second
 * derivative, held at zero at both ends, and stores it in the point's _tangent field. Evaluate
 * finds the segment that holds t and blends the end positions and those second derivatives into a
 * position and a unit direction. Abscissae must be strictly increasing, because both the search
 * and the divisions rely on it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALBEVEL {
    public class CubicSpline : ScriptableObject {
        
        public float startsAt {
            get {
                float t = 0.0f;
                if(0 < _controlPoints.Count ) {
                    t = _controlPoints[0]._abcissa;
                }
                return t;
            }
        }

        public float endsAt {
            get {
                float t = 0.0f;
                if ( 0 < _controlPoints.Count ) {
                    t = _controlPoints[ _controlPoints.Count - 1 ]._abcissa;
                }
                return t;
            }
        }

        public List<ControlPoint> _controlPoints = new List<ControlPoint>();

        /// <summary>
        /// With one point the spline is just that point, so its stored _tangent is returned as is,
        /// without normalizing.
        /// </summary>
        public void Evaluate(float t, out Vector3 position, out Vector3 tangent) {
            if ( _controlPoints.Count == 1 ) {
                position = _controlPoints[ 0 ]._ordinate;
                tangent = _controlPoints[ 0 ]._tangent;
                return;
            }

            // Clamping makes values past either end evaluate the end segment at its boundary
            // instead of extrapolating.
            t = Mathf.Clamp(t, startsAt, endsAt);

            var count = _controlPoints.Count;
            var left = 0;
            var right = count - 1;
            int center;

            // Narrows to adjacent points with left abscissa <= t < right abscissa; t equal to the
            // last abscissa falls in the final segment. Example: abscissae 0,1,2,3 and t = 1.5
            // give center 1 (left = 1), then center 2 (right = 2).
            while (right - left > 1) {
                center =  (right + left) / 2;
                if (_controlPoints[center]._abcissa > t) {
                    right = center;
                }
                else {
                    left = center;
                }
            }

            var delta = _controlPoints[right]._abcissa - _controlPoints[left]._abcissa;
            float leftFactor = (_controlPoints[right]._abcissa - t) / delta;
            float rightFactor = (t - _controlPoints[left]._abcissa) / delta;
            // The A^3 - A terms vanish at both ends of the segment, so the correction never moves
            // the curve off the control points.
            float leftFactorCube = leftFactor * leftFactor * leftFactor - leftFactor;
            float rightFactorCube = rightFactor * rightFactor * rightFactor - rightFactor;
            float leftFactord = -1.0f / delta;
            float rightFactord = 1.0f / delta;
            float leftFactorCubed = leftFactord * (3 * leftFactor * leftFactor - 1);
            float rightFactorCubed = rightFactord * (3 * rightFactor * rightFactor - 1);

            position = leftFactor * _controlPoints[left]._ordinate + rightFactor * _controlPoints[right]._ordinate;
            position += (leftFactorCube * _controlPoints[left]._tangent + rightFactorCube * _controlPoints[right]._tangent) * delta * delta / 6.0f;

            // Chain-rule derivative of the position formula; only its direction is kept after
            // Normalize.
            tangent = leftFactord * _controlPoints[left]._ordinate + rightFactord * _controlPoints[right]._ordinate;
            tangent += (leftFactorCubed * _controlPoints[left]._tangent + rightFactorCubed * _controlPoints[right]._tangent) * delta * delta / 6.0f;
            tangent.Normalize();
        }

        /// <summary>
        /// Null parent leaves local results; TransformVector applies the parent's scale, so the
        /// tangent may no longer be unit length.
        /// </summary>
        public void Evaluate(Transform parent, float t, out Vector3 position, out Vector3 tangent) {
            Evaluate(t, out position, out tangent);
            if(null != parent) {
                position = parent.TransformPoint(position);
                tangent = parent.TransformVector(tangent);
            }
        }

        /// <summary>
        /// Needs at least one point, since the n - 1 array size must not be negative; with two
        /// points both ends are zero and the segment is a straight line.
        /// </summary>
        public void UpdateDerivatives() {

            // https://en.wikipedia.org/wiki/Spline_(mathematics)#Algorithm_for_computing_natural_cubic_splines

            var controlPoints = this._controlPoints;
            var n = controlPoints.Count;
            var u = new Vector3[ n - 1 ];

            controlPoints[ 0 ]._tangent = Vector3.zero;
            for ( var i = 1; i < n - 1 ; ++i ) {
                var bp = controlPoints[ i ];
                var prevbp = controlPoints[ i - 1 ];
                var nextbp = controlPoints[ i + 1 ];

                // Relative position of point i between its neighbours, e.g. abscissae 0, 1, 3 give
                // p = 1/3.
                float p = ( bp._abcissa - prevbp._abcissa ) / ( nextbp._abcissa - prevbp._abcissa );

                // Forward elimination, done per axis; here _tangent holds the elimination factor,
                // not yet the second derivative.
                var denominator = p * prevbp._tangent + Vector3.one * 2;
                var common = p - 1;

                bp._tangent.x = common / denominator.x;
                bp._tangent.y = common / denominator.y;
                bp._tangent.z = common / denominator.z;

                u[ i ] = ( nextbp._ordinate - bp._ordinate ) / ( nextbp._abcissa - bp._abcissa ) - ( bp._ordinate - prevbp._ordinate ) / ( bp._abcissa - prevbp._abcissa );
                u[ i ] = 6.0f * u[ i ] / ( nextbp._abcissa - prevbp._abcissa ) - p * u[ i - 1 ];
                u[ i ].x /= denominator.x;
                u[ i ].y /= denominator.y;
                u[ i ].z /= denominator.z;
            }

            controlPoints[ _controlPoints.Count - 1 ]._tangent = Vector3.zero;
            // Back substitution: each factor times the next point's finished value, plus u, gives
            // the second derivative. Point 0 stays zero because its factor and u[0] are both zero.
            for ( int i = controlPoints.Count - 2; i >= 0; --i ) {
                var bp = controlPoints[ i ];
                var nextbp = controlPoints[ i + 1 ];
                bp._tangent.x *= nextbp._tangent.x;
                bp._tangent.y *= nextbp._tangent.y;
                bp._tangent.z *= nextbp._tangent.z;
                bp._tangent += u[ i ];
            }
        }

    }
}
