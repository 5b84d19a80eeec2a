/*
 * Runs a screen with a support button that slides in and out through an Animator bool, and lets
 * the player ask for help by email or open the terms and privacy links held in the text tables.
 * Invoke and dismiss copy the shared animation speed, then set or clear the show flag. OnShown
 * then reports to OnInvoked, and OnHidden resets the support button before OnDismissed.
 */
namespace DALBEVEL
{
    using UnityEngine;
    using UnityEngine.UI;

    public class UserDisabled : UiScreen {
        public Button _supportButton;
        private Animator _animator;

        protected void Awake() {
            base.Awake();
            // The Animator must be on the same object, since PerformInvoke and PerformDismiss use
            // this cached reference.
            _animator = this.GetComponent<Animator>();
        }

        protected System.Collections.IEnumerator Start() {
            yield break;
        }

        static private string GetText(string key) {
            return TextBible.instance.GetText("general_text", key);
        }

        void ShowEmailError() {
            ModalParams modalParams = new ModalParams();
            modalParams.Type = ModalType.Error;
            modalParams.Title = GetText("EMAIL_ERROR");
            modalParams.Message = GetText("EMAIL_NOT_ENABLED");
            modalParams.Features = ModalFeature.Ok;
            int modalHandle;
            // The handle is not kept, and the modal offers only the Ok feature.
            Core.instance.ShowModal(out modalHandle, modalParams);
        }

        public void GetHelp() {
            // The error modal appears only when the mail attempt reports failure.
            if (!MailHelper.TrySendEmail("EMAIL_HELP_ADDRESS",
                                         "EMAIL_HELP_HEADER",
                                         "EMAIL_HELP_BODY")) {
                ShowEmailError();
            }
        }

        static void OpenURL(string volume, string key) {
            // The link is looked up by volume and key and sent to analytics before the browser
            // opens it.
            string url = TextBible.instance.GetText(volume, key);
            MetaAnalytics.OnOpenURL(url);
            Application.OpenURL(url);
        }

        public void OnClickToU() {
            OpenURL("title_screen_text", "TOU_FULL_TOU_LINK");
        }

        public void OnClickPrivacy() {
            OpenURL("options_text", "PRIVACY_POLICY_LINK");
        }

        protected override void PerformInvoke() {
            // The speed comes from the shared screen state before the show flag changes.
            _animator.speed = state._mecanimSpeed;
            Show();
        }

        protected override void PerformDismiss() {
            _animator.speed = state._mecanimSpeed;
            Hide();
        }

        protected override void ResetDismissedComponents() {
            // The Reset trigger returns the button's animation to its start before the base class
            // is told the dismissal is complete.
            _supportButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            OnDismissed();
        }

        void Show() {
            _animator.SetBool(_animIdShow, true);
        }

        void Hide() {
            _animator.SetBool(_animIdShow, false);
        }

        public void OnHidden() {
            ResetDismissedComponents();
        }

        public void OnShown() {
            OnInvoked();
        }

    }
}
