/*
 * Stores one curve control point as a position (_abcissa), a value and a tangent; CopyTo
 * duplicates those fields and hideFlags.
 */
using UnityEngine;

namespace DALBEVEL {
    public class ControlPoint : ScriptableObject {
        public float _abcissa;
        public Vector3 _ordinate;
        public Vector3 _tangent;

        public void CopyTo(ControlPoint target) {
            target.hideFlags = hideFlags;
            target._abcissa = _abcissa;
            target._ordinate = _ordinate;
            target._tangent = _tangent;
        }
    }
}
