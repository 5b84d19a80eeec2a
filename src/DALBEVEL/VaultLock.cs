/*
 * Passes touches on the lock to its door: every press goes through, drags go through only once the
 * door has reported unlocking, and releases are ignored. _spinState goes from 0 to 2 when the
 * door's OnDoorUnlocked callback fires, cueing the spot effect, and a frontend reset sets it back
 * to 0.
 */
using UnityEngine;

namespace DALBEVEL
{
    public class VaultLock : Touchable
    {
        public VaultDoor _door;
        public UISpotEffectOnCue _spot;

        private int _spinState;

        protected void Start()
        {
            Director director = Director.instance;
            if (null != director)
            {
                director.onResetFrontend += OnResetFrontend;
            }

            // _door must be assigned; += keeps any other handlers already set on the door's
            // callback.
            _door.OnDoorUnlocked += OnNotifyDoorUnlocked;
        }

        protected void OnDestroy()
        {
            Director director = Director.instance;
            if (null != director)
            {
                director.onResetFrontend -= OnResetFrontend;
            }
        }


        public override void OnTouchUp(Vector3 at)
        {
        }

        public override void OnTouchDown(Vector3 at)
        {
            _door.OnTouchDown(at);
        }

        public override void OnDrag(Vector3 start, Vector3 end)
        {
            if (2 == _spinState)
            {
                _door.OnDrag(start, end);
            }
        }

        private void OnNotifyDoorUnlocked()
        {
            // The check for 0 means the spot effect cues only once per frontend reset.
            if (0 == _spinState)
            {
                if (null != _spot)
                {
                    _spot.Cue();
                }

                _spinState = 2;
            }
        }


        private void OnDoorUnlocked()
        {
            _spinState = 2;
        }

        private void OnResetFrontend()
        {
            _spinState = 0;
        }
    }
}
