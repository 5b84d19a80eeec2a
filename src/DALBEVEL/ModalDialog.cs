// ModalDialog.cs
// Display modal dialog for error or message, optionally provide action to execute
// when dialog message is confirmed by player.

using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;

namespace DALBEVEL
{
    /// <summary>
    /// Visibility is driven by the Animator "show" bool: Show sets it true and Dismiss, OnAccept
    /// and OnRefuse set it false. Those three call OnHidden themselves only when the Animator is
    /// disabled; with it enabled, OnHidden must be invoked when the hide transition ends, or the
    /// buttons stay non-interactable and the object is never deactivated.
    /// </summary>
    public class ModalDialog : MonoBehaviour
    {
        /// <summary>
        /// Name of the Animator bool that drives both the show and the hide transitions; Awake
        /// hashes it once into _idShow, and every later read or write uses the hash.
        /// </summary>
        private const string ShowParam = "show";

        public Text _title;
        public Text _message;     // main message area
        public Text _positiveButtonLabel;
        public Text _negativeButtonLabel;
        public Color _cashColor = Color.green;
        public Color _goldColor = Color.yellow;
        public GameObject _buttonAcceptRoot;
        public GameObject _buttonCancelRoot;
        public GameObject _buttons;
        public Button _buttonAccept;
        public Button _buttonCancel;
        public UISpotEffectOnCue _onMessageSpot;
        public UISpotEffectOnCue _onErrorSpot;
        public GameObject _currencyGroup;
        public GameObject _cashSymbol;
        public GameObject _goldSymbol;
        public GameObject _levelSymbol;
        public Text _currencyAmount;

        /// <summary>
        /// Set from ModalParams on every Show; in a non-sticky dialog it runs only after the hide
        /// finishes, by being copied into _onHidden.
        /// </summary>
        private Action _onAccept;     // action to take when positive button clicked
        private Action _onRefuse;     // action to take when negative button clicked
        /// <summary>
        /// Callback deferred until OnHidden: OnAccept or OnRefuse fill it, Dismiss clears it so a
        /// plain dismissal runs neither action, and OnHidden runs it once and nulls it.
        /// </summary>
        private Action _onHidden;
        private int _idShow;
        private Animator _animator;
        private ModalType _invokedType;   // Type of modal
        /// <summary>
        /// True between OnShown and OnHidden; Show reads it so a dialog reshown while already up
        /// keeps its buttons clickable, while a fresh show disables them until OnShown.
        /// </summary>
        private bool _showing;
        internal int handle;

        public bool tryToDismiss { get; set; }
        /// <summary>
        /// Follows the GameObject's active state, so it stays true through the hide transition and
        /// the 0.1 second DelayedShutdown wait.
        /// </summary>
        public bool isShowing { get { return gameObject.activeInHierarchy; } }
        public bool requiresSpinner { get; private set; }
        /// <summary>
        /// Called from OnHidden only when the dialog is really closing, that is, when the show bool
        /// is still false after the deferred callback ran.
        /// </summary>
        public Action<ModalDialog> onDeactivate { get; set; }

        protected void Awake()
        {
            _idShow = Animator.StringToHash(ShowParam);
            _animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Reconfigures every part of the dialog from the options: title, message, which buttons
        /// appear and their labels, the optional currency line, and then starts the show animation
        /// and a delayed sound.
        /// </summary>
        public void Show(ModalParams options)
        {

            _invokedType = (ModalType)options.Type;

            ConfigureTitle(options);
            _message.text = options.Message ?? string.Empty;

            // A ServerWarning feature flag makes requiresSpinner true for callers to read; nothing
            // else here uses it.
            bool parmFound = ((options.Features & ModalFeature.ServerWarning) != 0x00);
            requiresSpinner = parmFound;

            // Cancels a shutdown left pending by an earlier hide, so a dialog reshown within 0.1
            // seconds of closing is not switched off under the new content. The string form is
            // needed because the coroutine is started by name in OnHidden.
            StopCoroutine("DelayedShutdown");
            gameObject.SetActive(true);

            // Supplying a positive action without any positive label flag still shows the button:
            // Accept is added, so the label becomes the accept text.
            if (((ModalFeature.DefaultPositiveLabel | ModalFeature.Affirmative | ModalFeature.Accept) & options.Features) == 0x00 && options.OnPositveAction != null)
            {
                options.Features |= ModalFeature.Accept;
            }

            ConfigurePositiveText(options);
            // The button root is shown only when one of these three flags is set, whether the
            // caller set it or the line above added it.
            bool acceptPresent = ((ModalFeature.DefaultPositiveLabel | ModalFeature.Affirmative | ModalFeature.Accept) & options.Features) != 0x00;

            if (null != _buttonAccept)
            {
                _buttonAcceptRoot.gameObject.SetActive(acceptPresent);
                _onAccept = options.OnPositveAction;
                if (!_showing)
                {
                    _buttonAccept.interactable = false;
                }
            }

            // Same rule for the negative side. Cancel is not in this mask, so a Cancel flag alone
            // chooses a label in ConfigureNegativeText but does not make the cancel button
            // visible.
            if (((ModalFeature.Refuse | ModalFeature.Reject | ModalFeature.Negative) & options.Features) == 0x00 && options.OnNegativeAction != null)
            {
                options.Features |= ModalFeature.Refuse;
            }

            ConfigureNegativeText(options);
            bool rejectPresent = ((ModalFeature.Refuse | ModalFeature.Reject | ModalFeature.Negative) & options.Features) != 0x00;

            if (null != _buttonCancel)
            {
                _buttonCancelRoot.SetActive(rejectPresent);
                _onRefuse = options.OnNegativeAction;
                if (!_showing)
                {
                    _buttonCancel.interactable = false;
                }
            }

            if (null != _buttons)
            {
                // The whole button row is hidden when neither button is present, as for a plain
                // message dialog.
                _buttons.SetActive(acceptPresent || rejectPresent);
            }

            if (null != _currencyGroup)
            {
                // Only these three flags select the currency line; with none of them set the group
                // is hidden and no symbol or amount is touched.
                ModalFeature accum = ModalFeature.LevelValue | ModalFeature.CashValue | ModalFeature.GoldValue;
                ModalFeature parm = accum & options.Features;
                if (0 == (int)parm)
                {
                    _currencyGroup.SetActive(false);
                }
                else
                {
                    _currencyGroup.SetActive(true);

                    if ((ModalFeature.CashValue | ModalFeature.GoldValue | ModalFeature.LevelValue) == parm)
                    {
                        Debug.LogError("Dialog cannot support cash and gold display. Choose one.");
                    }

                    // Checks run cash, then gold, then level, so when several flags are set only
                    // the first one found is shown.
                    if (0 != (parm & ModalFeature.CashValue))
                    {
                        _cashSymbol.SetActive(true);
                        _goldSymbol.SetActive(false);
                        _levelSymbol.SetActive(false);
                        _currencyAmount.color = _cashColor;
                        _currencyAmount.text = Constants.FormatCurrency(options.Value);
                    }
                    else if (0 != (parm & ModalFeature.GoldValue))
                    {
                        _cashSymbol.SetActive(false);
                        _goldSymbol.SetActive(true);
                        _levelSymbol.SetActive(false);
                        _currencyAmount.color = _goldColor;
                        _currencyAmount.text = Constants.FormatCurrency(options.Value);
                    }
                    else
                    {
                        _cashSymbol.SetActive(false);
                        _goldSymbol.SetActive(false);
                        _levelSymbol.SetActive(true);
                        _currencyAmount.color = _goldColor;
                        // Level display reuses the localized short-level format with the value as
                        // its argument, for example Value 12 formatted into that pattern.
                        _currencyAmount.text = string.Format(GetText("LEVEL_SHORTEST"), options.Value);
                    }
                }
            }

            // Starts the show transition; buttons left non-interactable above become clickable
            // only when OnShown runs.
            _animator.SetBool(_idShow, true);
            StartCoroutine(PlayModalSound(_invokedType));

        }

        /// <summary>
        /// Every key here is looked up in the "general_text" table of TextBible.
        /// </summary>
        private static string GetText(string key)
        {
            return TextBible.instance.GetText("general_text", key);
        }

        /// <summary>
        /// An explicit title wins. Otherwise the first of Error, Message or Confirmation that is
        /// set picks a default key, which is then localized. With none of them set, the title stays
        /// empty.
        /// </summary>
        private void ConfigureTitle(ModalParams options)
        {
            string title = options.Title ?? string.Empty;
            if (string.IsNullOrEmpty(title) && ((ModalFeature.Error | ModalFeature.Message | ModalFeature.Confirmation) & options.Features) != 0x00)
            {
                if (0 != (ModalFeature.Error & options.Features))
                {
                    title = "MODAL_TITLE_ERROR";
                }
                else if (0 != (ModalFeature.Message & options.Features))
                {
                    title = "MODAL_TITLE_PLEASE_WAIT";
                }
                else if (0 != (ModalFeature.Confirmation & options.Features))
                {
                    title = "MODAL_TITLE_CONFIRM";
                }

                title = GetText(title);
            }

            _title.text = title;
        }

        /// <summary>
        /// Label priority is DefaultPositiveLabel, then Affirmative, then Accept; with none set the
        /// label is emptied rather than left from a previous Show.
        /// </summary>
        private void ConfigurePositiveText(ModalParams options)
        {
            if (null == _positiveButtonLabel)
            {
                return;
            }

            string label = string.Empty;
            if (0 != (ModalFeature.DefaultPositiveLabel & options.Features))
            {
                label = "MODAL_OK";
            }
            else if (0 != (ModalFeature.Affirmative & options.Features))
            {
                label = "MODAL_YES";
            }
            else if (0 != (ModalFeature.Accept & options.Features))
            {
                label = "MODAL_ACCEPT";
            }

            if (!string.IsNullOrEmpty(label))
            {
                label = GetText(label);
            }

            _positiveButtonLabel.text = label;
        }

        /// <summary>
        /// Label priority is Refuse, Reject, Cancel, then Negative; the result is localized only
        /// when a key was chosen.
        /// </summary>
        private void ConfigureNegativeText(ModalParams options)
        {
            if (null == _negativeButtonLabel)
            {
                return;
            }

            string label = string.Empty;
            if (0 != (ModalFeature.Refuse & options.Features))
            {
                label = "MODAL_REFUSE";
            }
            else if (0 != (ModalFeature.Reject & options.Features))
            {
                label = "MODAL_REJECT";
            }
            else if (0 != (ModalFeature.Cancel & options.Features))
            {
                label = "MODAL_CANCEL";
            }
            else if (0 != (ModalFeature.Negative & options.Features))
            {
                label = "MODAL_NO";
            }

            if (!string.IsNullOrEmpty(label))
            {
                label = GetText(label);
            }

            _negativeButtonLabel.text = label;
        }

        /// <summary>
        /// Waits half a second after Show before cueing; only Message and Error types have a cue,
        /// and a missing spot component skips it.
        /// </summary>
        protected IEnumerator PlayModalSound(ModalType type)
        {
            yield return new WaitForSeconds(0.5f);
            if (type == ModalType.Message)
            {
                if (_onMessageSpot != null)
                {
                    _onMessageSpot.CueWithName("onMessage");
                }
            }
            else
            if (type == ModalType.Error)
            {
                if (_onErrorSpot != null)
                {
                    _onErrorSpot.CueWithName("onError");
                }
            }
        }

        /// <summary>
        /// Closes without running any accept or refuse action. It returns early when the show bool
        /// is already false, so calling it twice is harmless.
        /// </summary>
        public void Dismiss()
        {
            if (!_animator.GetBool(_idShow))
            {
                return;
            }

            _animator.SetBool(_idShow, false);
            _onHidden = null;
            if (!_animator.enabled)
            {
                OnHidden();
            }
        }

        /// <summary>
        /// A Sticky dialog runs the action at once and stays open; the action is nulled, so a
        /// second press does nothing. Otherwise both buttons are locked against a double click and
        /// the action waits in _onHidden until the hide completes.
        /// </summary>
        public void OnAccept()
        {
            if (_invokedType == ModalType.Sticky)
            {
                if (_onAccept != null)
                {
                    _onAccept();
                }
                _onAccept = null;
            }
            else
            {
                if (_buttonAccept != null)
                {
                    _buttonAccept.interactable = false;
                }
                if (_buttonCancel != null)
                {
                    _buttonCancel.interactable = false;
                }
                _onHidden = _onAccept;
                _animator.SetBool(_idShow, false);
                if (!_animator.enabled)
                {
                    OnHidden();
                }
            }
        }

        /// <summary>
        /// Mirror of OnAccept for the negative button, using _onRefuse.
        /// </summary>
        public void OnRefuse()
        {
            if (_invokedType == ModalType.Sticky)
            {
                if (_onRefuse != null)
                {
                    _onRefuse();
                }
                _onRefuse = null;
            }
            else
            {
                if (_buttonAccept != null)
                {
                    _buttonAccept.interactable = false;
                }
                if (_buttonCancel != null)
                {
                    _buttonCancel.interactable = false;
                }
                _onHidden = _onRefuse;
                _animator.SetBool(_idShow, false);
                if (!_animator.enabled)
                {
                    OnHidden();
                }
            }
        }

        /// <summary>
        /// Ends the show transition: unlocks both buttons and marks the dialog as fully shown for
        /// the next Show call.
        /// </summary>
        public void OnShown()
        {
            if (_buttonAccept != null)
            {
                _buttonAccept.interactable = true;
            }
            if (_buttonCancel != null)
            {
                _buttonCancel.interactable = true;
            }
            _showing = true;
        }

        /// <summary>
        /// Runs the deferred action first, then restores every button root and interactable state
        /// so the next Show starts from the full layout. If that action called Show again, the show
        /// bool is true by now, so shutdown and onDeactivate are skipped and the dialog stays up.
        /// </summary>
        public void OnHidden()
        {
            if (_onHidden != null)
            {
                _onHidden();
                _onHidden = null;
            }

            if (_buttonAcceptRoot != null)
            {
                _buttonAcceptRoot.SetActive(true);
            }

            if (_buttonCancelRoot != null)
            {
                _buttonCancelRoot.SetActive(true);
            }

            if (null != _buttons)
            {
                _buttons.SetActive(true);
            }

            if (_buttonAccept != null)
            {
                _buttonAccept.interactable = true;
            }
            if (_buttonCancel != null)
            {
                _buttonCancel.interactable = true;
            }

            if (!_animator.GetBool(_idShow))
            {
                StartCoroutine("DelayedShutdown");
                if (onDeactivate != null)
                {
                    onDeactivate(this);
                }
            }
            _showing = false;
        }

        /// <summary>
        /// Triggers "Reset" on each button's Animator, so both buttons must carry one, and then
        /// waits 0.1 seconds before deactivating the dialog.
        /// </summary>
        private IEnumerator DelayedShutdown()
        {
            if (_buttonAccept != null)
            {
                _buttonAccept.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            }
            if (_buttonCancel != null)
            {
                _buttonCancel.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            }
            yield return new WaitForSeconds(0.1f);
            // Using the code above to fix the animation order issue.
            //This reset resolves the issue of the cancel button remaining selected after the dialog box closes.

            gameObject.SetActive(false);
        }

        /// <summary>
        /// Escape acts as the cancel button when that button is visible and clickable, and
        /// otherwise as the accept button. Locked buttons, for example during a transition, make
        /// Escape do nothing.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (_buttonCancel &&
                    _buttonCancelRoot &&
                    _buttonCancelRoot.activeSelf &&
                    _buttonCancel.interactable)
                {
                    OnRefuse();
                }
                else if (_buttonAccept &&
                        _buttonAcceptRoot &&
                        _buttonAcceptRoot.activeSelf &&
                        _buttonAccept.interactable)
                {
                    OnAccept();
                }
            }
        }
    }
}
