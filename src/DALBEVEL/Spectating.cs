/*
 * Shows the spectating panel for one other player at a time, with their name, mask icon, a
 * rotating caption and a police countdown. SetPlayer queues the next player or clears the current
 * one. Update then hides the current panel, waits until the animator reaches its out state, and
 * only then fills in and shows the queued player; when nobody is queued, it shows the buddy panel
 * instead. The _dirty flag keeps this hand-over running across frames until it completes. Captions
 * are read from the text table once and shuffled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class Spectating : MonoBehaviour
    {
        public Animator animator;
        public Animator buddyAnimator;

        public Text nameText;
        public Text infoText;
        public Text captionText;

        public GameObject nextButton;
        public Image face;

        private GamePlayer _current;
        private GamePlayer _next;

        private int _timeCookie = 0;
        private string policeText = string.Empty;

        private string[] _captions;
        private int _caption;
        private float _ticker;
        private bool _blank;

        private bool _dirty;

        public bool isSpectating
        {
            get
            { return null != _current; }
        }

        protected void Awake()
        {
            InitialiseCaptions();
            nextButton.gameObject.SetActive(false);

            animator.SetBool("show", false);
            buddyAnimator.SetBool("show", true);
            // Advances the animator a full second at once, so it starts settled toward the hidden
            // state.
            animator.Update(1);
            policeText = TextBible.instance.GetText("core_game_text", "thief_ui_spectate_police");
        }

        private static string GetText(string key)
        {
            return TextBible.instance.GetText("core_game_text", key);
        }

        private void InitialiseCaptions()
        {
            // The caption count is itself a text entry, and int.Parse throws if it is not a
            // number. The captions are then swapped at random from the end downward, so their
            // order differs between runs.
            int num = int.Parse(GetText("thief_ui_num_spectating_captions"));
            _captions = new string[num];
            for (int i = 0; i < num; i++)
            {
                _captions[i] = GetText(string.Format("thief_ui_spectating_{0}", i));
            }

            for (int i = (num - 1); i > 1; --i)
            {
                int j = Random.Range(0, i);

                var tmp = _captions[i];
                var tmp2 = _captions[j];

                _captions[i] = tmp2;
                _captions[j] = tmp;
            }
        }

        public void SetPlayer(GamePlayer p)
        {
            // Passing the current player or null clears both players and starts hiding; Update
            // then waits for the out state before showing the buddy panel.
            if (p == _current || null == p)
            {
                _current = null;
                _next = null;
                animator.SetBool("show", false);
            }
            else
            {
                _next = p;
            }

            // The caption timer restarts at 8 to 12 seconds, since Random.value lies in [0, 1].
            _ticker = 10.0f + (Random.value * 4.0f - 2.0f);
            _blank = false;
            _dirty = true;
        }

        protected void Update()
        {
            if ((_ticker -= Time.deltaTime) <= 0.0f)
            {
                // When a caption's time runs out it is blanked for half a second, then the next
                // caption shows for another 8 to 12 seconds, wrapping round the list.
                if (!_blank)
                {
                    captionText.text = string.Empty;
                    _ticker = 0.5f;
                    _blank = true;
                }
                else
                {
                    _ticker = 10.0f + (Random.value * 4.0f - 2.0f);
                    _blank = false;
                    captionText.text = _captions[_caption];

                    _caption = (_caption + 1) % _captions.Length;
                }
            }

            if (null != GameController.instance)
            {
                // Remaining time in whole seconds; the text is reformatted only when that number
                // changes. Example: 125 seconds left gives 2 minutes and 5 seconds.
                int t = Mathf.FloorToInt(GameController.parameters.duration - GameController.instance.gamePlayTimer);

                if (_timeCookie != t)
                {
                    _timeCookie = t;

                    infoText.text = string.Format(policeText, t / 60, t % 60);
                }
            }

            if (!_dirty)
            {
                return;
            }

            // A current player must animate out before the next one is shown. Until the out state
            // is reached, _dirty stays set and this repeats next frame.
            if (_current != null)
            {
                animator.SetBool("show", false);
                AnimatorStateInfo st = animator.GetCurrentAnimatorStateInfo(0);

                if (st.IsName("Base Layer.spectating_out"))
                {
                    _current = null;
                }
            }

            if (_current == null)
            {
                if (_next != null)
                {
                    if(!string.IsNullOrEmpty(_next.persona.clanTag))
                    {
                        nameText.text = string.Format(TextBible.instance.GetText("general_text", "PLAYER_CLAN_NAME_COMBINED"), _next.persona.clanTag, _next.persona.name);
                    }
                    else
                    {
                        nameText.text = _next.persona.name;
                    }

                    captionText.text = _captions[_caption];
                    _caption = (_caption + 1) % _captions.Length;

                    nextButton.gameObject.SetActive(true);
                    animator.SetBool("show", true);
                    buddyAnimator.SetBool("show", false);
                    SendMessage("CueWithName", "onShow");

                    _current = _next;
                    _next = null;

                    _dirty = false;

                    _ticker = 10.0f + (Random.value * 4.0f - 2.0f);
                    _blank = false;

                    // The mask icon is looked up by the mask's icon name in the shared sprite
                    // bank.
                    face.sprite = GameController.assets.maskSpriteBank.FindSprite(Constants.FindMask(_current.persona.maskID).icon);
                }
                else
                {
                    AnimatorStateInfo st = animator.GetCurrentAnimatorStateInfo(0);

                    if (st.IsName("Base Layer.spectating_out"))
                    {
                        buddyAnimator.SetBool("show", true);
                        _dirty = false;
                    }
                }
            }
        }
    }
}
