/*
 * Runs the options screen, which shows and toggles the music, sound and vibration settings kept in
 * the player profile. It also shows the player's public ID and a build label. It offers help and
 * feedback email, a privacy link, purchase history, and switching saved-game accounts through
 * Google Play services. Labels are filled once in Start and again on each later enable. Each
 * toggle writes the profile first and then rewrites its label. PerformInvoke and PerformDismiss
 * flip the animator's show flag, and OnShown and OnHidden report back to the base class.
 */
namespace DALBEVEL
{
    using System;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.SceneManagement;

    public class UserOptions : UiScreen {
        public Button musicToggle;
        public Button soundToggle;
        public Button vibrationToggle;
        public Button supportButton;
        public Button feedbackButton;
        public GameObject profilesButton;
        public GameObject profilesShadow;
        public Text musicLabel;
        public Text soundLabel;
        public Text vibrationLabel;
        public Text PlayerIDText;
        public Text BuildVersionText;

        private Animator _animator;
        /// <summary>
        /// This is set only at the end of Start. OnEnable checks it because Unity runs OnEnable
        /// before Start on first activation, and the labels are not yet set up at that point.
        /// </summary>
        private bool _started;

        protected void Awake() {
            base.Awake();
            _animator = this.GetComponent<Animator>();
        }

        protected System.Collections.IEnumerator Start() {
            // The label is given a fixed literal.
            BuildVersionText.text = "0.3.3614";
            Brameren.GooglePlayServicesHelper.Instance.DialogTitleText = GetText("GPS_DIALOG_TITLE");
            Brameren.GooglePlayServicesHelper.Instance.SaveGameDescriptionText = GetText("GPS_SAVE_GAME_DESCRIPTION");
            // The profiles button and its shadow follow the authentication state only as read
            // here. OnEnable does not refresh them.
            profilesButton.SetActive(Brameren.GooglePlayServicesHelper.Instance.Authenticated);
            profilesShadow.SetActive(Brameren.GooglePlayServicesHelper.Instance.Authenticated);
            OnPlayerProfileUpdated(PlayerProfile.instance);
            _started = true;
            yield break;
        }

        protected void OnEnable() {
            if (_started) {
                OnPlayerProfileUpdated(PlayerProfile.instance);
            }
        }

        static private string GetText(string key) {
            return TextBible.instance.GetText("general_text", key);
        }

        static private string GetOptionsText(string key) {
            return TextBible.instance.GetText("options_text", key);
        }

        public override void OnPlayerProfileUpdated(PlayerProfile pp) {
            // A null profile leaves every label as it was.
            if (null != pp) {
                // Any volume above zero counts as on, so 0.4 shows MUSIC_ON and 0 shows MUSIC_OFF.
                musicLabel.text = GetOptionsText(pp.musicVolume > 0f ? "MUSIC_ON" : "MUSIC_OFF");
                soundLabel.text = GetOptionsText(pp.sfxVolume > 0f ? "SOUND_ON" : "SOUND_OFF");
                vibrationLabel.text = GetOptionsText(pp.vibrationEnabled ? "VIBRATION_ON" : "VIBRATION_OFF");
                PlayerIDText.text = pp.publicID;
            }
        }

        void ShowEmailError() {
            ModalParams modalParams = new ModalParams();
            modalParams.Type = ModalType.Error;
            modalParams.Title = GetText("EMAIL_ERROR");
            modalParams.Message = GetText("EMAIL_NOT_ENABLED");
            modalParams.Features = ModalFeature.Ok;
            int modalHandle;
            Core.instance.ShowModal(out modalHandle, modalParams);
        }

        public void GetHelp() {
            if (!MailHelper.TrySendEmail("EMAIL_HELP_ADDRESS",
                                         "EMAIL_HELP_HEADER",
                                         "EMAIL_HELP_BODY")) {
                ShowEmailError();
            }
        }

        public void GetFeedback() {
            if (!MailHelper.TrySendEmail("EMAIL_FEEDBACK_ADDRESS",
                                         "EMAIL_FEEDBACK_HEADER",
                                         "EMAIL_HELP_BODY")) {
                ShowEmailError();
            }
        }

        public void PurchaseHistory() {
            // The event is dropped when no listener is attached.
            if (eventListener != null) {
                eventListener.OnEvent(Noteable.PurchaseHistory);
            }
        }

        public void ToggleMusic() {
            PlayerProfile pp = PlayerProfile.instance;
            // A volume within float tolerance of zero means music is off, so the toggle enables
            // it. A volume of 0 gives enable true, and 0.4 gives false. The label uses this
            // computed flag rather than rereading the profile.
            bool enable = Mathf.Approximately(pp.musicVolume, 0.0f);
            pp.SetMusicEnabled(enable);
            musicLabel.text = GetOptionsText(enable ? "MUSIC_ON" : "MUSIC_OFF");
        }

        public void ToggleSound() {
            PlayerProfile pp = PlayerProfile.instance;
            // This follows the same rule as music, applied to the effects volume.
            bool enable = Mathf.Approximately(pp.sfxVolume, 0.0f);
            pp.SetSfxEnabled(enable);
            soundLabel.text = GetOptionsText(enable ? "SOUND_ON" : "SOUND_OFF");
        }

        public void ToggleVibration() {
            PlayerProfile pp = PlayerProfile.instance;
            // Vibration is a plain bool. The label reads the profile after the set, so it shows
            // whatever SetVibrationEnabled stored.
            pp.SetVibrationEnabled(!pp.vibrationEnabled);
            vibrationLabel.text = GetOptionsText(pp.vibrationEnabled ? "VIBRATION_ON" : "VIBRATION_OFF");
        }

        static void OpenURL(string volume, string key) {
            string url = TextBible.instance.GetText(volume, key);
            MetaAnalytics.OnOpenURL(url);
            Application.OpenURL(url);
        }

        public void OnClickPrivacy() {
            OpenURL("options_text", "PRIVACY_POLICY_LINK");
        }

        public void OnClickProfiles() {
            Meta.Instance.googlePlayServices.ShowSaveGamesUI(
                (Action<string>)
                delegate(string userId) {
                    // A null ID or the current public ID ends the callback with nothing changed.
                    if (null == userId) {
                        return;
                    }
                    if (PlayerProfile.instance.publicID == userId) {
                        return;
                    }
                    // The inner callback captures this local and passes it by ref to
                    // DismissSmallModal, so the status modal it closes is the one opened here.
                    int modalHandle = 0;
                    ModalParams modalParams = new ModalParams();
                    modalParams.Type = ModalType.Status;
                    modalParams.Message = TextBible.instance.GetText("general_text", "COMMUNICATING");
                    Core.instance.ShowSmallModal(out modalHandle, modalParams);
                    PlayerProfile.instance.SwitchAccount(userId,
                                                         (Action<bool>)
                                                         delegate(bool success) {
                                                             Debug.Log("account switched: " + success);
                                                             // The status modal is closed on both success and
                                                             // failure, before the result is checked.
                                                             Core.instance.DismissSmallModal(ref modalHandle);
                                                             if (!success) {
                                                                 return;
                                                             }
                                                             // The bank scene loads only after a successful
                                                             // switch. On failure the player stays on this
                                                             // screen.
                                                             SceneManager.LoadScene("bank");
                                                         });
                });
        }

        protected override void PerformInvoke() {
            _animator.speed = state._mecanimSpeed;
            Show();
        }

        protected override void PerformDismiss() {
            _animator.speed = state._mecanimSpeed;
            Hide();
        }

        /// <summary>
        /// The animators on these four buttons are reset before the base class is told the
        /// dismissal is complete.
        /// </summary>
        protected override void ResetDismissedComponents() {
            musicToggle.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            soundToggle.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            supportButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            feedbackButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            OnDismissed();
        }

        void Show() {
            _animator.SetBool(_animIdShow, true);
        }

        void Hide() {
            _animator.SetBool(_animIdShow, false);
        }

        public void OnClickBack() {
            // Back does nothing when no Director instance exists.
            if (null != Director.instance) {
                Director.instance.OnClickBack();
            }
        }

        public void OnHidden() {
            ResetDismissedComponents();
        }

        public void OnShown() {
            OnInvoked();
        }

    }
}
