using UnityEngine;
using UnityEngine.UI;

using System;

namespace DALBEVEL
{
    // Controls the three callouts shown at the nav bars on the Home and Shop screens
    // Chat bubbles also extend from here, but they're never shown at the same time
    public class NavCallouts : MonoBehaviour
    {
        /// <summary>
        /// One callout slot. Its background object is toggled to show or hide the whole callout,
        /// and its label holds the text.
        /// </summary>
        [Serializable]
        public class Callout
        {
            public Image _background;
            public Text _label;
        }
        /// <summary>
        /// Animator parameter names; these must match the trigger names in the controller.
        /// </summary>
        const string ShowParam = "show";
        const string HideParam = "hide";

        // Switching between different callout types is really fiddly in Unity's animation
        // Workaround is to just have three different callout backgrounds, one for each tab that they're used on
        public Callout[] _multiLabel;

        private Animator        _animator;
        private int             _idShow;
        private int             _idHide;
        private bool            _shown;

        private Action<int>     _onClickMulti;
        private Action          _onVisibilityChange;

        protected void Awake()
        {
            _animator = this.GetComponent<Animator>();
        }

        protected void Start()
        {
            // Trigger ids are hashed once here and reused by every Show and Hide call.
            _idShow = Animator.StringToHash(ShowParam);
            _idHide = Animator.StringToHash(HideParam);
        }

        // The chat bubble and challenges panel get their text from outside
        public void Initialise(string content, Color colour, Action<int> onClick) {
            // This overload fills only the first slot and hides all the others. _multiLabel needs
            // at least one entry.
            int i = 0;
            Initialise(_multiLabel[i++], content, colour);

            int c = _multiLabel.Length;
            while (i < c) {
                _multiLabel[i++]._background.gameObject.SetActive(false);
            }
            _onClickMulti = onClick;
        }

        // The items on the shop page have multiple callouts, but can scroll left or right
        public void Initialise(string[] content, Color[] colours, Action<int> onClick)
        {
            // Calculate how many items we'll be displayng (clamped to maximum)
            int i = 0;
            // Only as many slots as both arrays allow are filled, e.g. 3 slots and 5 strings fill
            // 3. colours needs at least that many entries.
            int c = Mathf.Min(_multiLabel.Length, content.Length);
            while (i < c)
            {
                Callout call = _multiLabel[i];
                Initialise(call, content[i], colours[i]);
                i++;
            }

            // Leftover slots are hidden, e.g. 3 slots and 2 strings hide the third.
            c = _multiLabel.Length;
            while (i < c) {
                _multiLabel[i++]._background.gameObject.SetActive(false);
            }
            _onClickMulti = onClick;
        }

        private void Initialise(Callout call, string content, Color colour) {
            call._background.gameObject.SetActive(true);
            call._background.color = colour;
            call._label.text = content;
        }

        // Alert the caller the first time (only) we finish our state transitions
        // Or alert them right away if we're already showing
        public void Show(Action onVisibilityChange)
        {
            // Clearing the opposite trigger stops a queued hide from playing straight after the
            // show.
            _animator.SetTrigger(_idShow);
            _animator.ResetTrigger(_idHide);

            // Already shown, so no OnShown will come and the caller is answered now. Otherwise any
            // older pending callback fires early and is replaced, so at most one is ever pending.
            if (_shown) {
                if (null != onVisibilityChange) {
                    onVisibilityChange();
                }
            }
            else {
                Action pending = _onVisibilityChange;
                _onVisibilityChange = onVisibilityChange;
                if (null != pending)
                {
                    pending();
                }
            }
        }

        public void Hide(Action onVisibilityChange)
        {
            _animator.SetTrigger(_idHide);
            _animator.ResetTrigger(_idShow);

            // Mirror of Show. If already hidden no OnHidden will come, so the caller is answered
            // at once.
            if (_shown) {
                Action pending = _onVisibilityChange;
                _onVisibilityChange = onVisibilityChange;
                if (null != pending)
                {
                    pending();
                }
            }
            else {
                if (null != onVisibilityChange) {
                    onVisibilityChange();
                }
            }
        }

        // Buttons get hooked up on the Unity animation timeline
        public void OnClickMulti(int index) {
            if (null != _onClickMulti)
            {
                _onClickMulti(index);
            }
        }

        // We need to know when transitions are done, so the chat bubble can complete
        // EG so we don't interrupt it in the middle of showing
        public void OnShown() {
            // The pending callback runs once and is cleared, so a later transition cannot repeat
            // it.
            _shown = true;
            Action pending = _onVisibilityChange;
            _onVisibilityChange = null;
            if (null != pending)
            {
                pending();
            }
        }

        public void OnHidden() {
            _shown = false;
            Action pending = _onVisibilityChange;
            _onVisibilityChange = null;
            if (null != pending)
            {
                pending();
            }
        }
    }

} // namespace FE
