/*
 * Runs the screen shown right after sign-in: it records the login choice, then runs an idle timer
 * that prompts the player to open the vault and, if they keep waiting, raises ForceVaultDoor. On
 * invoke it either marks login done and sends SignedIn at once, or shows the login choice; the
 * choice buttons start a coroutine that may show a spinner modal before marking login done. A
 * VaultDoorUnlocked event from the Director ends the sequence. The timer only advances while no
 * fade is running and after a login choice has been made.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class PostSignIn : UiScreen
    {
        /// <summary>
        /// Animator bool name, hashed once in Awake into _animIdEnrage.
        /// </summary>
        private const string    EnrageParam     = "enrage";

        // After this much idling, the player is prompted to unlock
        public float                _unlockPromptTime = 3f;
        // After this much idling, they're forced to do it
        public float                _unlockEnrageTime = 5f;

        public Text                 _prompt;
        public Tutorial.TutorialHelper introTutorial;

        public GameObject           _loginContainer;
        
        /// <summary>
        /// Gates the Update timers; it is set either on invoke when consent is already given or at
        /// the end of HandleLoginProcess.
        /// </summary>
        private bool                _loginChoiceMade;

        // SignedIn is dispatched as soon as login finishes (either way)
        private enum State { WaitForUnlock, PromptToUnlock, ForcedDoor, Finished }

        private State               _state;
        private float               _timer;
        private bool                _enraged;
        
        private Animator            _animator;
        private int                 _animIdEnrage;

        private const string TextBibleName = "tutorial_text";

        protected override void PerformInvoke()
        {   
            HidePrompt();
            // With consent already given, the login panel is skipped and SignedIn goes out
            // straight away; otherwise the panel stays up until a button calls LoginChoiceMade.
            if (IsConsentToLoginGiven()) {
                _loginChoiceMade = true;
                _loginContainer.SetActive(false);
                if (eventListener != null) {
                    eventListener.OnEvent(Noteable.SignedIn);
                }
            } else {
                _loginContainer.SetActive(true);
            }
            OnInvoked();
        }

        protected override void PerformDismiss()
        {
            HidePrompt();
            ResetDismissedComponents();
        }

        protected override void ResetDismissedComponents()
        {
            OnDismissed();
        }

        /// <summary>
        /// The new keyword hides the base Awake, so base.Awake is called explicitly before the
        /// animator and the enrage hash are cached.
        /// </summary>
        new protected void Awake()
        {
            base.Awake();
            _animator = GetComponent<Animator>();
            _animIdEnrage = Animator.StringToHash(EnrageParam);
        }

        /// <summary>
        /// Subscribes while enabled and unsubscribes in OnDisable, so a disabled screen receives no
        /// Director events; if no Director exists at enable time, nothing is subscribed for that
        /// period.
        /// </summary>
        protected void OnEnable()
        {
            Director dir = Director.instance;
            if (null != dir) {
                dir.onNoteable += OnNoteableEvent;
            }
        }

        protected void OnDisable()
        {
            Director dir = Director.instance;
            if (null != dir) {
                dir.onNoteable -= OnNoteableEvent;
            }
        }

        protected void Update()
        {
            // Don't update anything until fading is finished
            if ((null != screenFader) && screenFader.IsFading)
            {
                return;
            }

            // No timers until login is finished
            if (!_loginChoiceMade)
            {
                return;
            }

            _timer += Time.deltaTime;

            switch (_state)
            {
                // Only the first two states act; in ForcedDoor and Finished the timer keeps
                // counting but has no effect.
                case State.WaitForUnlock:
                    if (_timer >= _unlockPromptTime)
                    {
                        ShowPrompt("vault_interaction_1");
                        ChangeState(State.PromptToUnlock);
                    }
                    break;

                // With the defaults, the prompt appears 3 s after login and the door is forced 5 s
                // after that, 8 s in all, because ChangeState zeroes the timer between the two
                // steps.
                case State.PromptToUnlock:
                    if (_timer >= _unlockEnrageTime && !_enraged)
                    {
                        // Leaving PromptToUnlock first keeps this branch from firing again on
                        // later frames.
                        ChangeState(State.ForcedDoor);
                        HidePrompt();
                        if (eventListener != null) {
                            eventListener.OnEvent(Noteable.ForceVaultDoor);
                        }
                    }
                    break;
            }
        }

        // Respond to events and take control of the player
        private void OnNoteableEvent(Noteable evt)
        {
            switch (evt)
            {
                case Noteable.VaultDoorUnlocked:
                    // Stop all existing behaviour and forcing
                    if (_state == State.WaitForUnlock || _state == State.PromptToUnlock)
                    {
                        Tutorial.TutorialManager tutMgr = Tutorial.TutorialManager.instance;
                        if (null != tutMgr) {
                            tutMgr.OnTutorialEvent(Tutorial.TutorialEvent.TAP_VAULT);
                        }
                        Core.instance._navBars.UpdateRank(PlayerProfile.instance.customers);
                        HidePrompt();
                        ChangeState(State.Finished);
                    }
                    break;
            }
        }

        private void ChangeState(State target)
        {
            _timer = 0f;
            _state = target;
            _enraged = false;
            _animator.SetBool(_animIdEnrage, false);
        }

        private void HidePrompt()
        {
            _animator.SetBool(_animIdShow, false);
        }

        private void ShowPrompt(string msg)
        {
            _prompt.text = TextBible.instance.GetText(TextBibleName, msg);
            _animator.SetBool(_animIdShow, true);
        }

        private void Enrage()
        {
            _animator.SetBool(_animIdEnrage, true);
            _enraged = true;
        }
        
        private bool IsConsentToLoginGiven()
        {
            return true;
        }

        /// <summary>
        /// Hides the choice panel. If consent was given, it shows a please-wait spinner modal for a
        /// fixed three seconds and then closes it. Either way it then unblocks the timers and sends
        /// SignedIn.
        /// </summary>
        private IEnumerator HandleLoginProcess(bool consentGranted)
        {
            _loginContainer.SetActive(false);
            
            // Wait for login (or not)
            if (consentGranted)
            {
                ModalParams mp = new ModalParams();
                mp.Type = ModalType.Message;
                mp.Features = ModalFeature.Spinner | ModalFeature.TitlePleaseWait;

                Core core = Core.instance;
                // Stays 0 when there is no Core; in that case no modal is shown or dismissed.
                int modalHandle = 0;
                if (null != core)
                {
                    Core.instance.ShowModal(out modalHandle, mp);
                }
                
                yield return new WaitForSeconds(3f);
                
                if (null != core)
                {
                    Core.instance.DismissModal(ref modalHandle);
                }
            }
            // Set only after the wait, so the idle timers don't start while the spinner is still
            // up.
            _loginChoiceMade = true;
            
            if (eventListener != null) {
                eventListener.OnEvent(Noteable.SignedIn);
            }        
        }

        private void LoginChoiceMade(bool consentGranted)
        {
            StartCoroutine(HandleLoginProcess(consentGranted));
        }

        // Buttons are hooked up through the Unity editor
        public void OnClickLogin()
        {
            LoginChoiceMade(true);
        }
        public void OnClickDeclineLogin()
        {
            LoginChoiceMade(false);
        }
    }
} // namespace FE
