/*
 * Scales the drag threshold at Awake by screen density, using it unscaled when the DPI is unknown.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DALBEVEL {
    public class DPIAdjustor : MonoBehaviour {

        public EventSystem eventSystem;
        public float targetThreshold = 7f;
        public float referenceDPI = 326;

        private void Awake() {

            var dpi = Screen.dpi;
            if ( dpi <= 0 ) {
                eventSystem.pixelDragThreshold = Mathf.RoundToInt( targetThreshold );
            } else {
                // e.g. 7 / 326 * 460 ≈ 9.88, so 10 pixels.
                eventSystem.pixelDragThreshold = Mathf.RoundToInt( targetThreshold / referenceDPI * dpi );
            }
        }
    }
}
