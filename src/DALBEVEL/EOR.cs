/*
 * Drives the end-of-round screen through its Animator. Start waits until OnServerResponse sets
 * _ready, then either exits at once for a local player who quit, or loads thief portraits and the
 * XP bubble, waits for mask loads counted by OnPortraitInitialised, and calls PresentResults.
 * InitialisePerformanceStats, run from PerformInvoke, finds the fastest and slowest escaped
 * thieves that InitialisePortraits copies onto each portrait. PresentResults fills share, rating
 * and key counts from the server response and may ask the ad service for a rewarded ad. The
 * cash-bonus and gacha-bonus ad flows each subscribe a handler to the ad service's state event,
 * retry through modals, and unsubscribe once a reward is claimed or declined, with Animator
 * parameters such as "ad offer", "ad reward" and "ad complete" carrying the state between
 * callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// End of Round Screen

namespace DALBEVEL
{
    public class EOR : RoundResolution
    {
        /// <summary>
        /// Table name passed with every key that GetText looks up in TextBible.
        /// </summary>
        private const string TextBibleName = "eor_text";

        private const Ads.AdType AdTypeThiefEOR = Ads.AdType.Rewarded;
        private const Ads.AdType AdTypeSniperEOR = Ads.AdType.Rewarded;

        public EORExperience experienceBubble;
        /// <summary>
        /// Portrait slots filled in order by InitialisePortraits; the array length caps how many
        /// thieves can be shown.
        /// </summary>
        public EORThief[] _thieves;
        public Text yourShareHeader;
        public Text YourShareAmount;
        public Text bronzeKeys;
        public Text silverKeys;
        public Text goldKeys;
        public Text adBonusUpsell;
        public Text adBonusMultiplier;
        public Text adBonusGacha;
        /// <summary>
        /// Of these three token objects, only the one matching the quality of a claimed gacha bonus
        /// is activated, in OnRewardedGachaAdState.
        /// </summary>
        public GameObject adBonusBronzeToken;
        public GameObject adBonusSilverToken;
        public GameObject adBonusGoldToken;
        public SniperEORCustomers customersAndRank;
        public GameObject tapAnywhere;

        Animator _animator;
        /// <summary>
        /// Set by OnServerResponse and polled once per frame by Start.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Set when the ad service reports RewardResultComplete; the next Hide or Failed state
        /// reads it to tell a finished video from an abandoned one, then clears it.
        /// </summary>
        bool _watchedVideo;
        /// <summary>
        /// Cash text of the local player's portrait, found in InitialisePortraits and kept in step
        /// with YourShareAmount by OnUpdateReward; stays null when no portrait belongs to the local
        /// player.
        /// </summary>
        Text yourEarnedText;

        /// <summary>
        /// Quantity and quality of the gacha bonus claimed after a sniper ad, stored so
        /// OnUpdateGachaReward can add them to the matching key count.
        /// </summary>
        int bonusGachaTokens;
        Constants.CommodityQuality bonusGachaQuality;
        /// <summary>
        /// True when the round's rewards held any gacha product; after a cash ad bonus is claimed
        /// it decides whether a second ad is requested.
        /// </summary>
        bool earnedGacha = false;

        protected void Awake()
        {
            // Runs the base Awake explicitly, then caches the Animator that nearly every other
            // method drives.
            base.Awake();
            _animator = GetComponent<Animator>();
        }

        public void OnSkip()
        {
            // Only sets the "nextClicked" Animator parameter; nothing else changes here.
            _animator.SetBool("nextClicked", true);
        }

        /// <summary>
        /// Escaped thieves with the longest and shortest playTime, compared by reference in
        /// InitialisePortraits to mark each portrait.
        /// </summary>
        private GamePlayer _slowestThief = null;
        private GamePlayer _fastestThief = null;

        /// <summary>
        /// Runs as a Unity coroutine; it first clears the portrait counter and the loaded, offer,
        /// reward and gacha flags, then yields one frame at a time until OnServerResponse sets
        /// _ready.
        /// </summary>
        protected IEnumerator Start()
        {
            _portraitsInitialised = 0;
            _ready = false;
            _animator.SetBool("loaded", false);
            _animator.SetBool("ad offer", false);
            _animator.SetBool("ad reward", false);
            _animator.SetBool("earned gacha", false);
            tapAnywhere.SetActive(false);

            while (!_ready)
            {
                yield return null;
            }

            // Publishes the round data through static EnterVault fields before branching, so they
            // are set even when the local player quit.
            EnterVault.isEOR = true;
            EnterVault.lastRoundData = _roundData;

            if (_you.didQuit)
            {
                // Short-circuit the local player quitting
                ExitScreen();
            }
            else
            {
                InitialisePortraits();

                // InitialiseXP returning false is read as maxLevel, and the tap prompt is then
                // enabled straight away instead of on entering the "experience" state.
                var showXP = experienceBubble.InitialiseXP(_roundData);
                _animator.SetBool("maxLevel", !showXP);

                // Waits until OnPortraitInitialised has counted one mask load per player except
                // one; with 4 players it waits for 3 callbacks.
                while (_portraitsInitialised < _players.Count -1)
                {
                    yield return null;
                }

                PresentResults();

                tapAnywhere.SetActive(!showXP);
            }
        }

        static string GetText(string key)
        {
            return TextBible.instance.GetText(TextBibleName, key);
        }

        /// <summary>
        /// Hooks animation-state entry callbacks, then sets the show parameter; Hide undoes both in
        /// reverse order.
        /// </summary>
        void Show()
        {
            RegisterAnimationCallbacks();
            _animator.SetBool(_animIdShow, true);
        }

        void Hide()
        {
            _animator.SetBool(_animIdShow, false);
            UnregisterAnimationCallbacks();
        }

        /// <summary>
        /// Applies the shared animator speed, computes thief performance stats, clears the profile
        /// activity and leaves any party before showing. A "please wait" modal appears only when
        /// the player was in a party, and Show runs in the leave callback whatever the success
        /// value.
        /// </summary>
        protected override void PerformInvoke()
        {
            base.PerformInvoke();

            _animator.speed = state._mecanimSpeed;

            // Initialise perf stats. 
            InitialisePerformanceStats();

            // Show EOR
            PlayerProfile profile = PlayerProfile.instance;
            profile.SetActivity(string.Empty);

            // Party membership is read before LeaveParty so the callback knows whether a modal
            // must be dismissed.
            var partyMode = PlayerProfile.instance.Party.inParty;
            // Stays -1 unless ShowModal assigns an id; it is only dismissed when partyMode is
            // true.
            var modal = -1;
            if (partyMode)
            {
                ModalParams modalParams = new ModalParams()
                {
                    Type = ModalType.Error,
                    Features = ModalFeature.TitlePleaseWait,
                    Message = GetGeneralText("COMMUNICATING"),
                };
                Core.instance.ShowModal(out modal, modalParams);
            }

            PlayerProfile.instance.Party.LeaveParty(delegate (bool success)
            {
                if (partyMode)
                {
                    Core.instance.DismissModal(ref modal);
                }

                Show();
            });
        }

        protected override void PerformDismiss()
        {
            // Uses the same animator speed as on invoke before hiding; dismissal is reported later
            // through OnHidden.
            _animator.speed = state._mecanimSpeed;
            Hide();
        }

        protected override void ResetDismissedComponents()
        {
            OnDismissed();
        }

        /// <summary>
        /// Null or empty errors are ignored; others show an OK-only modal whose id is not kept.
        /// </summary>
        protected override void OnServerError(string error)
        {
            if(!string.IsNullOrEmpty(error))
            {
                ModalParams modalParams = new ModalParams()
                {
                    Type = ModalType.Error,
                    Title = TextBible.instance.GetText("general_text", "ERROR_TITLE"),
                    Message = error,
                    Features = ModalFeature.Ok
                };

                int modal;
                Core.instance.ShowModal(out modal, modalParams);
            }
        }

        protected override void OnServerResponse()
        {
            // Releases the wait loop at the top of Start.
            _ready = true;
        }

        public void OnHidden()
        {
            ResetDismissedComponents();
        }

        public void OnShown()
        {
            OnInvoked();
        }

        /// <summary>
        /// Notifies the listener with ExitEOR when one is attached, then reports the screen
        /// dismissed; reached both for a quitting local player and from OnNextClicked.
        /// </summary>
        void ExitScreen()
        {
            if (eventListener != null)
            {
                eventListener.OnEvent(Noteable.ExitEOR);
            }

            OnDismissed();
        }

        void OnNextClicked(int index)
        {
            ExitScreen();
        }

        /// <summary>
        /// Scans all players, keeping only escaped thieves. The first one seeds both records and
        /// later ones replace a record only on a strictly longer or shorter playTime, so ties keep
        /// the earlier player; thieves at 40, 25 and 40 seconds give slowest = first and fastest =
        /// second. With no escaped thief both stay null.
        /// </summary>
        void InitialisePerformanceStats()
        {
            _slowestThief = null;
            _fastestThief = null;

            // These starting values are overwritten by the first escaped thief, so they never
            // reach a comparison.
            float bestTimeSlowest = float.MinValue;
            float bestTimeFastest = float.MaxValue;

            // Range of thieves

            var c = _players.Count;
            for (var i = 0; i < c; ++i)
            {
                var player = _players[i];

                if (player.persona.role != GameRole.Thief)
                    continue;

                var endState = player.endState;
                if (endState != GamePlayerEndState.Escaped)
                    continue;

                if (_slowestThief == null)
                {
                    _slowestThief = player;
                    bestTimeSlowest = player.playTime;
                }
                else
                {
                    if (bestTimeSlowest < player.playTime)
                    {
                        _slowestThief = player;
                        bestTimeSlowest = player.playTime;
                    }
                }

                if (_fastestThief == null)
                {
                    _fastestThief = player;
                    bestTimeFastest = player.playTime;
                }
                else
                {
                    if (bestTimeFastest > player.playTime)
                    {
                        _fastestThief = player;
                        bestTimeFastest = player.playTime;
                    }
                }
            }
        }

        /// <summary>
        /// Counts mask-loaded callbacks; reset in Start and compared against the player count minus
        /// one.
        /// </summary>
        private int _portraitsInitialised = 0;

        /// <summary>
        /// Fills portrait slots with thieves only, starting from the local player's position so the
        /// local player, if a thief, takes the first slot; otherwise the first thief after them
        /// does. Thieves beyond the slot count are logged and skipped.
        /// </summary>
        void InitialisePortraits()
        {
            var numPlayers = _players.Count;
            var countThieves = 0;
            yourEarnedText = null;
            int localPlayerIndex = GamePlayer.FindLocalPlayerIndex();

            for (int i = 0; i < numPlayers; ++i)
            {
                // Wraps round the player list: with 5 players and local index 3 the visiting order
                // is 3, 4, 0, 1, 2.
                var index = (i + localPlayerIndex) % numPlayers;
                var thiefPlayer = _players[index];

                // Only thieves
                var role = thiefPlayer.persona.role;
                if (role != GameRole.Thief)
                    continue;

                if (countThieves >= _thieves.Length)
                {
                    // The pre-increment makes the logged figure the attempted thief total.
                    Brameren.Debug.LogErrorf("Attempting to add too many thieves to EOR: {0}", ++countThieves);
                    continue;
                }

                var thief = _thieves[countThieves++];

                // Ownership is decided by comparing publicIDs, not by localPlayerIndex.
                bool isYourPersona = thiefPlayer.persona.publicID == PlayerProfile.instance.publicID;

                thief.player = thiefPlayer;
                // Keeps the position in _players, which is the key used to find this thief's entry
                // in thiefRewards.
                thief.index = index;
                thief.slowest = thiefPlayer == _slowestThief;
                thief.fastest = thiefPlayer == _fastestThief;
                // Subscribing before Init means a mask that reports loaded during Init still
                // reaches OnPortraitInitialised.
                thief.mask.OnLoaded += OnPortraitInitialised;
                thief.mask.Init(thiefPlayer.persona.maskID);

                if (isYourPersona)
                {
                    yourEarnedText = thief._cashEarned;
                }
            }
        }

        /// <summary>
        /// Linear search of thiefRewards for the entry whose index matches; returns 0 when there is
        /// no response, no list or no match.
        /// </summary>
        int GetThiefReward(int index)
        {
            if (_response != null && _response.thiefRewards != null)
            {
                for (int i = 0; i < _response.thiefRewards.Count; i++)
                {
                    if (_response.thiefRewards[i].index == index)
                    {
                        return _response.thiefRewards[i].cashAwarded;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Same search as GetThiefReward but returns cashStolen; 0 when the list is null or nothing
        /// matches.
        /// </summary>
        int GetThiefStolenAmount(int index)
        {
            if (_response.thiefRewards != null)
            {
                for (int i = 0; i < _response.thiefRewards.Count; i++)
                {
                    if (_response.thiefRewards[i].index == index)
                    {
                        return _response.thiefRewards[i].cashStolen;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the matching entry's gachaRewards map, or null when there is no response, list
        /// or match, so callers must handle null.
        /// </summary>
        Dictionary<Constants.Commodity, int> GetThiefGachaTokens(int index)
        {
            if (_response != null && _response.thiefRewards != null)
            {
                for (int i = 0; i < _response.thiefRewards.Count; i++)
                {
                    if (_response.thiefRewards[i].index == index)
                    {
                        return _response.thiefRewards[i].gachaRewards;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Should be called per thief once they have loaded their mask
        /// </summary>
        void OnPortraitInitialised()
        {
            ++_portraitsInitialised;

            // Runs the setup once, when the count reaches players minus one. Thieves that did not
            // escape show zero stolen and zero reward, and each slot's mask handler is removed
            // here.
            if (_portraitsInitialised == _players.Count - 1)
            {
                var thiefCount = _thieves.Length;
                for (int i = 0; i < thiefCount; i++)
                {
                    int stolenAmount = 0;
                    int reward = 0;

                    if (_thieves[i].player.endState == GamePlayerEndState.Escaped)
                    {
                        stolenAmount = GetThiefStolenAmount(_thieves[i].index);
                        reward = GetThiefReward(_thieves[i].index);
                    }

                    _thieves[i].Initialise(stolenAmount, reward);

                    var thiefPlayer = _thieves[i].mask;
                    thiefPlayer.OnLoaded -= OnPortraitInitialised;
                    _thieves[i].Show();
                }
            }
        }

        void ShowThiefGachaTokens()
        {
            if (_response.thiefRewards != null)
            {
                // Uses the smaller of slot count and reward count; 4 slots and 3 rewards touches
                // slots 0 to 2.
                var thiefCount = Mathf.Min(_thieves.Length, _response.thiefRewards.Count);
                for (int i = 0; i < thiefCount; i++)
                {
                    _thieves[i].ShowGacha(GetThiefGachaTokens(_thieves[i].index));
                }
            }
        }

        /// <summary>
        /// Read straight from the server response, which must be set before results are presented.
        /// </summary>
        int GetYourShare()
        {
            return _response.personalCash;
        }

        int GetYourRating()
        {
            return _response.personalRating;
        }

        public void StartXPAnimation()
        {
            experienceBubble.ShowXP(_roundData);
        }

        /// <summary>
        /// Sets the loaded and thief Animator flags and updates the nav-bar rank from the round's
        /// initial customers before filling texts.
        /// </summary>
        void PresentResults()
        {
            bool isThiefRound = _you.persona.role == GameRole.Thief;
            _animator.SetBool("loaded", true);
            _animator.SetBool("thief", isThiefRound);

            Core.instance._navBars.UpdateRank(_roundData.initialCustomers);

            ShowThiefGachaTokens();

            // Used to check if we are in tutorial.
            bool inTutorial = Tutorial.TutorialManager.instance != null && Tutorial.TutorialManager.instance.AreAllGatesCleared() == false; 

            // The rating key is built from the number, so rating 3 looks up sniper_rating_3; the
            // result is formatted into the share header for both roles.
            var ratingString = GetText(string.Format("sniper_rating_{0}", GetYourRating()));

            var shareHeader = string.Format(isThiefRound ? GetText("thief_result_your_share") : GetText("sniper_result_rating_bonus"), ratingString);
            yourShareHeader.text = shareHeader;

            YourShareAmount.text = Constants.FormatPrefixCashFigure(GetYourShare());
            if (isThiefRound)
            {
                // THIEF EOR
                adBonusUpsell.text = string.Format(GetText("video_ad_message"), Constants.GameGlobals.eorAdBonusMaxMult);
                adBonusMultiplier.text = string.Format(GetText("video_ad_bonus_multiplier"), _response.adBonusMult);

                earnedGacha = false;

                // Counts start at "0" because only qualities present in the rewards overwrite
                // them, and OnUpdateGachaReward later parses these texts as integers.
                bronzeKeys.text = "0";
                silverKeys.text = "0";
                goldKeys.text = "0";

                var quantities = GetThiefGachaTokens(_youIndex);
                if (quantities != null)
                foreach (var keyValue in quantities)
                {
                    // Only Gacha products count; any such entry sets earnedGacha even when its
                    // quality is none of the three shown.
                    if (keyValue.Key.productType == Constants.ProductType.Gacha)
                    {
                        if (keyValue.Key.quality == Constants.CommodityQuality.Bronze)
                        {
                            bronzeKeys.text = keyValue.Value.ToString();
                        }
                        else if (keyValue.Key.quality == Constants.CommodityQuality.Silver)
                        {
                            silverKeys.text = keyValue.Value.ToString();
                        }
                        else if (keyValue.Key.quality == Constants.CommodityQuality.Gold)
                        {
                            goldKeys.text = keyValue.Value.ToString();
                        }

                        earnedGacha = true;
                    }
                }
                _animator.SetBool("earned gacha", earnedGacha);

                int earned = GetThiefReward(_youIndex);

                // A cash ad is offered only to a thief who earned more than zero outside the
                // tutorial; the sniper branch offers one regardless of earnings.
                if (earned > 0 && !inTutorial)
                {
                    if (adService != null)
                    {
                        adService.TryCreateAd(Ads.AdType.Rewarded, "ad_thief_eor_rewarded", OnResolveAdvertising);
                    }
                }
            }
            else
            {
                // SNIPER EOR
                earnedGacha = false;

                bronzeKeys.text = "0";
                silverKeys.text = "0";
                goldKeys.text = "0";

                // Same key tally as the thief branch, read from the sniper rewards.
                foreach (var keyValue in _response.sniperRewards.gachaRewards)
                {
                    if (keyValue.Key.productType == Constants.ProductType.Gacha)
                    {
                        if (keyValue.Key.quality == Constants.CommodityQuality.Bronze)
                        {
                            bronzeKeys.text = keyValue.Value.ToString();
                        }
                        else if (keyValue.Key.quality == Constants.CommodityQuality.Silver)
                        {
                            silverKeys.text = keyValue.Value.ToString();
                        }
                        else if (keyValue.Key.quality == Constants.CommodityQuality.Gold)
                        {
                            goldKeys.text = keyValue.Value.ToString();
                        }

                        earnedGacha = true;
                    }
                }

                _animator.SetBool("earned gacha", earnedGacha);

                if (!inTutorial)
                {
                    if (adService != null)
                    {
                        adService.TryCreateAd(Ads.AdType.Rewarded, "ad_sniper_eor_rewarded", OnResolveAdvertising);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the ad tag to a rewarded-ad request context; unavailable ads and unknown tags do
        /// nothing.
        /// </summary>
        void OnResolveAdvertising(Ads.AdType type, string tag, bool available)
        {
            if (available)
            {
                switch (tag)
                {
                    case "ad_thief_eor_rewarded":
                        RequestRewardedAd("thiefEOR");
                        break;

                    case "ad_sniper_eor_rewarded":
                        RequestRewardedAd("sniperEOR");
                        break;
                }
            }
        }

        public void ShowCustomers()
        {
            customersAndRank.ShowCustomers(_roundData);
        }

        public void StartStamping()
        {
            customersAndRank.StartStamping();
        }

        void RequestRewardedAd(string context)
        {
            // The profile decides whether the ad may be shown and answers through
            // OnClearedToShowAd.
            PlayerProfile.instance.RequestShowRewardedAd(context, OnClearedToShowAd);
        }

        void OnClearedToShowAd(bool cleared)
        {
            // If the player is allowed to show a rewarded ad flag to bring up the popup. 
            if (cleared)
            {
                // Raises the offer and clears any earlier reward flag so the offer is shown
                // without a reward.
                _animator.SetBool("ad offer", true);
                _animator.SetBool("ad reward", false);
            }
        }

        void OnOfferAdvertising(bool accepted)
        {
            // Records the player's answer with their role, or None when there is no local player.
            MetaAnalytics.OnOfferAdvertising(accepted, _you == null ? GameRole.None : _you.persona.role);
        }

        /// <summary>
        /// Cash-bonus path: marks the offer seen, clears a stale "ad complete" trigger and hides
        /// the offer, then subscribes OnRewardedAdState before showing the ad so its state updates
        /// arrive. The subscription is removed once the bonus is claimed, or the retry is refused
        /// or impossible.
        /// </summary>
        public void OnAcceptAdOffer()
        {
            _animator.SetTrigger("ad offer seen");
            _animator.ResetTrigger("ad complete");

            _animator.SetBool("ad offer", false);

            OnOfferAdvertising(true);

            if (adService != null)
            {
                adService.OnRewardedAdState += OnRewardedAdState;
                adService.ShowRewardedAd("ad_thief_eor_rewarded");
            }
        }

        /// <summary>
        /// If another ad is available, a modal offers to show it again, keeping the subscription,
        /// while refusing unsubscribes and completes the animation; otherwise an OK modal completes
        /// it and the subscription is dropped at once.
        /// </summary>
        void OnResolveRetryThiefAdvertising(Ads.AdType type, string tag, bool available)
        {
            if (available)
            {
                var modalParams = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetText("video_ad_error_title"),
                    Message = GetText("video_ad_error_message_retry"),
                    Features = ModalFeature.Ok | ModalFeature.Refuse,
                    OnPositveAction = () =>
                    {
                        adService.ShowRewardedAd("ad_thief_eor_rewarded");
                    },
                    OnNegativeAction = () =>
                    {
                        adService.OnRewardedAdState -= OnRewardedAdState;
                        _animator.SetTrigger("ad complete");
                    }
                };

                int modal;
                Core.instance.ShowModal(out modal, modalParams);
            }
            else
            {
                var modalParams = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetText("video_ad_error_title"),
                    Message = GetText("video_ad_error_message_no_retry"),
                    Features = ModalFeature.Ok,
                    OnPositveAction = () =>
                    {
                        _animator.SetTrigger("ad complete");
                    }
                };
                int modal;
                Core.instance.ShowModal(out modal, modalParams);

                adService.OnRewardedAdState -= OnRewardedAdState;
            }
        }

        /// <summary>
        /// A video counts as watched only if RewardResultComplete came before Hide or Failed. Then
        /// the flag is cleared, a wait modal and the reward animation start, and ClaimEORBonus
        /// runs; its callback dismisses the modal and, when the round had gacha rewards, requests
        /// another ad under the thief tag. Without a completed reward it retries through
        /// TryCreateAd, or goes straight to the no-retry modal when there is no ad service.
        /// </summary>
        void OnRewardedAdState(Ads.AdState adState, string adTag)
        {
            switch (adState)
            {
                case Ads.AdState.Hide:
                case Ads.AdState.Failed:
                    if (_watchedVideo)
                    {
                        _watchedVideo = false;

                        var modalParams = new ModalParams
                        {
                            Type = ModalType.Error,
                            Features = ModalFeature.TitlePleaseWait,
                            Message = GetGeneralText("COMMUNICATING"),
                        };

                        int modal;
                        Core.instance.ShowModal(out modal, modalParams);

                        _animator.SetBool("ad reward", true);
                        _animator.SetTrigger("ad complete");
                        
                        PlayerProfile.instance.ClaimEORBonus(delegate ()
                        {
                            Core.instance.DismissModal(ref modal);

                            if (earnedGacha && adService != null)
                            {
                                // Try to make a new Gacha video offer
                                adService.TryCreateAd(Ads.AdType.Rewarded, "ad_thief_eor_rewarded", OnResolveAdvertising);
                            }
                        });

                        // Unsubscribes immediately, before the claim callback runs.
                        adService.OnRewardedAdState -= OnRewardedAdState;
                    }
                    else if (adService != null)
                    {
                        // Player view the video incompletely. Retry the video request (if available)
                        adService.TryCreateAd(Ads.AdType.Rewarded, "ad_thief_eor_rewarded", OnResolveRetryThiefAdvertising);
                    }
                    else
                    {
                        OnResolveRetryThiefAdvertising(Ads.AdType.Rewarded, "ad_thief_eor_rewarded", false);
                    }
                    break;

                case Ads.AdState.RewardResultComplete:
                    _watchedVideo = true;
                    break;
            }
        }

        /// <summary>
        /// Adds the ad bonus to the personal cash, so 500 plus a 250 bonus shows the formatted 750,
        /// and copies that text onto the local player's portrait when one exists.
        /// </summary>
        public void OnUpdateReward()
        {
            int you = GetYourShare() + (_response == null ? 0 : _response.adBonusAmt);
            YourShareAmount.text = Constants.FormatPrefixCashFigure(you);
            if (yourEarnedText != null)
            {
                yourEarnedText.text = YourShareAmount.text;
            }
        }

        /// <summary>
        /// Gacha path, the same sequence as OnAcceptAdOffer but with the sniper tag and
        /// OnRewardedGachaAdState.
        /// </summary>
        public void OnAcceptGachaAdOffer()
        {
            _animator.SetTrigger("ad offer seen");
            _animator.ResetTrigger("ad complete");

            _animator.SetBool("ad offer", false);

            OnOfferAdvertising(true);

            if (adService != null)
            {
                adService.OnRewardedAdState += OnRewardedGachaAdState;
                adService.ShowRewardedAd("ad_sniper_eor_rewarded");
            }
        }

        /// <summary>
        /// Same retry choice as OnResolveRetryThiefAdvertising, for the sniper tag and the gacha
        /// state handler.
        /// </summary>
        void OnResolveRetrySniperAdvertising(Ads.AdType type, string tag, bool available)
        {
            if (available)
            {
                var modalParams = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetText("video_ad_error_title"),
                    Message = GetText("video_ad_error_message_retry"),
                    Features = ModalFeature.Ok | ModalFeature.Refuse,
                    OnPositveAction = () =>
                    {
                        adService.ShowRewardedAd("ad_sniper_eor_rewarded");
                    },
                    OnNegativeAction = () =>
                    {
                        adService.OnRewardedAdState -= OnRewardedGachaAdState;
                        _animator.SetTrigger("ad complete");
                    }
                };
                int modal;
                Core.instance.ShowModal(out modal, modalParams);
            }
            else
            {
                var modalParams = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetText("video_ad_error_title"),
                    Message = GetText("video_ad_error_message_no_retry"),
                    Features = ModalFeature.Ok,
                    OnPositveAction = () =>
                    {
                        _animator.SetTrigger("ad complete");
                    }
                };
                int modal;
                Core.instance.ShowModal(out modal, modalParams);

                adService.OnRewardedAdState -= OnRewardedGachaAdState;
            }
        }

        /// <summary>
        /// Follows OnRewardedAdState, but the claim is ClaimEORGachaBonus, which returns a
        /// commodity and quantity. An error or null commodity shows a reward-error modal whose OK
        /// completes the animation; otherwise the animation completes, quantity and quality are
        /// stored for OnUpdateGachaReward, and only the token image of that quality is shown.
        /// </summary>
        void OnRewardedGachaAdState(Ads.AdState adState, string adTag)
        {
            switch (adState)
            {
                case Ads.AdState.Hide:
                case Ads.AdState.Failed:
                    if (_watchedVideo)
                    {
                        _watchedVideo = false;

                        var modalParams = new ModalParams
                        {
                            Type = ModalType.Error,
                            Features = ModalFeature.TitlePleaseWait,
                            Message = GetGeneralText("COMMUNICATING"),
                        };

                        int modal;
                        Core.instance.ShowModal(out modal, modalParams);

                        PlayerProfile.instance.ClaimEORGachaBonus("ad_sniper_eor_rewarded", delegate (string error, Constants.Commodity c, int quantity)
                        {
                            Core.instance.DismissModal(ref modal);

                            if (!string.IsNullOrEmpty(error) || c == null)
                            {
                                var modalErrorParams = new ModalParams
                                {
                                    Type = ModalType.Error,
                                    Title = TextBible.instance.GetText("store_text", "VIDEO_AD_GET_REWARD_ERROR_TITLE"),
                                    Message = TextBible.instance.GetText("store_text", "VIDEO_AD_GET_REWARD_ERROR_MESSAGE"),
                                    Features = ModalFeature.Ok,
                                    OnPositveAction = () =>
                                    {
                                        _animator.SetTrigger("ad complete");
                                    }
                                };
                                // The error modal's id overwrites the captured modal variable.
                                Core.instance.ShowModal(out modal, modalErrorParams);
                            }
                            else
                            {
                                _animator.SetTrigger("ad complete");

                                if (c != null)
                                {
                                    bonusGachaTokens = quantity;
                                    bonusGachaQuality = c.quality;
                                    _animator.SetBool("ad reward", true);
                                    adBonusBronzeToken.SetActive(c.quality == Constants.CommodityQuality.Bronze);
                                    adBonusSilverToken.SetActive(c.quality == Constants.CommodityQuality.Silver);
                                    adBonusGoldToken.SetActive(c.quality == Constants.CommodityQuality.Gold);
                                    adBonusGacha.text = string.Format(GetText("gacha_token_bonus"), quantity);
                                }
                            }
                        });

                        adService.OnRewardedAdState -= OnRewardedGachaAdState;
                    }
                    else if (adService != null)
                    {
                        adService.TryCreateAd(Ads.AdType.Rewarded, "ad_sniper_eor_rewarded", OnResolveRetrySniperAdvertising);
                    }
                    else
                    {
                        OnResolveRetrySniperAdvertising(Ads.AdType.Rewarded, "ad_sniper_eor_rewarded", false);
                    }
                    break;

                case Ads.AdState.RewardResultComplete:
                    _watchedVideo = true;
                    break;
            }
        }

        /// <summary>
        /// Adds the stored bonus to the key count of the stored quality by parsing the displayed
        /// text; a silver count of "2" with 3 bonus tokens becomes "5". Other qualities change
        /// nothing.
        /// </summary>
        public void OnUpdateGachaReward()
        {
            int amount = 0;
            switch (bonusGachaQuality)
            {
                case Constants.CommodityQuality.Bronze:
                    amount = int.Parse(bronzeKeys.text);
                    bronzeKeys.text = (amount + bonusGachaTokens).ToString();
                    break;
                case Constants.CommodityQuality.Silver:
                    amount = int.Parse(silverKeys.text);
                    silverKeys.text = (amount + bonusGachaTokens).ToString();
                    break;
                case Constants.CommodityQuality.Gold:
                    amount = int.Parse(goldKeys.text);
                    goldKeys.text = (amount + bonusGachaTokens).ToString();
                    break;
            }
        }

        /// <summary>
        /// Declining fires both triggers together so the animator leaves the offer without a
        /// reward, then logs the refusal.
        /// </summary>
        public void OnCancelAdOffer()
        {
            _animator.SetTrigger("ad offer seen");
            _animator.SetTrigger("ad complete");

            OnOfferAdvertising(false);
        }

        /// <summary>
        /// Adds the handler to every AnimStateEntry behaviour; each Show needs a matching Hide, or
        /// handlers would be added again and run more than once.
        /// </summary>
        void RegisterAnimationCallbacks()
        {
            foreach (AnimStateEntry stateEntry in _animator.GetBehaviours<AnimStateEntry>())
            {
                stateEntry.OnEntry += OnEnterAnimationState;
            }
        }

        void UnregisterAnimationCallbacks()
        {
            foreach (AnimStateEntry stateEntry in _animator.GetBehaviours<AnimStateEntry>())
            {
                stateEntry.OnEntry -= OnEnterAnimationState;
            }
        }

        void OnEnterAnimationState(AnimatorStateInfo animState)
        {
            // Enables the tap prompt on entering the "experience" state, the path used when Start
            // leaves it off because XP is shown.
            if (animState.IsName("experience"))
            {
                tapAnywhere.SetActive(true);
            }
        }
    }
}
