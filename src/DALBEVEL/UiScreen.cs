/*
 * Base for UI screens that are shown and hidden through Invoke and Dismiss. Each call sets the
 * invoking or dismissing flag, enables or disables the GraphicRaycasters on direct children, and
 * records whether back navigation caused it. It then stores a completion callback, hands off to
 * the subclass's PerformInvoke or PerformDismiss, and notifies the tutorial manager if one exists.
 * Subclasses call OnInvoked or OnDismissed when their transition ends; that clears the flag and
 * runs the stored callback once. Preload follows the same pattern through PerformPreload and
 * OnPreloaded.
 */
using System;
using Brameren;
using Ads;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Tutorial;

namespace DALBEVEL
{
    public abstract class UiScreen : MonoBehaviour
    {
        public enum NetworkErrorMethod
        {
            Default,
            BackOut
        }

        private const string QuitApplicationName = "android_quit";

        private const string ShowParam = "show";
        private const string PurchaseParam = "purchase";

        /// <summary>
        /// Hashed once so that subclasses can drive their animators by integer id instead of by
        /// string.
        /// </summary>
        protected static readonly int _animIdShow = Animator.StringToHash(ShowParam);
        protected static readonly int _animIdPurchase = Animator.StringToHash(PurchaseParam);

        protected Action _onInvoked;
        protected Action _onDismissed;
        protected bool _invokedWithBack;
        protected bool _dismissedWithBack;
        protected bool _showingQuitModal;

        protected static string GetGeneralText(string key)
        {
            return TextBible.instance.GetText("general_text", key);
        }

        protected abstract void PerformInvoke();

        protected abstract void PerformDismiss();

        protected abstract void ResetDismissedComponents();

        public Definition definitions { get; set; }
        public FlowState state { get; set; }
        public IEventListener eventListener { get; set; }
        public IScreenFader screenFader { get; set; }
        public IVaultThief vaultThief { get; set; }
        public IGachaContainer gachaContainer { get; set; }
        public SeatingPlan seating { get; set; }
        public IAdService adService { get; set; }
        public bool isInvoking { get; private set; }
        public bool isDismissing { get; private set; }

        public bool wasDismissedWithBack
        {
            get { return _dismissedWithBack; }
        }

        protected virtual void Awake()
        {
            // Raycasters start disabled, so the screen ignores touches until it is invoked.
            EnableRaycasters(false);
        }

        public void Invoke(bool isBack, Action onInvoked)
        {
            isInvoking = true;
            isDismissing = false;
            EnableRaycasters(true);

            _invokedWithBack = isBack;
            // Clearing this here means wasDismissedWithBack only reports the most recent
            // dismissal.
            _dismissedWithBack = false;
            _onInvoked = onInvoked;

            PerformInvoke();

            if (TutorialManager.instance != null)
            {
                TutorialManager.instance.OnTutorialEvent(TutorialEvent.ENTER_SCREEN);
            }
        }

        public void Dismiss(bool isBack, Action onDismissed)
        {
            isInvoking = false;
            isDismissing = true;
            // Raycasters are turned off first so that no touch reaches the screen while it
            // animates out.
            EnableRaycasters(false);

            _invokedWithBack = false;
            _dismissedWithBack = isBack;
            _onDismissed = onDismissed;

            PerformDismiss();

            if (TutorialManager.instance != null)
            {
                TutorialManager.instance.OnTutorialEvent(TutorialEvent.LEAVE_SCREEN);
            }
        }

        public virtual void HandleMessage(Touchable source, string content)
        {
        }

        public virtual bool OnBackButtonPressed()
        {
            return false;
        }

        public virtual void OnPlayerProfileUpdated(PlayerProfile pp)
        {
        }

        protected void ShowQuitModal()
        {
            // Stops a second quit modal from stacking on top of the first. Only the No action
            // resets the flag, while Yes leaves the application through the quit scene.
            if (_showingQuitModal)
                return;

            _showingQuitModal = true;

            int modalId;
            var modalParams = new ModalParams
            {
                Type = ModalType.Message,
                Title = GetGeneralText("QUIT_TITLE"),
                Message = GetGeneralText("QUIT_MESSAGE"),
                Features = ModalFeature.Yes | ModalFeature.No,
                OnPositveAction = QuitApplication,
                OnNegativeAction = () => { _showingQuitModal = false; },
            };

            Core.instance.ShowModal(out modalId, modalParams);
        }

        private void QuitApplication()
        {            
            // Single mode unloads every loaded scene and replaces them with the named one.
            SceneManager.LoadScene(QuitApplicationName, LoadSceneMode.Single);
        }

        public virtual NetworkErrorMethod OnNetworkError()
        {
            return NetworkErrorMethod.Default;
        }

        protected void OnInvoked()
        {
            isInvoking = false;

            if (_onInvoked != null)
            {
                _onInvoked();
                // Clearing the callback after it runs means a repeated OnInvoked call does not
                // fire it twice.
                _onInvoked = null;
            }
        }

        protected void OnDismissed()
        {
            isDismissing = false;

            if (_onDismissed != null)
            {
                _onDismissed();
                _onDismissed = null;
            }
        }

        public bool preloaded { get; private set; }

        private Action _onPreloaded;

        public void Preload(Action onPreload)
        {
            _onPreloaded = onPreload;
            // The default PerformPreload completes synchronously, so onPreload can run before
            // Preload returns. Subclasses that load asynchronously must call OnPreloaded
            // themselves.
            PerformPreload();
        }

        protected virtual void PerformPreload()
        {
            OnPreloaded();
        }

        protected void OnPreloaded()
        {
            preloaded = true;

            if (_onPreloaded != null)
            {
                _onPreloaded();
                _onPreloaded = null;
            }
        }

        private void EnableRaycasters(bool enable)
        {
            // Only direct children are checked. Raycasters on this object or on deeper descendants
            // are left as they are.
            var n = transform.childCount;
            for (int i = 0; i < n; ++i)
            {
                var child = transform.GetChild(i);
                var raycaster = child.GetComponent<GraphicRaycaster>();
                if (null != raycaster)
                {
                    raycaster.enabled = enable;
                }
            }
        }
    }
}
