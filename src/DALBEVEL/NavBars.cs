// NavBars.cs
//

using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	/// <summary>
	/// Top navigation bars: shows or hides them through an Animator "show" bool, routes directional
	/// button clicks to installed handlers, and keeps profile labels such as name, level, rank,
	/// cash, gold and inbox count in sync with PlayerProfile.
	/// </summary>
	public class NavBars : MonoBehaviour
	{
        private const string ShowParam = "show";
        private static readonly int _idShow = Animator.StringToHash(ShowParam);

        private Animator _animator;
        private Action _onShown;
        private Action _onHidden;
		
		// Personal Stats UI References (Rank Tags)
		public GameObject rankRoot;
		public GameObject eventInfo;
		public GameObject rankLocked;
		public Text _playerLevel;
		public Text _playerRank;
		public Text _playerTitle;
		public Text _playerName;
		public Text _rankLockedNum;
		
		public CanvasGroup TopRight;
		public CanvasGroup TopLeft;
		public Text _eventText;
		public GameObject rankButton;

        public GameObject elite;
        public GameObject nextSeason;
        public Text nextSeasonDate;
        public GameObject tutorialTitle;

        /// <summary>
        /// Inspector pairing of a direction with its Button; EnableButton updates every entry whose
        /// direction matches.
        /// </summary>
        [Serializable]
        public class DirectionButton
        {
            public ButtonDir _direction;
            public Button _button;
        }

        /// <summary>
        /// Values double as bit positions in the enable mask and as indices into _onClick, so
        /// NorthWest2 = 4 is the highest index and _onClick has five slots.
        /// </summary>
        public enum ButtonDir
        {
            NorthWest = 0,
            NorthEast = 1,
            SouthWest = 2,
            SouthEast = 3,
            NorthWest2 = 4,
        }

        public Color _cashColor;
        public Color _goldColor;
        public Text _goldLabel;
        public Text _cashLabel;
        public Text _messagesLabel;
        public GameObject inboxIndicator;
        public TriggerShake yourMoneyMaker;
        public Easing.Ease _cashEaseType;
        public Easing.Func _cashEaseFunc = Easing.Func.Cubic;
        public float _cashUpdateEaseRate = 0.001f;
        public float _cashUpdateMaxDuration = 0.5f;
        public Easing.Ease _goldEaseType;
        public Easing.Func _goldEaseFunc = Easing.Func.Cubic;
        public float _goldUpdateEaseRate = 0.5f;
        public float _goldUpdateMaxDuration = 0.5f;
        public Image _maskIcon;

        public DirectionButton[] _buttons;

        public bool showing { get; private set; }

        private Action[] _onClick = new Action[(int)ButtonDir.NorthWest2 + 1];
        /// <summary>
        /// Mask of all five direction bits, 1+2+4+8+16 = 31, built in the static constructor; it
        /// also bounds the bits EnableButton keeps when clearing.
        /// </summary>
        private static readonly int _allButtonFlags;
        private int _enabledButtonFlags;
        private Constants.EventDef _currentEvent;
        /// <summary>
        /// int.MinValue means "never displayed": each Update method writes only when the value
        /// changes, and AnimateBalance jumps straight to the target when the cash or gold start is
        /// this sentinel.
        /// </summary>
        private int _lastUpdatedLevel = int.MinValue;
        private int _lastUpdatedRank = int.MinValue;
        private int _lastUpdatedGold = int.MinValue;
        private int _lastUpdatedCash = int.MinValue;
        private int _lastUpdatedMessages = int.MinValue;
        private Coroutine rankUpdateRoutine;

        static NavBars()
        {
            _allButtonFlags = 1 << (int)ButtonDir.NorthWest;
            _allButtonFlags |= 1 << (int)ButtonDir.NorthWest2;
            _allButtonFlags |= 1 << (int)ButtonDir.NorthEast;
            _allButtonFlags |= 1 << (int)ButtonDir.SouthWest;
            _allButtonFlags |= 1 << (int)ButtonDir.SouthEast;
        }

        protected void Awake()
        {
            _animator = GetComponent<Animator>();
            _enabledButtonFlags = _allButtonFlags;
            _maskIcon.enabled = false;
        }

        /// <summary>
        /// Waits frame by frame until the profile is initialized before subscribing to profile
        /// changes; OnDestroy removes the subscription.
        /// </summary>
        protected IEnumerator Start()
        {
            while (!PlayerProfile.initialized)
            {
                yield return null;
            }
            PlayerProfile.profileChangeCallback += UpdateLabels;
        }

        protected void OnDestroy()
        {
            PlayerProfile.profileChangeCallback -= UpdateLabels;
        }

        /// <summary>
        /// Event text is rewritten only for a valid event whose id differs from the current one.
        /// The rank block and the event block are always toggled opposite to each other.
        /// </summary>
        public void SetEventMode(Constants.EventDef e)
        {
            if (e.valid && e.id != _currentEvent.id)
            {
                _eventText.text = e.tag.ToString();
            }

            _currentEvent = e;
            rankRoot.SetActive(!e.valid);
            eventInfo.SetActive(e.valid);
        }

        /// <summary>
        /// An instant show activates the object, jumps the Animator to "idle" and calls onShown at
        /// the end, after labels are refreshed. An animated show only sets the bool and stores
        /// onShown for OnShown; it does not activate the object itself.
        /// </summary>
        public void Show(Action onShown, bool instant)
        {
            if (instant)
            {
                gameObject.SetActive(true);
                _animator.SetBool(_idShow, true);
                _animator.Play("idle");
                showing = true;
            }
            else
            {
                _animator.SetBool(_idShow, true);
                _onShown = onShown;
            }

            PlayerProfile pp = PlayerProfile.instance;

            UpdateLabels(pp);

            // On a first show, before any cash was displayed and with prevCash at 0, the current
            // cash is shown directly. Otherwise prevCash is shown so a later UpdateCurrency(true)
            // can animate up to the current cash.
            if (_lastUpdatedCash == int.MinValue && pp.prevCash == 0)
            {
                UpdateCash(pp.cash);
            }
            else
            {
                UpdateCash(pp.prevCash);
            }

            UpdateGold(pp.gold);

            if (TopRight != null && TopLeft != null)
            {
                TopRight.interactable = true;
                TopLeft.interactable = true;
            }

            // Event mode is updated only when there is no tutorial manager or every tutorial gate
            // is cleared.
            Tutorial.TutorialManager tm = Tutorial.TutorialManager.instance;
            if (tm == null || tm.AreAllGatesCleared())
            {
                Constants.EventDef curEvent;
                Constants.GetCurrentEvent(out curEvent);
                SetEventMode(curEvent);
            }

            if (instant && onShown != null)
            {
                onShown();
            }
        }

        /// <summary>
        /// Locks both corner groups and clears showing at once, so IsButtonEnabled rejects clicks
        /// during the hide transition. Only an instant hide deactivates the object here.
        /// </summary>
        public void Hide(Action onHidden, bool instant)
        {
            if (TopRight != null && TopLeft != null)
            {
                TopRight.interactable = false;
                TopLeft.interactable = false;
            }

            showing = false;
            
            _animator.SetBool(_idShow, false);
            if (instant)
            {
                gameObject.SetActive(false);
                if (onHidden != null)
                {
                    onHidden();
                }
            }
            else
            {
                _onHidden = onHidden;
            }
        }

        public void OnShown()
        {
            if (_onShown != null)
            {
                _onShown();
            }

            showing = true;
        }

        public void OnHidden()
        {
            if (_onHidden != null)
            {
                _onHidden();
            }
        }

        /// <summary>
        /// dir indexes the five-slot array directly; a later install for the same direction
        /// replaces the earlier handler.
        /// </summary>
        public void InstallHandler(ButtonDir dir, Action onClick)
        {
            _onClick[(int)dir] = onClick;
        }

        /// <summary>
        /// Example: NorthEast is 1, so its bit is 1 &lt;&lt; 1 = 2. Enabling ORs it in; disabling
        /// clears it and masks with all flags, keeping the value inside the five direction bits.
        /// </summary>
        public void EnableButton(ButtonDir dir, bool enable)
        {
            int buttonBit = 1 << (int)dir;
            if (enable)
            {
                _enabledButtonFlags |= buttonBit;
            }
            else
            {
                _enabledButtonFlags &= (~buttonBit & _allButtonFlags);
            }

            for (int i = 0, limit = _buttons.Length; i < limit; ++i)
            {
                DirectionButton target = _buttons[i];
                if (null != target._button && dir == target._direction)
                {
                    target._button.interactable = enable;
                }
            }
        }

        /// <summary>
        /// A click counts only while showing, with the direction's bit set and no tutorial gate
        /// left open.
        /// </summary>
        public bool IsButtonEnabled(ButtonDir dir)
        {
            return showing && 0 != (_enabledButtonFlags & (1 << (int)dir)) &&
                (null == Tutorial.TutorialManager.instance || Tutorial.TutorialManager.instance.AreAllGatesCleared());
        }

        /// <summary>
        /// dirValue comes from the UI as an int. Values 5 through 31 have no bit in the mask and
        /// are ignored before _onClick is indexed.
        /// </summary>
        public void OnClick(int dirValue)
        {
            if (!IsButtonEnabled((ButtonDir)dirValue))
            {
                return;
            }

            Action handler = _onClick[dirValue];
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Subscribed to profile changes in Start and also called from Show. Name and title are
        /// always rewritten; the others skip unchanged values.
        /// </summary>
        public void UpdateLabels(PlayerProfile pp)
        {
            _playerName.text = pp.nick;
            _playerTitle.text = pp.GetTitleStyling();

            UpdateMessages(pp.InboxUnreadCount);
            UpdateLevel(pp.xp);
            UpdateMask(pp.mask);
        }

        /// <summary>
        /// The icon stays hidden until the sprite load callback arrives; no mask hides it
        /// immediately.
        /// </summary>
        private void UpdateMask(InventoryItem mask)
        {
            if (null != mask)
            {
                Constants.Commodity commodity = mask.commodity;
                Core.instance.LoadSprite(commodity.icon, (string sname, Sprite sprite) =>
                    {
                        _maskIcon.enabled = true;
                        _maskIcon.sprite = sprite;
                    }
                );
            }
            else
            {
                _maskIcon.enabled = false;
            }
        }

        /// <summary>
        /// Returns early when the bars are inactive, since a coroutine cannot be started there.
        /// Gold always animates; cash animates to current cash only when currentCash is true, and
        /// otherwise snaps to prevCash.
        /// </summary>
        public void UpdateCurrency(bool currentCash)
        {
            if (!isActiveAndEnabled)
            {
                // We might get this request in response to purchase result coming into the lobby after player has quit.
                return;
            }

            if (currentCash)
            {
                StartCoroutine(AnimateBalance(UpdateCash, _lastUpdatedCash, CurrentPlayerCash,
                    _cashEaseFunc, _cashEaseType,
                    _cashUpdateEaseRate, _cashUpdateMaxDuration));
            }
            else
            {
                PlayerProfile pp = PlayerProfile.instance;
                UpdateCash(pp.prevCash);
            }

            StartCoroutine(AnimateBalance(UpdateGold, _lastUpdatedGold, CurrentPlayerGold,
                _goldEaseFunc, _goldEaseType,
                _goldUpdateEaseRate, _goldUpdateMaxDuration));
        }

        public void ShakeYourMoneyMaker(bool cash)
		{
            yourMoneyMaker.StartShakeTag(cash == true ? "cash_shake" : "gold_shake");
		}
		
		public void AbortYourMoneyMaker()
        {
            yourMoneyMaker.StopShake();
		}

        private int CurrentPlayerCash()
        {
            return PlayerProfile.instance.cash;
        }

        private int CurrentPlayerGold()
        {
            return PlayerProfile.instance.gold;
        }

        /// <summary>
        /// The target is read once at the start. Example for cash: begin 1000, target 1500, rate
        /// 0.001 gives 500 × 0.001 = 0.5 s, capped by the 0.5 s maximum. Each frame, t grows by
        /// deltaTime and shows begin + v × 500, rounded. The final call always sets the exact
        /// target; a zero diff or a sentinel begin skips the loop.
        /// </summary>
        private IEnumerator AnimateBalance(Action<int> updater, int begin, Func<int> fetchTarget, 
            Easing.Func fn, Easing.Ease type,
            float rate, float maxDuration)
        {
            int target = fetchTarget();
            if (begin != int.MinValue)
            {
                int diff = target - begin;
                float duration = Mathf.Min(maxDuration, Mathf.Abs(diff) * rate);
                Easing.Method method = Easing.GetFunction(fn, type);
                for (float t = 0; duration > t; )
                {
                    t = Mathf.Min(duration, t + Time.deltaTime);
                    float v = method(t, duration, 0.0f, 1.0f);
                    int value = Mathf.RoundToInt(begin + (v * diff));
                    updater(value);
                    yield return null;
                }
            }
            updater(target);
        }

        /// <summary>
        /// Level is derived from xp on every call, but the label is reformatted only when the level
        /// changes.
        /// </summary>
        private void UpdateLevel(int xp)
        {
            int level = Constants.ComputePlayerLevel(xp);
            if (level != _lastUpdatedLevel)
            {
                string format = GetText("LEVEL_SHORTEST");
                _playerLevel.text = string.Format(format, level);
                _lastUpdatedLevel = level;
            }
        }
		
		private static bool IsTooJuniorForRank()
		{
			PlayerProfile pp = PlayerProfile.instance;
            int level = Constants.ComputePlayerLevel(pp.xp);
            return level < Constants.GameGlobals.rankSeasonMinLevel;
		}
		
		/// <summary>
		/// The local tooJunior is true when the player meets the minimum level, being the negation
		/// of IsTooJuniorForRank. Ranked display needs an active current season, a season on the
		/// profile, no unfinished tutorial and enough level. Below that level, nextSeason is nulled
		/// so no countdown appears.
		/// </summary>
		public void UpdateRank(int customers)
		{
            Constants.RankSeason curSeason = Constants.GetCurrentSeason();
            Constants.RankSeason nextSeason = Constants.GetNextSeason();
            bool isTutorial = Tutorial.TutorialManager.instance != null && !Tutorial.TutorialManager.instance.IsGateCleared(Tutorial.TutorialGate.TutorialCompleted);
            bool ranked = curSeason != null && curSeason.isActive && PlayerProfile.instance.currentSeason != null && !isTutorial;
            bool tooJunior = !IsTooJuniorForRank();
            ranked &= tooJunior;
            nextSeason = tooJunior ? nextSeason : null;

            // Only one countdown runs at a time; the previous one is stopped before a new one may
            // start.
            if (rankUpdateRoutine != null)
            {
                StopCoroutine(rankUpdateRoutine);
            }

            if (!ranked && !isTutorial && nextSeason != null)
            {
                rankUpdateRoutine = StartCoroutine(UpdateNextSeasonCountown(nextSeason));
                UpdateNextSeason(nextSeason);
            }

            int rankNum = Constants.ComputePlayerRankForDisplay(customers);
            if (rankNum != _lastUpdatedRank)
			{
				string rankFormat = GetText("RANK_SHORT");
				_playerRank.text = string.Format(rankFormat, rankNum);
				_lastUpdatedRank = rankNum;
			}

            tutorialTitle.SetActive(isTutorial);
            // this.nextSeason is the GameObject field, while nextSeason alone is the local season
            // shadowing it.
            this.nextSeason.SetActive(!ranked && nextSeason != null && !isTutorial);
            _playerRank.gameObject.SetActive(ranked && rankNum != 1 && !isTutorial);
            rankLocked.SetActive(!ranked && !isTutorial && IsTooJuniorForRank());
            // Rank 1 swaps the numeric rank label for the elite badge; the badge needs ranking or
            // no upcoming season.
            elite.SetActive(rankNum == 1 && (ranked || nextSeason == null));
            _rankLockedNum.text = string.Format(GetText("LEVEL_SHORTEST"), Constants.GameGlobals.rankSeasonMinLevel);
		}
		
        private void UpdateMessages(int unread)
        {
            if (unread != _lastUpdatedMessages)
            {
                _messagesLabel.text = unread.ToString();
                _lastUpdatedMessages = unread;
                inboxIndicator.SetActive(unread != 0);
            }
        }

        /// <summary>
        /// Beyond the threshold in hours, the start date is shown. Under it the time left is shown,
        /// for example 1 day 2 h 3 min 4 s as 01:02:03:04, or HH:MM:SS within a day. A past start
        /// shows zeros.
        /// </summary>
        private void UpdateNextSeason(Constants.RankSeason next)
        {
            if (null != next)
            {
                // Source (UTC) time for season countdown must be used with reference time (also UTC) rather 
                // than local time to allow for modified system clock display
                TimeSpan remains = next.startsOnDT - Brameren.TimeHelper.nowDT;
                if (remains.TotalHours > Constants.GameGlobals.minSeasonCountdownHours)
                {
                    nextSeasonDate.text = TextBible.instance.GetDate(next.startsOnDT);
                }
                else if (remains.TotalSeconds >= 0.00)
                {
                    if (remains.TotalDays > 1.00)
                    {
                        nextSeasonDate.text = string.Format("{0:d2}:{1:d2}:{2:d2}:{3:d2}", remains.Days, remains.Hours, remains.Minutes, remains.Seconds);
                    }
                    else
                    {
                        nextSeasonDate.text = string.Format("{0:d2}:{1:d2}:{2:d2}", remains.Hours, remains.Minutes, remains.Seconds);
                    }
                }
                else
                {
                    nextSeasonDate.text = "00:00:00";
                }
            }
        }

        /// <summary>
        /// Refreshes the label once per second while the season's end time is still ahead of the
        /// reference clock.
        /// </summary>
        private IEnumerator UpdateNextSeasonCountown(Constants.RankSeason next)
        {
            while (null != next && (next.endsOnDT - Brameren.TimeHelper.nowDT).TotalSeconds > 0.00)
            {
                yield return new WaitForSeconds(1.00f);
                UpdateNextSeason(next);
            }
        }

        private static string GetText(string key)
        {
            return TextBible.instance.GetText("general_text", key);
        }
        
        private void UpdateGold(int gold)
        {
            if (gold != _lastUpdatedGold)
            {
                _goldLabel.text = Constants.FormatCurrency(gold);
                _lastUpdatedGold = gold;
            }
        }

        private void UpdateCash(int cash)
        {
            if (cash != _lastUpdatedCash)
            {
                _cashLabel.text = Constants.FormatCurrency(cash);
                _lastUpdatedCash = cash;
            }
        }

        /// <summary>
        /// Reports the URL to analytics before the platform opens it.
        /// </summary>
        private static void OpenURL(string url)
        {
            MetaAnalytics.OnOpenURL(url);
            Application.OpenURL(url);        
        }
    	
        public void OnFacebook()
        {
            OpenURL(Constants.GameGlobals.facebookUrl);
        }

        public void OnTwitter()
        {
            OpenURL(Constants.GameGlobals.twitterUrl);
        }
	}
}
