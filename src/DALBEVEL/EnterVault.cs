/*
 * Runs the main hub screen that leads into gameplay. When invoked, it plays its show animation,
 * joins a general chat channel and refreshes the player's name and title, the new-item badges, the
 * challenge post-it and any queued season message. On dismissal it removes those subscriptions and
 * waits for the customers popup to finish before reporting itself dismissed. Most buttons forward
 * Noteable events to eventListener, and the office substate decides which canvas group takes
 * input. Update polls the promo banner, cycles the black market caption, checks each second for a
 * newly started season and reads the touch keyboard that chat and renaming share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brameren;

using UnityEngine;
using UnityEngine.UI;

using Debug = Brameren.Debug;


namespace DALBEVEL
{
    /// <summary> Main entry point into gameplay.
    /// </summary>
    public class EnterVault : UiScreen, ITextBibleChangeAware
    {
        /// <summary>
        /// Passed to ChatHelper.Encode together with _chatValidationFont when a typed chat line is
        /// encoded for posting.
        /// </summary>
        public char _invalidChatCharacter = '?';
        public GameObject _devButton;
        public Text _devPlayerId;

        /// <summary>
        /// Screen animator, fetched in Awake. Its bools and triggers select the show, office,
        /// end-of-round, season and scoring states.
        /// </summary>
        Animator   _animator;
        /// <summary>
        /// Set once Start has run its first frame. OnEnable and OnPlayerProfileChanged test it, so
        /// setup that belongs to Start is not repeated on the first enable.
        /// </summary>
        bool       _started    = false;
        /// <summary>
        /// True only while the animator is in the main idle state. Entering and leaving that state
        /// through the animation callbacks sets and clears it, and profile changes refresh the
        /// challenge only while it is set.
        /// </summary>
        bool       _isIdle     = false;
        /// <summary>
        /// Format for the chat channel joined on invoke. For example, generalChatChannel 3 gives
        /// "general_3".
        /// </summary>
        private const string GeneralChatNameFormat = "general_{0}";

        public Badge newThiefStuffBadge;
        public Badge newSniperStuffBadge;
        public Badge freeLootBadge;
        public Badge challengesNewIndicator;
        public Badge officeNewIndicator;
        public Badge masksNewIndicator;
        public Text blackMarketEtcText;

        /// <summary>
        /// Found under the "black_market" scene root when the screen is invoked. While it is null,
        /// the caption cycling in Update is skipped.
        /// </summary>
        private BlackMarket _blackMarket = null;
        /// <summary>
        /// Seconds since the black market caption last changed. At 1.0 it returns to zero and one
        /// caption tick runs.
        /// </summary>
        private float _blackMarketEtcTime = 0;
        /// <summary>
        /// Caption cycle counter, kept modulo 15 and reset to zero on each invoke.
        /// </summary>
        private int _blackMarketEtcTicks = 0;

        public CanvasGroup mainview;
        public CanvasGroup officeview;
        public ChatView _chatTicker;
        public InputField _chatInput;
        public Font _chatValidationFont;
        public Text playerName;
        public Text playerTitle;
        public GameObject lockedCartels;
        public Text lockedCartelsLevel;
        public Button cartelsButton;
        public GameObject cartelPlayInfo;
        public Button officeButton;
        public Button blackMarketButton;
        public Button sniperButton;
        public Button lootButton;
        public Button thiefButton;
        public GameObject renameChargeLabel;
        public Text renameChargeAmount;
        public PromoBanner promoBanner;
        public Text promoIndex;

        /// <summary>
        /// Touch keyboard currently open, or null. Chat and renaming share it, and
        /// _keyboardForRenaming says which of the two gets the typed text.
        /// </summary>
        private TouchScreenKeyboard _keyboard;
        public ChallengePanel StandardChallenge;

        /// <summary>
        /// Countdown to the next season check. Starting at 1 puts the first check one second after
        /// a season becomes joinable.
        /// </summary>
        private float _checkForNewSeasonTime = 1;
        

        /// <summary>
        /// Set elsewhere before an end-of-round return. Show reads it to choose the end-of-round
        /// animation and navbar values, then clears it, so later shows are normal.
        /// </summary>
        public static bool isEOR = false;
		/// <summary>
		/// Results of the last round. Show uses its initial XP and customers, ShowScoring uses its
		/// sniper rewards, and the customers popup displays it.
		/// </summary>
		public static RoundResolution.RoundData lastRoundData;

        public SniperEORCustomers customersAndRank;		
        public NewSeasonScreen newSeason;
        public SeasonRewardScreen endSeason;
        public CanvasGroup initialContent;
        public CanvasGroup initialTicker;
        public SeasonScoring seasonScoring;

        /// <summary>
        /// Hashes of animator state and parameter names, computed once in Awake. State entries are
        /// compared against the state hashes through shortNameHash.
        /// </summary>
        private int _animIdMainIdleState;
        private int _animIdMainShowState;
        private int _animIdOfficeIdleState;
        private int _animIdShowOffice;

        public Animator _renameDialogue;
        public GameObject _editorOnlyRename;
        public Text _editorOnlyRenameText;
        public Animator _renameButtonAnimator;

        /// <summary>
        /// Ad index last pushed to the promo banner. OnEnable resets it to -1 so the first Update
        /// after enabling always refreshes the banner.
        /// </summary>
        private int _currentAd;
        private bool _showingOffice;
        private bool _showingCustomers;
        /// <summary>
        /// Set by a RoundNetworkError noteable. The error modal waits until the next animator state
        /// entry rather than opening straight away.
        /// </summary>
        private bool _requireNetworkError;
        private bool _showingNetworkError;
        private bool _keyboardForRenaming;
        private bool _deferPressedPlay;
        /// <summary>
        /// Modal id shared by the network error modal and the review request modal. The back button
        /// dismisses whichever of the two is open through it.
        /// </summary>
        private int _networkErrorModal;
        private bool _showingReviewRequest;
        
        

		#region Unity interface
		protected void Awake()
		{
			// Lets the UiScreen base run its own Awake before this screen caches its animator and
			// hashes.
			base.Awake();
			_animator = GetComponent<Animator>();
			_animIdMainIdleState = Animator.StringToHash("enter_vault_idle");
			_animIdMainShowState = Animator.StringToHash("enter_vault_show");
			_animIdOfficeIdleState = Animator.StringToHash("office_idle");
			_animIdShowOffice = Animator.StringToHash("showOffice");
		}
		
		/// <summary>
		/// Runs after the first OnEnable. The first profile subscription therefore happens here,
		/// and OnEnable only subscribes again on later enables.
		/// </summary>
		protected IEnumerator Start()
		{
			_devButton.SetActive(false);
			if(null != _chatInput)
			{
				_chatInput.gameObject.SetActive(false);
			}
			InitialisePlayerProfileData();
			// Waits one frame before registering with TextBible, and only then marks the screen as
			// started.
			yield return null;
			TextBible.instance.RegisterLookup(this);
			_started = true;
			
		}
		
		protected void OnDestroy()
		{
			if(null != TextBible.instance)
			{
				TextBible.instance.UnregisterLookup(this);
			}
		}

        /// <summary>
        /// Each frame, this refreshes the promo banner when its ad index has changed, advances the
        /// black market caption once per second, checks for a new season while one is joinable, and
        /// handles a finished touch keyboard.
        /// </summary>
        protected void Update()
        {
            if (Core.instance != null)
            {
                PromoBannerData promoBannerData = Core.instance.promoBannerData;
                if (_currentAd != promoBannerData.adIndex)
                {
                    _currentAd = promoBannerData.adIndex;
                    promoBanner.SetSprite(promoBannerData.adSprite);
                    promoIndex.text = promoBannerData.adIndexText;
                    promoIndex.enabled = true;
                }
            }

            // Caption cycle, one tick per second. Ticks 1 to 4 show the VAULT_BLACKMARKET_ETC
            // text, and ticks 5 to 15 show the store reset time. At 15 the stored count wraps to
            // 0, so the next second starts again at 1. A busy inventory update, or more than one
            // connection attempt, forces the tick to 0 and leaves the caption as it was.
            if (_blackMarket != null)
            {
                _blackMarketEtcTime += Time.deltaTime;
                if (_blackMarketEtcTime >= 1.0f)
                {
                    _blackMarketEtcTime = 0.0f;

                    int blackMarketEtcTicks = _blackMarketEtcTicks;
                    if (_blackMarket.updatingInventory || Meta.Instance.Messenger.connectionAttempts > 1)
                    {
                        blackMarketEtcTicks = 0;
                    }
                    else
                    {
                        ++blackMarketEtcTicks;
                    }

                    if (blackMarketEtcTicks < 5)
                    {
                        if (blackMarketEtcTicks != 0)
                        {
                            blackMarketEtcText.text = GetGeneralText("VAULT_BLACKMARKET_ETC");
                        }
                    }
                    else
                    {
                        _blackMarket.UpdateTime();
                        blackMarketEtcText.text = _blackMarket.storeReset.text;
                    }

                    _blackMarketEtcTicks = blackMarketEtcTicks % 15;
                }
            }
            
            // If we are not part of a season, then check to see if we have joined one.
            // Do this every second, as it is a rare occurrence... and is used to 
            // automatically adjust for when the player joins the season!
            PlayerProfile pp = PlayerProfile.instance;
            // The countdown only runs while the player has no active season and the next season is
            // already active.
            Constants.RankSeason nextSeason = Constants.GetNextSeason();
            if ((pp.currentSeason == null || !pp.currentSeason.isActive) &&
                (nextSeason != null && nextSeason.isActive))
            {
                _checkForNewSeasonTime -= Time.deltaTime;
                if (_checkForNewSeasonTime <= 0)
                {
                    // Adding one second, instead of setting the timer to 1, keeps the overshoot.
                    // For example, a timer of -0.02 becomes 0.98.
                    _checkForNewSeasonTime += 1.0f;
                    CheckForNewSeason();
                }
            }

            // Polls the keyboard because TouchScreenKeyboard reports completion through done
            // rather than a callback. Clearing it afterwards lets the ticker or rename button open
            // a new one.
            if (_keyboard != null && _keyboard.done)
            {
                // Cancelling a chat entry does nothing. Cancelling a rename hides the dialogue and
                // resets the rename button animation.
                if (_keyboard.wasCanceled)
                {
                    if (_keyboardForRenaming)
                    {
                        ShowRenameDialogue(false);
                        _renameButtonAnimator.SetTrigger("Reset");
                    }
                }
                else
                {
                    if(_keyboardForRenaming)
                    {
                        RenamePlayer(_keyboard.text);
                    }
                    else
                    {
                        PostChatMessage(_keyboard.text);
                    }
                }

                _keyboard = null;
                _keyboardForRenaming = false;
            }
        }

        #region Rename

        /// <summary>
        /// Shows the rename charge label only when renaming costs something, with the base cost of
        /// the rename bundle as the amount.
        /// </summary>
        private void UpdateRenameButton()
        {
            bool shouldCharge = Constants.GameGlobals.ShouldChargeForRename();
            renameChargeLabel.SetActive(shouldCharge);
            if (shouldCharge)
            {
                var bundle = Constants.FetchBundle(Constants.GameGlobals.playerRenameBundleID);
                renameChargeAmount.text = bundle.baseCost.ToString();
            }
        }

        #endregion


        /// <summary>
        /// Applies the current profile straight away, then subscribes so later profile changes
        /// update the screen. OnDisable removes this subscription.
        /// </summary>
        private void InitialisePlayerProfileData()
        {
            OnPlayerProfileChanged(PlayerProfile.instance);
            PlayerProfile.profileChangeCallback += OnPlayerProfileChanged;
        }

        /// <summary>
        /// The banner data reports whether the click produced an event. Only then is that event
        /// passed to eventListener.DoAction.
        /// </summary>
        private void ClickPromo()
        {
            string evt;
            if (Core.instance.promoBannerData.Click(out evt))
            {
                eventListener.DoAction(evt);
            }
        }

        private bool DismissPromo(int d)
        {
            return Core.instance.promoBannerData.Dismiss(d);
        }

		/// <summary>
		/// On the first enable, Start subscribes after OnEnable has run, so the started check
		/// avoids subscribing twice. Both content groups start transparent.
		/// </summary>
		protected void OnEnable()
		{
            if (_started)
            {
                InitialisePlayerProfileData();
            }

			Director dtr = Director.instance;
			if (null != dtr)
			{
				dtr.onNoteable += OnNoteableEvent;
			}

            promoBanner.onClick += ClickPromo;
            promoBanner.onDismiss += DismissPromo;

            _currentAd = -1;
            _isIdle = false;

            initialContent.alpha = 0;
            initialTicker.alpha = 0;
        }
		
		public void AchievementsClicked()
		{
			if(eventListener != null)
			{
				eventListener.OnEvent (Noteable.Achievements);
			}
		}
		
		public void ChallengesClicked()
		{
			if(eventListener != null)
			{
				eventListener.OnEvent (Noteable.Challenges);
			}
		}
		
		/// <summary>
		/// Opens the rank season view while the current season is active, and otherwise the plain
		/// leaderboard.
		/// </summary>
		public void LeaderboardClicked()
		{
			if(eventListener != null)
			{
				Constants.RankSeason season = Constants.GetCurrentSeason();
				bool inSeason = (season != null && season.isActive);
                eventListener.OnEvent(inSeason ? Noteable.RankSeason : Noteable.Leaderboard);
			}
		}

        /// <summary>
        /// Opens a chat keyboard only on touch devices, only while the screen is not being
        /// dismissed, and only if no keyboard is already open.
        /// </summary>
        public void OnTickerClicked()
        {
            if (!isDismissing && TouchScreenKeyboard.isSupported && _keyboard == null)
            {
                _keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.ASCIICapable);
            }
        }

		/// <summary>
		/// Mirrors OnEnable. Each subscription added there is removed here, so repeated enables
		/// never stack handlers.
		/// </summary>
		protected void OnDisable()
		{
			PlayerProfile.profileChangeCallback -= OnPlayerProfileChanged;

			Director dtr = Director.instance;
			if (null != dtr)
			{
				dtr.onNoteable -= OnNoteableEvent;
			}

            promoBanner.onClick -= ClickPromo;
            promoBanner.onDismiss -= DismissPromo;
		}
		#endregion	// unity interface

		
		#region event handling	
		private void OnNoteableEvent(Noteable evt)
		{
			if(evt == Noteable.RoundNetworkError)
			{
				_requireNetworkError = true;
			}
		}
		#endregion


		#region Play Global Animations
		/// <summary>
		/// Sets up the entry animation. It chooses between the end-of-round and normal flows, and
		/// it decides whether the season branch plays. That branch needs a current season on the
		/// profile, a current season in Constants, and a level from last round's initial XP at or
		/// above rankSeasonMinLevel.
		/// </summary>
		private void Show()
		{
			_animator.SetBool("EOR", isEOR);
			_animator.SetBool(_animIdShow, true);
			int lastInitialLevel = Constants.ComputePlayerLevel(lastRoundData.initialXp);
            bool inSeason = PlayerProfile.instance.currentSeason != null && Constants.GetCurrentSeason() != null && lastInitialLevel >= Constants.GameGlobals.rankSeasonMinLevel;
			_animator.SetBool("inSeason", inSeason);
			_animator.SetBool("seasonDone", false);
			Core.instance._navBars.UpdateCurrency(isEOR ? false : true);

            // Update the navbar for this screen.  Either load the rank for the beginning of the screen (EOR), or the current
			// level.
			Core.instance._navBars.UpdateRank (isEOR ? lastRoundData.initialCustomers : PlayerProfile.instance.customers);

			// Clears the end-of-round flag after use, so the next show is a normal one.
			isEOR = false;
		}
		
		/// <summary>
		/// Syncs the office substate before turning off both the show and office bools.
		/// </summary>
		private void Hide()
		{
            UpdateSubstate();
			_animator.SetBool(_animIdShow, false);
			_animator.SetBool(_animIdShowOffice, false);
		}		
		#endregion	// Play Global Animations


		/// <summary>
		/// Starts the end-of-round animation with random ranking data. Random.Range with ints
		/// excludes its upper bound, so the customer change falls between -2 and 3, and a zero
		/// change becomes -1 so the stamp always moves.
		/// </summary>
		public void TestRanking()
		{
			_animator.SetBool("inSeason", true);
			_animator.SetBool("seasonDone", false);
			_animator.Play ("EOR");
			lastRoundData.initialCustomers = UnityEngine.Random.Range (2, Constants.GetCustomersForRank(Constants.PlayerRanks.Count-1));
			lastRoundData.customerChange = UnityEngine.Random.Range (-2, 4);
			if (lastRoundData.customerChange == 0)
				lastRoundData.customerChange = -1;
			
		}
		
        /// <summary>
        /// Runs each time the screen is invoked. It clears the play deferral, hooks the animator
        /// callbacks, finds the black market if it is missing, restarts its caption cycle,
        /// subscribes to notifications, starts the show animation, joins chat, fills in profile
        /// text, syncs the substate and rename cost, and checks for pending season messages.
        /// </summary>
        protected override void PerformInvoke()
        {
            _deferPressedPlay = false;

            RegisterAnimationCallbacks();

            // Falls back to a fixed hierarchy path when the caption text was not assigned in the
            // inspector. If the path is missing, the field stays null.
            if (blackMarketEtcText == null)
            {
                Transform xform = transform.Find("Canvas above NavBar/container/mainview/BlackMarket_back/BlackMarketButton/EtcText");
                if (xform != null)
                {
                    blackMarketEtcText = xform.GetComponent<Text>();
                }
            }

            if (_blackMarket == null)
            {
                GameObject sceneObj = Director.FindSceneRoot("black_market");
                if (sceneObj != null)
                {
                    _blackMarket = sceneObj.GetComponentInChildren<BlackMarket>();
                }
            }
            
            if (_blackMarket != null)
            {
                _blackMarket.UpdateInventory();
            }
            
            // Restarts the caption cycle, so each invoke shows the reset timer only after the
            // first four ticks.
            _blackMarketEtcTime = 0;
            _blackMarketEtcTicks = 0;
            
			// Animator callbacks registered above and notification subscriptions made here are
			// removed again in PerformDismiss, so invoke and dismiss must stay paired.
			_animator.speed = state._mecanimSpeed;
            Core.instance._notifications.OnNotificationShown += OnNotificationShown;
            Show();
            JoinChat();

            var playerProfile = PlayerProfile.instance;
            playerName.text = playerProfile.nick;

            string playerTitleString = playerProfile.GetTitleStyling();
            playerTitle.text = playerTitleString;
            // Hides the title element when the profile has no title styling.
            playerTitle.gameObject.SetActive(!string.IsNullOrEmpty(playerTitleString));

            UpdateSubstate();
			UpdateRenameButton();

            // The index label only shows when the banner is displaying a sprite.
            promoIndex.enabled = promoBanner.image.enabled && promoBanner.image.sprite != null;
            CheckForNewSeason();

            PlayerProfile.instance.RefreshTransactionQueue(null);
        }
		
        /// <summary>
        /// Asks the server to update the rank season when the profile has no season but an active
        /// one exists, or when the profile's season has ended. Either way, UpdateSeason runs
        /// afterwards. With the server call it runs in the completion callback, even after an
        /// error, so the season shown matches the reply.
        /// </summary>
        private void CheckForNewSeason()
        {
            // Check to see if for some reason we have missed a season, and there is 
            // a new one.
            PlayerProfile pp = PlayerProfile.instance;
            Constants.RankSeason currentSeason = pp.currentSeason;
            Constants.RankSeason newSeason = Constants.GetCurrentSeason();
            if ( (currentSeason == null && newSeason != null && newSeason.isActive) ||
				  (currentSeason != null && !currentSeason.isActive)
                )
            {
                pp.userData.Execute("update rank season", (Json json) =>
                {
                }, (string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
                {
                    if (!string.IsNullOrEmpty(error))
                    {
                        Debug.LogError(error);
                    }
                    UpdateSeason(pp);
                });
            }
            else
            {
                UpdateSeason(pp);
            }
        }

        /// <summary>
        /// Keeps the animator and input routing in step. Only the view currently shown is
        /// interactable and blocks raycasts, so taps cannot reach the hidden view.
        /// </summary>
        private void UpdateSubstate()
        {
            _animator.SetBool(_animIdShowOffice, _showingOffice);

            mainview.interactable = !_showingOffice;
            mainview.blocksRaycasts = !_showingOffice;
            officeview.interactable = _showingOffice;
            officeview.blocksRaycasts = _showingOffice;
        }
		
        /// <summary>
        /// Undoes the invoke-time setup. It unsubscribes notifications and animator callbacks,
        /// leaves chat, closes any open keyboard, closes season scoring, and forces the season-done
        /// state if the customers panel is still up, before hiding.
        /// </summary>
        protected override void PerformDismiss()
        {
            _animator.speed = state._mecanimSpeed;
            Core.instance._notifications.OnNotificationShown -= OnNotificationShown;
            UnregisterAnimationCallbacks();
            _chatTicker.LeaveChat();
            if (_keyboard != null)
            {
                _keyboard.active = false;
                _keyboard = null;
            }
            if (seasonScoring.isShowing())
            {
                seasonScoring.Hide();
                _animator.SetBool("showInfo", false);
            }
            if (customersAndRank.gameObject.activeInHierarchy)
            {
                OnDoneStamping();
            }
            
			Hide();
        }

        /// <summary>
        /// Dismissal finishes asynchronously through a coroutine, so OnDismissed can wait for the
        /// customers popup.
        /// </summary>
        protected override void ResetDismissedComponents()
        {
            StartCoroutine(DoResetDismissedComponents());
        }

		IEnumerator DoResetDismissedComponents()
		{
            // Resetting our buttonss specifically to deal with a bug where they don't animation back when dismissing.
            officeButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            blackMarketButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            sniperButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            cartelsButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            lootButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            thiefButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");


			// Waits a short moment, then keeps waiting while PerformShowingCustomers is still
			// running, so OnDismissed never fires while that popup is open.
			yield return new WaitForSeconds (0.1f);
			while (_showingCustomers) 
			{
				yield return null;
			}

			OnDismissed();
		}

        /// <summary>
        /// Layers are checked from the top down. An open network or review modal comes first, then
        /// the office, then any other modal, then season scoring, and finally the quit prompt. The
        /// return value tells the caller whether the press was consumed. Other modals and the quit
        /// prompt leave it unconsumed.
        /// </summary>
        public override bool OnBackButtonPressed()
        {
            bool eat = false;

            if (_showingNetworkError || _showingReviewRequest)
            {
                _showingNetworkError = false;
                _showingReviewRequest = false;
                Core.instance.DismissModal(ref _networkErrorModal);
                eat = true;
            }
            else if (_showingOffice)
            {
                if (eventListener != null)
                {
                    eventListener.OnEvent(Noteable.ExitOffice);
                    eventListener.ActivateBackButton(false);
                }

                _showingOffice = false;
                UpdateSubstate();
                ShowRenameDialogue(false);
                eat = true;
            }
            else if (Core.instance.isShowingModal)
            {
                eat = false;
            }
            else if (seasonScoring.isShowing())
            {
                seasonScoring.Hide();
                eat = true;
            }
            else
            {
                if (!_showingQuitModal)
                {
                    ShowQuitModal();
                }
            }

            return eat;
        }

        
        /// <summary>
        /// Hooks every AnimStateEntry behaviour on the animator. Without the matching unregister in
        /// PerformDismiss, each invoke would add another copy of each handler.
        /// </summary>
        private void RegisterAnimationCallbacks()
        {
            AnimStateEntry[] entryStates = _animator.GetBehaviours<AnimStateEntry>();
            for (int i = 0; i < entryStates.Length; ++i)
            {
                AnimStateEntry stateEntry = entryStates[i];
                stateEntry.OnEntry += OnEnterAnimationState;
                stateEntry.OnExit += OnExitAnimationState;
            }
        }

        private void UnregisterAnimationCallbacks()
        {
            AnimStateEntry[] entryStates = _animator.GetBehaviours<AnimStateEntry>();
            for (int i = 0; i < entryStates.Length; ++i)
            {
                AnimStateEntry stateEntry = entryStates[i];
                stateEntry.OnEntry -= OnEnterAnimationState;
                stateEntry.OnExit -= OnExitAnimationState;
            }
        }

        /// <summary>
        /// Runs on each animator state entry. Network errors and badges are handled for every
        /// state. Entering main idle also checks the review request, refreshes challenge progress,
        /// shows notifications, marks the screen idle and sends the tutorial event. Entering the
        /// show state sets up the challenge post-it without a progress update. The back button
        /// stays active only while the office is shown.
        /// </summary>
        private void OnEnterAnimationState(AnimatorStateInfo animState)
        {
			HandleNetworkError ();
			HandleChallengesAchievementsIndicators();
            if (animState.shortNameHash == _animIdMainIdleState)
            {
                HandleReviewRequest();
                UpdateActiveChallenge();
                CheckAchievementNotifications();
                _isIdle = true;

                if (Tutorial.TutorialManager.instance != null)
                {
                    Tutorial.TutorialManager.instance.OnTutorialEvent(Tutorial.TutorialEvent.ENTERED_VAULT_SCREEN);
                }
            }
            else if (animState.shortNameHash == _animIdMainShowState)
            {
                InitActiveChallenge(false);
            }
            else if (animState.shortNameHash == _animIdOfficeIdleState)
            {
            }

            OnInvoked();

			if(eventListener != null)
			{
				eventListener.ActivateBackButton(_showingOffice);
			}
        }

		private void OnExitAnimationState(AnimatorStateInfo animState)
		{
            if (animState.shortNameHash == _animIdMainIdleState)
            {
                _isIdle = false;
            }
		}

        public void OnHidden()
        {
            ResetDismissedComponents();
            challengesNewIndicator.Hide(false);
        }

        public void OnShown()
        {
        }

        public void OnOfficeShown()
        {
        }

        /// <summary>
        /// Hides the post-it once every standard challenge is done and no challenge messages
        /// remain. For example, with 10 challenges and StandardChallengesIndex 10, 10 &gt; 9 and a
        /// count of 0 hide it, while index 9 keeps it visible. An update is pushed only when
        /// allowUpdate is set.
        /// </summary>
        private void InitActiveChallenge(bool allowUpdate)
        {
            if (StandardChallenge != null)
            {
                PlayerProfile pp = PlayerProfile.instance;
                if(pp == null)
                {
                    return;
                }
                int standardChallengeIndex = pp.StandardChallengesIndex;
                int challengeCount = pp.ChallengeMessages != null ? pp.ChallengeMessages.Count : 0;

                if (standardChallengeIndex > Constants.Challenges.Count - 1 &&
                                        challengeCount == 0)
                {
                    StandardChallenge.gameObject.SetActive(false);
                }
                else
                {
                    if (!StandardChallenge.gameObject.activeSelf)
                    {
                        StandardChallenge.gameObject.SetActive(true);
                    }
                    InitPostItContent(allowUpdate);
                }
            }
            else
            {
                Debug.LogError("Missing references StandardChallenge");
            }

        }

		/// <summary>
		/// Uses the same visibility rule as InitActiveChallenge, but refreshes progress on the
		/// existing post-it instead of setting it up again.
		/// </summary>
		private void UpdateActiveChallenge()
		{
			if(StandardChallenge != null) 
			{
				PlayerProfile pp = PlayerProfile.instance;
				if(pp == null)
				{
					return;
				}
				int standardChallengeIndex = pp.StandardChallengesIndex;
				int challengeCount = pp.ChallengeMessages != null ? pp.ChallengeMessages.Count : 0;
				
				if(standardChallengeIndex > Constants.Challenges.Count - 1 &&
				      challengeCount == 0)
				{
					StandardChallenge.gameObject.SetActive(false);
				}
				else
				{
					if(!StandardChallenge.gameObject.activeSelf)
					{
						StandardChallenge.gameObject.SetActive(true);
					}
					UpdatePostItContent();
				}
			}
			else
			{
				Debug.LogError("Missing references StandardChallenge");
			}
		}
		
		/// <summary>
		/// Called through ITextBibleChangeAware when text changes. It refreshes the post-it only
		/// while it is visible.
		/// </summary>
		public void UpdateText()
		{
			if(StandardChallenge.gameObject.activeSelf)
			{
				UpdatePostItContent();
			}
		}
		
        /// <summary>
        /// Set up again with an update, so the next challenge appears straight away after one
        /// completes.
        /// </summary>
        private void PostItChallengeCompleted()
		{
            InitPostItContent(true);

            if (Tutorial.TutorialManager.instance != null)
            {
                Tutorial.TutorialManager.instance.OnTutorialEvent(Tutorial.TutorialEvent.CHALLENGE_COMPLETED);
            }
        }

		/// <summary>
		/// Picks the challenge to show. With no messages, it uses
		/// Challenges[StandardChallengesIndex]. Otherwise it uses the active message, whose
		/// ChallengeID is parsed as an index into Challenges. If no message is active, the post-it
		/// gets a null challenge and no current flag. A completed post-it is left as it is.
		/// </summary>
		void InitPostItContent(bool allowUpdate)
		{
            if (StandardChallenge.completed)
                return;
            PlayerProfile pp = PlayerProfile.instance;

            int challengeCount = pp.ChallengeMessages != null ? pp.ChallengeMessages.Count : 0;

            Constants.StaticChallenge sChallenge = null;
            bool currentChallenge = false;
            ChallengeMessage message = null;
            switch (challengeCount)
            {
                case 0:
                {
                    int standardChallengesIndex = pp.StandardChallengesIndex;
                    sChallenge = Constants.Challenges[standardChallengesIndex];
                    break;
                }
                default:
                {
                    Dictionary<int, ChallengeMessage> challengeMessages = pp.ChallengeMessages;

                    message = Constants.ChallengeBase.FindActiveChallenge(challengeMessages);
                    if (message != null)
                    {
                        sChallenge = Constants.Challenges[int.Parse(message.ChallengeID)];
                        currentChallenge = true;
                    }
                    break;
                }
            }

            StandardChallenge.InitPostIt(sChallenge, PostItChallengeCompleted, currentChallenge);
            if (allowUpdate)
            {
                if (currentChallenge)
                {
                    UpdatePostItContent();
                }
            }
		}

		/// <summary>
		/// Selects the challenge exactly as InitPostItContent does, and also passes the active
		/// message so the post-it can show its progress.
		/// </summary>
		void UpdatePostItContent()
		{
            PlayerProfile pp = PlayerProfile.instance;
            int challengeCount = pp.ChallengeMessages != null ? pp.ChallengeMessages.Count : 0;
            Constants.StaticChallenge sChallenge = null;
            bool currentChallenge = false;
            ChallengeMessage message = null;

            switch (challengeCount)
            {
                case 0:
                    {
                        int standardChallengesIndex = pp.StandardChallengesIndex;
                        sChallenge = Constants.Challenges[standardChallengesIndex];
                        break;
                    }
                default:
                    {
                        Dictionary<int, ChallengeMessage> challengeMessages = pp.ChallengeMessages;

                        message = Constants.ChallengeBase.FindActiveChallenge(challengeMessages);
                        if (message != null)
                        {
                            sChallenge = Constants.Challenges[int.Parse(message.ChallengeID)];
                            currentChallenge = true;
                        }
                        break;
                    }
            }

			StandardChallenge.UpdatePostIt(sChallenge, message, currentChallenge);
		}

        /// <summary>
        /// Skips empty text. If encoding against the validation font returns null, nothing is
        /// posted.
        /// </summary>
        private void PostChatMessage(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                object objData = ChatHelper.Encode(msg, _chatValidationFont, _invalidChatCharacter);
                if (objData != null)
                {
                    _chatTicker.PostMessage(objData);
                }
            }
        }

        /// <summary>
        /// Input field path for chat. The field is cleared only when a ticker exists to take the
        /// message.
        /// </summary>
        public void OnChatTextEntered(string message)
        {
            if (null != _chatTicker)
            {
                PostChatMessage(message);
                if(null != _chatInput)
                {
                    _chatInput.text = string.Empty;
                }
            }
        }
        /// <summary>
        /// Shown notifications also go into the chat ticker as encoded entries.
        /// </summary>
        private void OnNotificationShown(NotificationData data)
        {
            if (null != _chatTicker)
            {
                _chatTicker.PostMessage(ChatHelper.Encode(data));
            }
        }

        /// <summary>
        /// Updates the new-item badges for the view that is showing. In the office, only the masks
        /// badge depends on unseen masks. On the main view, free loot shows if any of gacha keys 0
        /// to 2 are held. Unseen bags and rifles count only when they are not the one currently
        /// equipped, thief and sniper gadgets and mods always count, and masks light the office
        /// badge. Entries with value 0 in GadgetsSeen count as unseen.
        /// </summary>
        private void HandleChallengesAchievementsIndicators()
        {
            if (_showingOffice)
            {
                // Masks
                int index = 0;
                bool hasNewMasks = false;
                if (PlayerProfile.instance != null && PlayerProfile.instance.GadgetsSeen != null)
                {
                    foreach (KeyValuePair<string, int> entry in PlayerProfile.instance.GadgetsSeen)
                    {
                        if (entry.Value == 0)
                        {
                            Constants.Commodity commodity = Constants.FetchCommodity(entry.Key);
                            switch (commodity.productType)
                            {
                                case Constants.ProductType.Mask:
                                {
                                    hasNewMasks = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (hasNewMasks)
                {
                    masksNewIndicator.Show(index++);
                }
                else
                {
                    masksNewIndicator.Hide(false); // Don't animate
                }
            }
            else
            {
                int index = 0;

                // Free loot
                if (Constants.HaveGachaKeyFor(0) ||
                    Constants.HaveGachaKeyFor(1) ||
                    Constants.HaveGachaKeyFor(2))
                {
                    // index increases only for badges that are shown. For example, if only free
                    // loot and sniper badges are shown, they get 0 and 1.
                    freeLootBadge.Show(index++);
                }
                else
                {
                    freeLootBadge.Hide(false); // Don't animate
                }

                bool hasNewThiefStuff = false;
                bool hasNewSniperStuff = false;
                bool hasNewOfficeStuff = false;
                if (PlayerProfile.instance != null && PlayerProfile.instance.GadgetsSeen != null)
                {
                    foreach (KeyValuePair<string, int> entry in PlayerProfile.instance.GadgetsSeen)
                    {
                        if (entry.Value == 0)
                        {
                            Constants.Commodity commodity = Constants.FetchCommodity(entry.Key);
                            switch (commodity.productType)
                            {
                                case Constants.ProductType.Bag:
                                    if (PlayerProfile.instance.equippedBag.inventoryItem.commodity != commodity)
                                    {
                                        hasNewThiefStuff = true;
                                    }
                                    break;
                                case Constants.ProductType.ThiefGadget:
                                case Constants.ProductType.BagMod:
                                    hasNewThiefStuff = true;
                                    break;
                                case Constants.ProductType.Rifle:
                                    if (PlayerProfile.instance.equippedRifle.inventoryItem.commodity != commodity)
                                    {
                                        hasNewSniperStuff = true;
                                    }
                                    break;
                                case Constants.ProductType.SniperGadget:
                                case Constants.ProductType.RifleMod:
                                    hasNewSniperStuff = true;
                                    break;
                                case Constants.ProductType.Mask:
                                {
                                    hasNewOfficeStuff = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (hasNewThiefStuff)
                {
                    newThiefStuffBadge.Show(index++);
                }
                else
                {
                    newThiefStuffBadge.Hide(false); // Don't animate
                }

                if (hasNewSniperStuff)
                {
                    newSniperStuffBadge.Show(index++);
                }
                else
                {
                    newSniperStuffBadge.Hide(false); // Don't animate
                }

                if (hasNewOfficeStuff)
                {
                    officeNewIndicator.Show(index++);
                }
                else
                {
                    officeNewIndicator.Hide(false); // Don't animate
                }
            }
        }

        /// <summary>
        /// Renaming is affordable whenever it is free. Otherwise the rename bundle's cost is
        /// checked at its default price, with no sale.
        /// </summary>
        private static bool CanAffordToRename()
        {
            bool canBuy = true;
            if (Constants.GameGlobals.ShouldChargeForRename())
            {
                var bundle = Constants.FetchBundle(Constants.GameGlobals.playerRenameBundleID);
                canBuy = Constants.HasSufficientFundsFor(bundle, Constants.PurchaseType.Default, Constants.NO_SALE);
            }
            return canBuy;
        }

        private void ShowRenameDialogue(bool show)
        {
            _renameDialogue.SetBool(_animIdShow, show);
        }


        /// <summary>
        /// When the player lacks funds, the gold store opens and tries again on exit. Otherwise a
        /// rename keyboard opens on touch devices, and the dialogue is shown in every case.
        /// </summary>
        public void OnOpenRename()
        {
            if (!CanAffordToRename())
            {
                string text = TextBible.instance.GetText("store_text", "INSUFFICIENT_GOLD_MESSAGE");
                Core.instance.ShowGoldStore(text, OnLeaveGoldStoreAttemptRename);
            }
            else
            {
                if (_keyboard == null && !isDismissing && TouchScreenKeyboard.isSupported && _keyboard == null)
                {
                    _keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.ASCIICapable);
                    _keyboardForRenaming = true;
                }
                ShowRenameDialogue(true);

            }
        }

        /// <summary>
        /// Called when the gold store closes. It reopens renaming only if the player can now afford
        /// it.
        /// </summary>
        void OnLeaveGoldStoreAttemptRename()
        {
            if (CanAffordToRename())
            {
                OnOpenRename();
            }
        }

        public void OnRenameDoneEditor()
        {
            RenamePlayer(_editorOnlyRenameText.text);
        }

        /// <summary>
        /// The name is trimmed before sending, and the dialogue closes at once without waiting for
        /// the server reply.
        /// </summary>
        void RenamePlayer(string name)
        {
            PlayerProfile pp = PlayerProfile.instance;
            if (null != pp)
            {
                pp.RenamePlayer(name.Trim(), false, OnPlayerRenamed);
            }
            ShowRenameDialogue(false);
        }

        /// <summary>
        /// Refreshes the rename cost whatever the outcome. On error, result is used as the key into
        /// error_codes_text for the modal message. On success, the navbar currency is refreshed.
        /// </summary>
        void OnPlayerRenamed(string error, string result)
        {
            UpdateRenameButton();
            if (!string.IsNullOrEmpty(error))
            {
				ModalParams modalParams;
				int ID;
                modalParams = new ModalParams();
                modalParams.Type = ModalType.Error;
                modalParams.Features = ModalFeature.Ok;
				modalParams.Title = TextBible.instance.GetText("profile_text", "RENAME_ERROR_TITLE");
				modalParams.Message = TextBible.instance.GetText("error_codes_text", result);
				Core.instance.ShowModal(out ID, modalParams);
            }
            else
            {
                Core.instance._navBars.UpdateCurrency(true);
            }
        }

        public void OnPressDevButton()
        {
            Director dtr = Director.instance;
            if (null != dtr)
            {
                dtr.OnEvent(Noteable.DevOptions);
            }
        }


        /// <summary>
        /// Applies profile state. Cartels unlock at clanDefaultMinLevel, shown with two digits, so
        /// level 5 reads "05". The dev id text is set, and badges update once Start has run. Only
        /// while idle, the challenge is refreshed and a clan kick is reported once, because the
        /// kicked flag is cleared after the modal is shown.
        /// </summary>
        void OnPlayerProfileChanged(PlayerProfile pp)
        {
			bool isAllowedToUnlockCartels = pp.Level >= Constants.GameGlobals.clanDefaultMinLevel;
			
			lockedCartels.SetActive(!isAllowedToUnlockCartels);
			cartelPlayInfo.SetActive(isAllowedToUnlockCartels);
            cartelsButton.interactable = isAllowedToUnlockCartels;
			lockedCartelsLevel.text = Constants.GameGlobals.clanDefaultMinLevel.ToString("00");
			
            // The loot button stays usable when no tutorial manager exists, once the gacha
            // tutorial gate is cleared, or when a key for the first gacha token is held.
            lootButton.interactable = Tutorial.TutorialManager.instance == null ||
									  Tutorial.TutorialManager.instance.IsGateCleared(Tutorial.TutorialGate.GachaTutorialComplete) || // GachaTutorialComplete
									  Constants.HaveGachaKeyFor(0);
            _devPlayerId.text = pp.publicID;

            if (_started)
            {
                HandleChallengesAchievementsIndicators();
            }
			
			if(_isIdle)
			{
				InitActiveChallenge(true);
				pp.CheckIfKickedFromClan();
				if(pp.kickedFromClan)
				{
					ModalParams modalParams;
					int ID;
					modalParams = default(ModalParams);
					modalParams.Type = ModalType.Status;
					modalParams.Features = ModalFeature.Ok;
					modalParams.Title = TextBible.instance.GetText("store_text", "CLAN_KICKED_POPUP_TITLE");
					modalParams.Message = string.Format(TextBible.instance.GetText("store_text", "CLAN_KICKED_POPUP_MESSAGE"), pp.clanName);
					Core.instance.ShowSmallModal(out ID, modalParams);
					pp.kickedFromClan = false;
				}
			}
        }

        /// <summary>
        /// Play is ignored while _deferPressedPlay is set. PerformInvoke clears that flag each time
        /// the screen is invoked.
        /// </summary>
        public void OnPressedPlay()
        {
            if (eventListener != null && !_deferPressedPlay)
            {
                eventListener.OnEvent(Noteable.PressedPlay);
            }
        }

        /// <summary>
        /// Entering the office raises the event, enables the back button, switches input to the
        /// office view and recalculates badges for that view.
        /// </summary>
        public void OnPressedOffice()
        {
            if (eventListener != null)
            {
                if (eventListener != null)
                {
                    eventListener.OnEvent(Noteable.EnterOffice);
                }
                eventListener.ActivateBackButton(true);

                _showingOffice = true;
                UpdateSubstate();

                HandleChallengesAchievementsIndicators();
            }
        }

        public void OnPressedMasks()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.EnterMaskStore);
            }
        }

        public void OnPressedGuns()
        {
            if(eventListener != null)
            {
                eventListener.OnEvent(Noteable.EnterRifleStore);
            }
        }

        public void OnPressedBags()
        {
            if(eventListener != null)
            {
                eventListener.OnEvent(Noteable.EnterBagStore);
            }
        }

        /// <summary>
        /// During the tutorial, before the first thief match, a player whose first thief gadget
        /// slot holds a stocked gadget skips role selection. The thief role is set and the player
        /// goes straight to ThiefReady. Everyone else goes to thief role selection.
        /// </summary>
        public void OnPressedThief()
        {
            if (eventListener != null)
            {
                Tutorial.TutorialManager tutMan = Tutorial.TutorialManager.instance;
                PlayerProfile pp = PlayerProfile.instance;
                if(tutMan != null && 
									!tutMan.IsGateCleared(Tutorial.TutorialGate.FirstThiefMatchComplete) &&
									pp._equippedThiefGadgets[0] != null &&
									pp._equippedThiefGadgets[0].amount > 0)
                {
					Matchmaking.matchRole = GameRole.Thief;
					MMVan.isStarted = false;
                    eventListener.OnEvent(Noteable.ThiefReady);
                }
                else
                {
                    eventListener.OnEvent(Noteable.SelectedThiefRole);
                }
            }
        }

        /// <summary>
        /// Without a tutorial manager, or once the first sniper match is done, the player goes to
        /// sniper role selection. Otherwise the sniper role is set and the player goes straight to
        /// SniperReady.
        /// </summary>
        public void OnPressedSniper()
        {
            if (eventListener != null)
            {
                Tutorial.TutorialManager tutMan = Tutorial.TutorialManager.instance;
                if (tutMan == null ||
									tutMan.IsGateCleared(Tutorial.TutorialGate.FirstSniperMatchComplete))
                {
                    eventListener.OnEvent(Noteable.SelectedSniperRole);
                }
                else
                {
                    Matchmaking.matchRole = GameRole.Sniper;
                    eventListener.OnEvent(Noteable.SniperReady);
                }
            }
        }

        public void OnPressedBlackMarket()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.EnterBlackMarket);
            }
        }

        public void OnPressedInbox()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.Inbox);
            }
        }

        public void OnPressedFriends()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.Friends);
            }
        }

        public void OnPressedEventInfo()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.EventInfo);
            }
        }

		public void OnPressedGachaStore()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.EnterGachaStore);
            }
        }
		
		public void OnPressedProfile()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.RequestPlayerProfile);
            }
        }
		
		public void OnPressedClan()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.RequestClans);
            }
        }

		/// <summary>
		/// Runs on each animator state entry and consumes the pending flag, so the error modal is
		/// shown once per RoundNetworkError. Its id is kept so the back button can close it.
		/// </summary>
		private void HandleNetworkError()
		{
			if(!_requireNetworkError)
			{
				return;
			}
			_requireNetworkError = false;
			_showingNetworkError = true;
			
			ModalParams modalParams = new ModalParams();
			modalParams.Type = ModalType.Error;
            modalParams.Title = GetGeneralText("ERROR_TITLE");
			modalParams.Message = GetGeneralText("GAME_NETWORK_ERROR");
			modalParams.Features = ModalFeature.Ok;
			modalParams.OnPositveAction = DismissNetworkError;
			Core.instance.ShowModal(out _networkErrorModal, modalParams);
		}

        private void DismissNetworkError()
        {
            _showingNetworkError = false;
        }
		
		private void CheckAchievementNotifications()
		{
			Core.instance._notifications.ShowNotification();
		}
		
		/// <summary>
		/// Reuses the shared modal id field, so the back button closes this modal just as it closes
		/// the network error modal.
		/// </summary>
		private void HandleReviewRequest()
		{
			PlayerProfile pp = PlayerProfile.instance;
			if(pp.RequestReview)
			{
				_showingReviewRequest = true;
                ModalParams modalParams;
                modalParams = new ModalParams();
				modalParams.Type = ModalType.Error;
                modalParams.Features = ModalFeature.Yes | ModalFeature.No;
				modalParams.Title = GetGeneralText("REVIEW_REQ_TITLE");
				modalParams.Message = GetGeneralText("REVIEW_REQ_MSG");
				modalParams.OnPositveAction = () => { OnReviewRequest(true); };
                modalParams.OnNegativeAction = () => { OnReviewRequest(false); };
				Core.instance.ShowModal(out _networkErrorModal, modalParams);
			}	
		}

		void OnReviewRequest(bool agree)
		{
			_showingReviewRequest = agree;
            PlayerProfile.instance.OnAcknowledgedReviewRequest(agree);
		}
		
		/// <summary>
		/// Asks the chat switchboard to connect if it is not connected, then joins the general
		/// channel without waiting for the connection.
		/// </summary>
		private void JoinChat()
        {
            if (_chatTicker != null)
            {
                if (Core.instance.Switchboard != null)
                {
                    ChatSwitchboard cs = Core.instance.Switchboard;
                    if (!cs.Connected)
                    {
                        cs.AttemptConnect();
                    }
                }
                var generalChatName = string.Format(GeneralChatNameFormat, PlayerProfile.instance.generalChatChannel);
				_chatTicker.JoinChat(generalChatName);
            }
        }

		/// <summary>
		/// Ignored while the screen is dismissing, so no popup coroutine starts during teardown.
		/// </summary>
		public void ShowCustomers()
		{
			if(isDismissing)
			{
				return;
			}
			StartCoroutine(PerformShowingCustomers());
		}

		/// <summary>
		/// Sets _showingCustomers for the whole popup, from waiting for the panel to appear until
		/// it closes. DoResetDismissedComponents waits on this flag. The ShowingMainScreenPopup and
		/// HiddenMainScreenPopup events bracket the time the panel is open.
		/// </summary>
		IEnumerator PerformShowingCustomers()
		{
			_showingCustomers = true;

			// Wait for the customers and rank to be shown.
			while(!customersAndRank.gameObject.activeInHierarchy)
			{
				yield return null;
			}
			
			
			if (eventListener != null)
			{
				eventListener.OnEvent (Noteable.ShowingMainScreenPopup);
			}
			customersAndRank.ShowCustomers(lastRoundData);
			
			while (customersAndRank.gameObject.activeInHierarchy) 
			{
				yield return null;
			}

			
			if (eventListener != null)
			{
				eventListener.OnEvent (Noteable.HiddenMainScreenPopup);
			}
			_showingCustomers = false;
		}

		public void ShowCurrency()
		{
			Core.instance._navBars.UpdateCurrency(true);
		}

		public void StartStamping()
		{
			customersAndRank.StartStamping();
		}

		/// <summary>
		/// Sets seasonDone on the animator. PerformDismiss calls this too when the customers panel
		/// is still up at dismissal.
		/// </summary>
		public void OnDoneStamping()
		{
			_animator.SetBool("seasonDone",true);
		}
        
        /// <summary>
        /// Handles at most one queued season message per call. A start message sets up the new
        /// season screen, and an end message sets up the reward screen. The animator trigger plays
        /// the matching screen, and the shown message is reported to analytics.
        /// </summary>
        private void UpdateSeason(PlayerProfile pp)
        {
            if (pp.SeasonMessages != null && pp.SeasonMessages.Count > 0)
            {
                
                SeasonMessage sm = pp.SeasonMessagesQueue.Dequeue();
                if(sm.startSeason)
                {
                    newSeason.Setup(sm);
                    _animator.SetTrigger("newSeason");
                }
                else
                {
                    endSeason.Setup(sm);
                    _animator.SetTrigger("endSeason");
                }
                MetaAnalytics.OnShowSeason(sm);
            }
        }

		public void ShowScoring()
		{
			// Thief scoring is shown unless this player holds the recorded sniper rewards. Missing
			// sniper rewards also count as thief.
			bool thiefView = (lastRoundData.sniperRewards == null || lastRoundData.sniperRewards.playerId != PlayerProfile.instance.publicID);
			// showInfo stays set until the scoring view's close callback clears it. seasonDone is
			// set straight away.
			_animator.SetBool("showInfo", true);
			_animator.SetBool("seasonDone", true);
			seasonScoring.Show(thiefView, () => {
				_animator.SetBool("showInfo", false);
			});
		}
    }
}
