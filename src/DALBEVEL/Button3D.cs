/*
 * Sends a release touch to the director's current screen as the configured message string; press
 * and drag do nothing.
 */
using UnityEngine;

namespace DALBEVEL
{
    public class Button3D : Touchable
    {
        public string _message;

        public override void OnTouchUp(Vector3 at)
        {
            UiScreen currentScreen = Director.instance.currentScreen;
            if (null != currentScreen)
            {
                // The button passes itself as sender along with _message.
                currentScreen.HandleMessage(this, _message);
            }
        }

        public override void OnTouchDown(Vector3 at)
        {
        }

        public override void OnDrag(Vector3 start, Vector3 end)
        {
        }
    }
}
