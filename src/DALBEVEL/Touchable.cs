/*
 * Abstract base declaring the touch-up, touch-down and drag callbacks that touch-driven scene
 * objects implement.
 */
using UnityEngine;

namespace DALBEVEL
{
    public abstract class Touchable : MonoBehaviour
    {
        public abstract void OnTouchUp(Vector3 at);
        public abstract void OnTouchDown(Vector3 at);
        public abstract void OnDrag(Vector3 start, Vector3 end);
    }
}
