/*
 * Runs the sign-in screen. It shows a nickname field filled in from the saved nickname or from a
 * name derived from the device, checks the text as it is typed, and on sign-in renames the player
 * through the profile before hiding. PerformInvoke resets the state and starts the show animation.
 * OnSignIn either hides straight away when the nickname is unchanged, or runs the RenamePlayer
 * coroutine, which waits for the rename callback. OnMenuHidden sends the SignedIn event only if
 * sign-in succeeded, and status and error messages go to an on-screen log capped at six lines.
 */
using Brameren;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class SignIn : UiScreen
    {
        public GameObject   _loginControls;
        public InputField   _inputNickname;
        public Text         _nicknameDisplay;
        public Button       _buttonSignIn;

        public Text _logText;

        private float _logTimer;

        List<string> _logList = new List<string>();
        string _logString = string.Empty;
        private const int MAX_LINES = 6;

        private Animator _animator;

        private bool _signedIn;

        private string previousInput = string.Empty;

        protected void Awake()
        {
            base.Awake();

            _animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Appends a formatted message unless it equals the last line, drops the oldest entry once
        /// there are more than MAX_LINES, and rebuilds the displayed text from the list. Example: a
        /// seventh distinct message makes the count 7, so the first entry is removed and the text
        /// shows entries 2 to 7.
        /// </summary>
        private void AddLogString(string fmt, params object[] p)
        {
            string txt = string.Format(fmt, p);
            bool updateText = false;
            if (_logList.Count == 0 || _logList[_logList.Count-1] != txt)
            {
                _logList.Add(txt);
                if (String.IsNullOrEmpty(_logString))
                {
                    _logString = txt;
                }
                else
                {
                    _logString = _logString + "\n" + txt;
                }

                updateText = true;

                UnityEngine.Debug.Log(txt);
            }

            if (_logList.Count > MAX_LINES)
            {
                _logList.RemoveAt(0);
                updateText = true;
            }

            if (updateText)
            {
                if (_logString.Length > 0)
                {
                    _logString = _logList[0];
                    for (int i = 1; i < _logList.Count; i++)
                    {
                        _logString += "\n" + _logList[i];
                    }
                }
                else
                {
                    _logString = string.Empty;
                }
                _logText.text = _logString;
            }
        }

        protected override void PerformInvoke()
        {
            // Cleared so that a previous sign-in does not make OnMenuHidden report SignedIn again.
            _signedIn = false;
            
            AddLogString("SignIn START");
            InitialiseNickname();
            _loginControls.SetActive(true);

            AddLogString("Welcome. Please sign in");
            Show();
        }

        protected override void PerformDismiss()
        {
            Hide();
        }

        protected override void ResetDismissedComponents()
        {
            OnDismissed();
        }

        void Show()
        { 
            _animator.SetBool(_animIdShow, true);
        }

        void Hide()
        {
            _animator.SetBool(_animIdShow, false);
        }

        /// <summary>
        /// Sends SignedIn only when _signedIn was set by OnSignIn or RenamePlayer, then finishes
        /// dismissal through ResetDismissedComponents.
        /// </summary>
        public void OnMenuHidden()
        {
        	if ( _signedIn && (null != eventListener) )
            {
                eventListener.OnEvent(Noteable.SignedIn);
            }

            ResetDismissedComponents();
        }

        public void OnMenuShown()
        {
            OnInvoked();
        }

        public void CheckInput( string input )
        {
            // An invalid edit is undone by restoring the last accepted text, so previousInput
            // holds the last text that passed the check.
            if ( !RegexHelper.IsValidNickName( input, false ) )
            {
                _inputNickname.text = previousInput;
            }
            
            previousInput = _inputNickname.text;
        }
        
        private void InitialiseNickname()
        {
            string nickname;

            if (PlayerProfile.instance.nickChosen)
            {
                nickname = PlayerProfile.instance.nick;
            }
            else
            {
                nickname = GenerateNickname();
            }

            _nicknameDisplay.text   = nickname;
            _inputNickname.text     = nickname;
        }

        /// <summary>
        /// Builds a default nickname from the device name, falling back to the device model when
        /// the name is empty or unknown. The name is cut at the first match among a straight
        /// apostrophe, a curly apostrophe, " iPhone" and " iPad", tried in that order. Example:
        /// "Office iPad's" becomes "Office iPad", because the apostrophe is checked before " iPad".
        /// </summary>
        public static string GenerateNickname()
        {
            string deviceName = SystemInfo.deviceName;

            if (string.IsNullOrEmpty(deviceName) || deviceName.Contains("<unknown>"))
            {
                deviceName = SystemInfo.deviceModel;
            }

            int idx;

            if (   ((idx = deviceName.IndexOf("'", StringComparison.OrdinalIgnoreCase)) >= 0)
                || ((idx = deviceName.IndexOf('’')) >= 0)
                || ((idx = deviceName.IndexOf(" iPhone", StringComparison.OrdinalIgnoreCase)) >= 0)
                || ((idx = deviceName.IndexOf(" iPad", StringComparison.OrdinalIgnoreCase)) >= 0)
                || ((idx = deviceName.IndexOf(" ipad", StringComparison.OrdinalIgnoreCase)) >= 0)
                )
            {
                deviceName = deviceName.Substring(0, idx);
            }

            return deviceName;
        }

        public void OnSignIn()
        {
            UnityEngine.Debug.Log("OnSignIn pressed");

            // The name is read from the display text, not the input field. An empty name does
            // nothing, and an unchanged, already chosen nickname signs in without a rename
            // request.
            string name = _nicknameDisplay.text.Trim();
            if (name.Length > 0)
            {
                PlayerProfile player = PlayerProfile.instance;
                if (player.nickChosen && name == player.nick)
                {
                    _signedIn = true;
                    Hide();
                }
                else
                {
                    StartCoroutine(RenamePlayer(_nicknameDisplay.text.Trim()));
                }
            }
        }
        
        /// <summary>
        /// Hides the sign-in button while the request runs so it cannot be sent twice, then yields
        /// a frame at a time until the callback fires.
        /// </summary>
        IEnumerator RenamePlayer(string nick)
        {
            bool waiting = true;
            string error = null;
            string result = string.Empty;

            _buttonSignIn.gameObject.SetActive(false);

            PlayerProfile.instance.RenamePlayer(nick, false, (string err, string res) =>
                {
                    waiting = false;
                    error = err;
                    result = res;
                } );

            while (waiting)
            {
                yield return null;
            }

            // Success needs an empty error and a result of exactly "OK". On failure, a result
            // other than OK is replaced by localized text looked up by the result code, and that
            // text replaces any error. The button then comes back so the player can retry.
            bool resultWasOK = (!string.IsNullOrEmpty(result)) && (result == "OK");

            if (!string.IsNullOrEmpty(error) || !resultWasOK)
            {
                if (result != "OK")
                {
                    error = TextBible.instance.GetText("error_codes_text", result);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    AddLogString(error);
                }
                _buttonSignIn.gameObject.SetActive(true);
                _signedIn = false;
            }
            else
            {
                _signedIn = true;
                Hide();
            }
        }
    }
}
