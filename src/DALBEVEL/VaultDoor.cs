/*
 * Drives the vault door through unlock and opening, reacting to touches only after a SignedIn
 * noteable has permitted entry. The first press, release or drag while permitted and still locked
 * runs the unlock coroutine, which calls the OnDoorUnlocked callback, sets the animator's unlock
 * flag and starts the menu intro music. Animation events then step the door through opening and
 * opened, and each step reports a noteable to the director. A ForceVaultDoor noteable unlocks the
 * door without a touch, and a frontend reset returns the door to its closed, locked state.
 */
using System.Collections;
using UnityEngine;
using System;

namespace DALBEVEL
{
    public class VaultDoor : Touchable
    {
        private const string UnlockParam = "unlock";
        private const string OpenParam = "open";

        public UISpotEffectOnCue _spot;

        /// <summary>
        /// 0 = untouched, 1 = touched, 2 = opening, 3 = opened.
        /// </summary>
        private int _openState;
        private bool _permitEntry;

        private Animator _animator;
        private bool _opening;

        /// <summary>
        /// Set only by UnlockDoor and cleared by OnResetFrontend; while true, touches no longer
        /// start an unlock.
        /// </summary>
        public bool unlocked { get; private set; }
        public Action OnDoorUnlocked { get; set; }

        protected void Start()
        {
            _animator = GetComponent<Animator>();
            Director director = Director.instance;

            if (null != director)
            {
                // Trying to prevent negative consequences of reset
                director.onNoteable += OnNoteableEvent;
                director.onResetFrontend += OnResetFrontend;
            }
        }

        protected void OnDestroy()
        {
            Director director = Director.instance;
            if (null != director)
            {
                // Both handlers added in Start are removed here.
                director.onNoteable -= OnNoteableEvent;
                director.onResetFrontend -= OnResetFrontend;
            }
        }

        private bool ShouldReactToContact()
        {
            return _permitEntry && !unlocked;
        }

        public override void OnTouchUp(Vector3 at)
        {
            if (ShouldReactToContact())
            {
                UnlockDoor();
            }
        }

        public override void OnTouchDown(Vector3 at)
        {
            if (ShouldReactToContact())
            {
                UnlockDoor();
            }

            // Marks the first press, but only while no later state has been reached, so a press
            // never moves an opening or opened door backwards.
            if (0 == _openState)
            {
                _openState = 1;
            }
        }

        public override void OnDrag(Vector3 start, Vector3 end)
        {
            if (ShouldReactToContact())
            {
                UnlockDoor();
            }
        }

        private void OpenDoor()
        {
            _opening = true;
            _openState = 2;
            _spot.Cue();
            _animator.SetBool(OpenParam, true);
        }

        // Animation event
        public void OnDoorUnlockedEvent()
        {
            // Ignores repeated unlock events once opening has started, so OpenDoor and the
            // VaultDoorUnlocked noteable happen once per reset.
            if (!_opening)
            {
                OpenDoor();

                Director director = Director.instance;
                if (null != director)
                {
                    director.OnEvent(Noteable.VaultDoorUnlocked);
                }
            }
        }

        public void OnDoorOpenedEvent()
        {
            // Counts as opened only after OpenDoor set state 2; the collider is disabled here and
            // re-enabled only by OnResetFrontend.
            if (2 == _openState)
            {
                _openState = 3;
                GetComponent<Collider>().enabled = false;

                Director director = Director.instance;
                if (null != director)
                {
                    director.OnEvent(Noteable.VaultDoorOpened);
                }
            }
        }

        private void UnlockDoor()
        {
            StartCoroutine(coUnlockDoor());
            // StartCoroutine runs coUnlockDoor up to its first yield straight away, so
            // OnDoorUnlocked subscribers run before unlocked becomes true.
            unlocked = true;
        }

        IEnumerator coUnlockDoor()
        {
            if (null != OnDoorUnlocked)
            {
                OnDoorUnlocked();
            }

            // The unlock animation starts 0.35 s after the callback, and the music starts 0.15 s
            // after that.
            yield return new WaitForSeconds(0.35f);
            _animator.SetBool(UnlockParam, true);
            yield return new WaitForSeconds(0.15f);


            var audioController = AudioController.FindOrLoad();
            audioController.PlayMusic(MusicTag.Menus, MusicCue.Intro, false);
        }

        private void OnNoteableEvent(Noteable noteable)
        {
            switch (noteable)
            {
                case Noteable.SignedIn:
                    _permitEntry = true;
                    break;
                case Noteable.ForceVaultDoor:
                    // Checks _opening rather than unlocked, so the force only takes effect after
                    // sign-in and before the open animation has begun.
                    if (_permitEntry && !_opening)
                    {
                        UnlockDoor();
                    }
                    break;
            }
        }

        private void OnResetFrontend()
        {
            // _permitEntry is kept, so after a reset the door reacts to touches again without
            // another SignedIn.
            _openState = 0;
            _opening = false;
            unlocked = false;
            GetComponent<Collider>().enabled = true;
            _animator.SetBool(OpenParam, false);
            _animator.SetBool(UnlockParam, false);
        }
    }
}
