/*
 * Runs a three-tier gacha screen: the player picks the bronze, silver or gold button, sees that
 * tier's price (or "free" when owned tokens cover it), then plays with tokens or with cash/gold.
 * PlayGacha resets a set of progress flags, sends the server request with GachaComplete as its
 * callback and starts the purchase animation. The server reply and the animator's entry into the
 * purchase state can arrive in either order; each sets its own flag and calls AttemptToOpenCase,
 * which proceeds only once both are set. The results are then shown until the end button starts
 * DoGachaReturnFade. That coroutine restores the navbars, prices and buttons and finally clears
 * _resolvingGacha, which until then blocks new plays and new selections.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace DALBEVEL
{
    /// <summary>
    /// Screen built on StoreScreen; mainAnimator, gachaContainer, screenFader, mrThumb, vaultThief
    /// and the _animIdShow/_animIdPurchase hashes used below come from the base class.
    /// </summary>
    public class GachaStore : StoreScreen
    {
        // --------------------
        // CONSTANTS

        private readonly int _animIdPurchasingState = Animator.StringToHash("show_purchase");
        /// <summary>
        /// The hashes are computed once per instance: the purchasing-state hash is compared with
        /// AnimatorStateInfo.shortNameHash in OnEnterAnimationState, and the exit hash is the
        /// animator bool that EnableEndGachaButton drives.
        /// </summary>
        private readonly int _animIdCanShowExitButton = Animator.StringToHash("canExit");

        // --------------------
        // INSPECTOR SETUP FIELDS

        public GameObject _selectedPriceCash;
        /// <summary>
        /// SelectGacha shows at most one of the cash price, gold price or free objects at a time,
        /// depending on token ownership and the bundle's payment model.
        /// </summary>
        public GameObject _selectedPriceGold;
        public Text selectedCashPrice;
        public Text selectedGoldPrice;
        public GameObject freePrice;

        /// <summary>
        /// Wherever these two follow key ownership they get opposite interactable states;
        /// WaitForGachaResponse and ClearGachaSelection disable both.
        /// </summary>
        public Button purchaseButton;
        public Button openButton;

        public Button doneButton;

        /// <summary>
        /// Each tier button is reconfigured from its sales group on every UpdateContents and
        /// reports clicks back through OnClickGachaButton.
        /// </summary>
        public GachaButton _goldGacha;
        public GachaButton _silverGacha;
        public GachaButton _bronzeGacha;

        public Image _promoCard;

        public GameObject _endGachaRoot;


        // --------------------
        // DATA

        private Button _endGachaButton;
        
        /// <summary>
        /// Kept inactive on invoke, dismiss and failed plays; OnGachaContainerOpened activates it
        /// and fills it from _reportedRewards.
        /// </summary>
        public GachaResults _results;

        // --------------------
        // AWAKE

        protected new void Awake()
        {
            // Runs the base setup first, since this method hides the base Awake rather than
            // overriding it.
            base.Awake();

            // cache the navigation button
            _endGachaButton = _endGachaRoot.GetComponent<Button>();
            // Starts disabled so neither a click nor the back button can end a gacha before
            // results exist; OnGachaContainerOpened enables it through EnableEndGachaButton.
            _endGachaButton.enabled = false;
        }

        // --------------------
        // SCREEN

        private GachaButton _selectedButton;

        /// <summary>
        /// Zero for a token-funded play and tok.tariff for a currency-bought one; the analytics
        /// calls report tok.tariff as tokens spent only when this is zero.
        /// </summary>
        private int _gachaTokensBought = 0;

        // whether or not we've called to resolve a gacha and are waiting
        // for both the transaction and the animation/presentation to finish
        private bool _resolvingGacha = false;

        // true once purchase animation finishes
        private bool _uiClearingForGacha = false;

        // true once we've triggered card shuffle.
        // ie, basically at same time as `_uiClearingForGacha`
        private bool _gachaSequenceBegun = false;

        // true when we've gotten sale response and can show the results,
        // but purchase animation isn't finished so we have to wait
        // to begin the opening case and results sequence
        private bool _gachaResultsAvailable = false;

        // true once the player has pressed the button to go back to the
        // idle scene
        private bool _returnedToIdle = false;

        // these are derived from the rate of gacha you _would_ get, since
        // each gacha advertises at least a consistent rate of items
        private int _cashCostPerSpin;
        /// <summary>
        /// SelectGacha sets at most one of these two nonzero, matching the bundle's payment model,
        /// and sets both to zero when owned tokens cover the tariff.
        /// </summary>
        private int _goldCostPerSpin;
        /// <summary>
        /// Holds the quality of the latest selection; a running ShowLootPromo coroutine compares
        /// its own quality with this and stops once they differ.
        /// </summary>
        private Constants.CommodityQuality _lootPromoQuality;

        // map of things that were given to us
        private Dictionary<Constants.Commodity, int> _reportedRewards = new Dictionary<Constants.Commodity, int>();

        /// <summary>
        /// Hides any earlier results and subscribes to animator state entries before a default tier
        /// is selected, so no purchase can start before the purchasing state can be observed.
        /// </summary>
        protected override void PerformInvoke()
        {
            base.PerformInvoke();

            _results.gameObject.SetActive(false);

            RegisterAnimationCallbacks();

            InitialiseGachaSelection();
            
            if (vaultThief != null)
            {
                vaultThief.BeginGacha();
            }
        }
        /// <summary>
        /// Undoes PerformInvoke. Unsubscribing here keeps the next PerformInvoke from adding a
        /// second OnEnterAnimationState handler to each behaviour.
        /// </summary>
        protected override void PerformDismiss()
        {
            ClearGachaSelection();

            UnregisterAnimationCallbacks();

            base.PerformDismiss();

            _results.gameObject.SetActive(false);

            if (null != gachaContainer)
            {
                gachaContainer.HideApparatus();
            }

            if (vaultThief != null)
            {
                vaultThief.EndGacha();
            }
        }

        /// <summary>
        /// Refreshes the spin state of all three tier buttons once the screen's show animation has
        /// played.
        /// </summary>
        public override void OnAnimationShown()
        {
            base.OnAnimationShown();

            _goldGacha.UpdateSpinState();
            _silverGacha.UpdateSpinState();
            _bronzeGacha.UpdateSpinState();
        }

        //---------------

        protected override void ResetDismissedComponents ()
        {
            // Defers the reset to a coroutine so that OnDismissed runs only after the reset
            // triggers have had time to act.
            StartCoroutine(DoResetDismissedComponents());
        }

        private IEnumerator DoResetDismissedComponents ()
        {
            purchaseButton.gameObject.GetComponent<Animator>().SetTrigger ("Reset");
            openButton.gameObject.GetComponent<Animator>().SetTrigger ("Reset");
            if (doneButton.gameObject.activeInHierarchy)
            {
                doneButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            }
            _goldGacha.Reset ();
            _silverGacha.Reset ();
            _bronzeGacha.Reset ();

            yield return new WaitForSeconds (0.1f); // wait for the animation manager and sub-components to cycle.

            // Reached after the 0.1 second wait, so the triggers and button resets have already
            // been applied.
            OnDismissed ();
        }
        //---------------

        public override bool OnBackButtonPressed ()
        {
            // The back press counts as handled while a gacha resolves, when the base class handles
            // it, or during the gacha tutorial. Because of short-circuiting, the base handler is
            // not called at all while _resolvingGacha is true.
            bool handled = false;
            bool inTutorial = (Tutorial.TutorialManager.instance != null && !Tutorial.TutorialManager.instance.IsGateCleared (Tutorial.TutorialGate.GachaTutorialComplete));
            if (_resolvingGacha || base.OnBackButtonPressed() || inTutorial)
            {
                handled = true;
            }

            // While results are up and the end button is enabled, back acts like pressing that
            // button.
            if(_endGachaRoot.activeInHierarchy && _endGachaButton.enabled)
            {
                OnClickEndGacha ();
                handled = true;
            }

            // During the tutorial, back opens the quit modal, unless it is already showing.
            if (!_showingQuitModal)
            {
                if (inTutorial)
                {
                    ShowQuitModal ();
                }
            }

            return handled;
        }

        public override void OnPlayerProfileUpdated (PlayerProfile pp)
        {
            // Skips the refresh while the screen is inactive; UpdateContents calls this again when
            // contents are rebuilt.
            if (this.gameObject.activeInHierarchy)
            {
                _bronzeGacha.UpdateState ();
                _silverGacha.UpdateState ();
                _goldGacha.UpdateState ();
            }
        }

        /// <summary>
        /// Rebuilds all three buttons from config, refreshes their state from the profile, and
        /// re-runs the selection so prices reflect any currency gained since the last selection.
        /// </summary>
        protected override void UpdateContents()
        {
            ConfigureGachaButton(Constants.GameGlobals.gachaGroupBronze, _bronzeGacha);
            ConfigureGachaButton(Constants.GameGlobals.gachaGroupSilver, _silverGacha);
            ConfigureGachaButton(Constants.GameGlobals.gachaGroupGold,   _goldGacha);

            OnPlayerProfileUpdated(PlayerProfile.instance);

            // SelectGacha returns early while a gacha is resolving, so during DoGachaReturnFade
            // this refresh has no effect and OnReturnFromCutCommon performs the reselection.
            if (null != _selectedButton)
            {   // refresh the selection in case we're back from buying gold
                OnClickGachaButton (_selectedButton);
            }

            // Example: holding a key for the selected quality makes Open interactable and Purchase
            // not; holding none does the reverse. With no selection, Purchase is interactable and
            // Open is not.
            bool interactable = (null != _selectedButton) && Constants.HaveGachaKeyFor((int)_selectedButton.Token.quality);
            purchaseButton.interactable = !interactable;
            openButton.interactable = interactable;
        }

        private void ConfigureGachaButton(string salesGroupId, GachaButton button)
        {
            // get the tokenDef from the configs
            Constants.SalesGroup groupDef = Constants.GachaStore[salesGroupId];
            
            // The button keeps the group definition and calls OnClickGachaButton when clicked.
            button.Configure(groupDef, OnClickGachaButton);
        }

        private void OnClickGachaButton(GachaButton button)
        {
            SelectGacha(button);
        }

        public void OnClickPurchase()
        {
            PlayGacha();
        }

        private void PlayGacha()
        {
            // Re-entrancy guard: a second click while a play is in flight does nothing.
            if (_resolvingGacha)
            {
                return;
            }

            // check we have sufficient currency
            PlayerProfile pp = PlayerProfile.instance;
            Constants.GachaToken tok = _selectedButton.Token;
            int quantity = tok.tariff;
            // Example: tariff 10 and 12 owned tokens takes the free branch; 8 owned tokens falls
            // through to the currency branch.
            int tokens = pp.GetAvailableTokens(tok);

            // Cleared before each attempt so the tally built in GachaComplete holds only this
            // play's rewards.
            _reportedRewards.Clear();

            bool valid = false;

            // based on the tokens available, ensure we are setting up gacha for free or tracking how much to take from player
            if (tokens >= quantity)
            {   // free gacha; tokens are consumed on back end
                _gachaTokensBought = 0;
                // The flags are reset before the request is sent, so a callback arriving at once
                // still finds clean state and its _gachaResultsAvailable is not wiped afterwards.
                WaitForGachaResponse();
                pp.ResolveGacha(tok, 1, GachaComplete);
                valid = true;
            }
            else if (CanAffordPaidGacha())
            {   // buy gacha for currency
                // The currency path records the full tariff as bought and passes the same
                // first-offering bundle that CanAffordPaidGacha priced.
                _gachaTokensBought = tok.tariff;
                WaitForGachaResponse();
                pp.ResolveCurrencyGacha(tok, 1, GetPaidGachaReferenceBundle(), GachaComplete);
                valid = true;
            }
            else
            {   // no tokens, can't buy
                // Neither tokens nor currency suffice: opens the gold store, and OnLeaveGoldStore
                // decides what happens when it closes.
                Core.instance.ShowGoldStore (GetText ("INSUFFICIENT_GOLD_MESSAGE"), OnLeaveGoldStore);
            }

            // play the purchase animation if valid opening
            if (valid)
            {
                // The purchase animation is only requested while the screen's show bool is set;
                // entering its state is what later sets _uiClearingForGacha.
                if (mainAnimator.GetBool(_animIdShow))
                {
                    mainAnimator.SetBool(_animIdPurchase, true);
                    HideConversation();
                }

                // clear away the thumb
                mrThumb.Show(false);

                if (null != gachaContainer)
                {
                    gachaContainer.ShowApparatus();
                    gachaContainer.ResetContainer(false);

                    // Right after WaitForGachaResponse, _uiClearingForGacha is normally still
                    // false, so the sequence usually starts later, from OnEnterAnimationState.
                    AttemptToBeginGachaSequence();
                }
            }
        }

        /// <summary>
        /// Precondition: the selected button's offerings list has at least one entry. Offerings
        /// within a group are treated as equally priced.
        /// </summary>
        private Constants.ProductBundle GetPaidGachaReferenceBundle()
        {
            // since we must select bundle based on tokens and we know we don't
            // have enough, we can just take anything as long as it's a currency vendor
            return _selectedButton.BundleOptions.offerings[0];
        }

        /// <summary>
        /// Cost is baseCost times the number of bundles needed, rounded. Example: baseCost 50,
        /// tariff 10, 5 tokens per bundle gives 2 bundles, so 100. With 3 per bundle, 10/3≈3.33
        /// rounds to 3, so 150. Mathf.RoundToInt sends exact halves to the even integer, so 2.5
        /// becomes 2.
        /// </summary>
        private static int ComputePaidGachaCost(Constants.ProductBundle refBundle, Constants.GachaToken gachaToken)
        {
            int currency = refBundle.baseCost;
            int tokens = gachaToken.tariff;
            return currency * Mathf.RoundToInt((float)tokens/(float)refBundle.GetQuantity(gachaToken));
        }

        private bool CanAffordPaidGacha()
        {
            Constants.ProductBundle refBundle = GetPaidGachaReferenceBundle();
            // The bundle's purchase type decides which balance is checked: cash for cash bundles,
            // gold otherwise.
            bool cash = refBundle.IsCashPurchase();
            PlayerProfile pp = PlayerProfile.instance;
            int currency = cash ? pp.cash : pp.gold;

            // compute the total cost based on quantity purchased and tokens per purchase
            int total = ComputePaidGachaCost(refBundle,_selectedButton.Token);

            // An exact match counts as affordable. Example: a cost of 100 with 100 gold passes.
            return total <= currency;
        }

        private void OnLeaveGoldStore()
        {
            // Retries the play if the gold store visit made it affordable; otherwise the purchase
            // UI is closed through OnPurchaseComplete(false).
            if (CanAffordPaidGacha())
            {
                PlayGacha();
            }
            else
            {   // hide UI
                OnPurchaseComplete(false);
            }
        }

        /// <summary>
        /// Toggles the same five navbar buttons both ways. Re-enabling also shows the bar and
        /// refreshes its currency display, since a paid play may have changed balances.
        /// </summary>
        private void EnableNavbars(bool enable)
        {
            NavBars navBar = Core.instance._navBars;
            navBar.EnableButton(NavBars.ButtonDir.NorthWest, enable);
            navBar.EnableButton(NavBars.ButtonDir.NorthEast, enable);
            navBar.EnableButton(NavBars.ButtonDir.SouthWest, enable);
            navBar.EnableButton(NavBars.ButtonDir.SouthEast, enable);
            navBar.EnableButton(NavBars.ButtonDir.NorthWest2, enable);

            if (enable)
            {
                navBar.Show(null, true);
                navBar.UpdateCurrency(true);
            }
            else
            {
                navBar.Hide(null, false);
            }
        }

        /// <summary>
        /// Puts the screen into the resolving state: navigation and both action buttons are locked,
        /// and the three progress flags are cleared so each play starts the handshake from scratch.
        /// </summary>
        private void WaitForGachaResponse()
        {
            EnableNavbars(false);

            purchaseButton.interactable = false;
            openButton.interactable = false;
            _resolvingGacha = true;
            _uiClearingForGacha = false;
            _gachaSequenceBegun = false;
            _gachaResultsAvailable = false;
        }

        private void RegisterAnimationCallbacks()
        {
            // Every AnimStateEntry behaviour on the main animator reports state entries to
            // OnEnterAnimationState.
            AnimStateEntry[] aset = mainAnimator.GetBehaviours<AnimStateEntry>();

            foreach (AnimStateEntry e in aset)
            {
                e.OnEntry += OnEnterAnimationState;
            }
        }
        private void UnregisterAnimationCallbacks()
        {
            AnimStateEntry[] aset = mainAnimator.GetBehaviours<AnimStateEntry>();

            foreach (AnimStateEntry e in aset)
            {
                e.OnEntry -= OnEnterAnimationState;
            }
        }
        /// <summary>
        /// Fires for every state entry but acts only on the purchasing state during a play. It
        /// begins the sequence before trying to open, so the container is started before it can be
        /// opened.
        /// </summary>
        private void OnEnterAnimationState (AnimatorStateInfo animState)
        {
            // watch for purchase animation we're waiting for
            if (animState.shortNameHash == _animIdPurchasingState && _resolvingGacha)
            {
                _uiClearingForGacha = true;

                AttemptToBeginGachaSequence();
                AttemptToOpenCase ();
            }
        }

        /// <summary>
        /// _gachaSequenceBegun makes BeginContainer and the music fade happen at most once per
        /// play, even though this is called from both PlayGacha and OnEnterAnimationState.
        /// </summary>
        private void AttemptToBeginGachaSequence()
        {
            // if we've waiting for purchase to end and response
            // hasn't yet arrived, we kick off the spin thing & ui appear
            if (_resolvingGacha && _uiClearingForGacha && ! _gachaSequenceBegun)
            {
                _gachaSequenceBegun = true;

                if (null != gachaContainer)
                {
                    // The container is started with the selected token's quality, so its
                    // presentation follows the chosen tier.
                    gachaContainer.BeginContainer (_selectedButton.Token.quality);
                    AudioController.FindOrLoad().SetMusicFade(0.1f, 1);
                }
            }
        }

        /// <summary>
        /// Called from both OnEnterAnimationState and GachaComplete; whichever of the animation and
        /// the server reply arrives second satisfies both flags and opens the case.
        /// </summary>
        private void AttemptToOpenCase()
        {
            // if we're waiting to 'open' the container (which actually just shows
            // the rewards, since we get those back from the server first)
            // and the payload arrived and animation is finished, go ahead
            if (_uiClearingForGacha && _gachaResultsAvailable)
            {
                if (null != gachaContainer)
                {
                    gachaContainer.OpenContainer (OnGachaContainerOpened);
                }
                else
                {
                    // Without a container there is nothing to animate, so the results are shown
                    // directly.
                    OnGachaContainerOpened();
                }
            }
        }

        /// <summary>
        /// Server callback for both play types. A non-empty error leads to analytics and an error
        /// modal. A success response parses "rewards" into _reportedRewards. A malformed response
        /// goes straight to FailedGachaSequence.
        /// </summary>
        private void GachaComplete(string error, Dictionary<string, Brameren.ParseNode> response)
        {
            Constants.GachaToken tok = _selectedButton.Token;

            if(string.IsNullOrEmpty(error))
            {
                Brameren.ParseNode n;
                // If the response has no "rewards" key, the failure path runs.
                if(response.TryGetValue("rewards", out n))
                {
                    List<Brameren.ParseNode> rewards = n.value as List<Brameren.ParseNode>;
                    if(rewards != null)
                    {
                        Dictionary<Constants.Commodity, int> tally = _reportedRewards;
                        HashSet<Constants.Commodity> notifications = new HashSet<Constants.Commodity>();

                        // each award is a compound structure.
                        // parse them back into key/value pairs as before

                        for(int i=0; i<rewards.Count; ++i)
                        {
                            // The rewards list is flat, alternating a bundle id with that bundle's
                            // extra-data list. The trailing ++i together with the loop's ++i steps
                            // over each pair, while a null entry is skipped on its own, shifting
                            // by one.
                            if(rewards[i].value == null)
                            {
                                continue;
                            }
                            string bundleID = rewards[i].value as string;
                            Constants.ProductBundle bundle = Constants.FetchBundle(bundleID);
                            List<Brameren.ParseNode> extraData = rewards[i+1].value as List<Brameren.ParseNode>;

                            // default quantity to use unless overriden below
                            int memos = 0;
                            // whether or not this item should trigger chat notification
                            bool chatNotify = false;

                            if(extraData != null)
                            {
                                for(int j=0; j<extraData.Count; ++j)
                                {
                                    Brameren.ParseNode cmd = extraData[j];
                                    // Extra data is key/value pairs: only Let entries are read as
                                    // keys, and the j++ below then skips the value. Unrecognised
                                    // keys are ignored, but their values are still skipped.
                                    if(cmd.token == Brameren.ParseToken.Let)
                                    {
                                        // we assume a string for now			
                                        // ditto enumeration
                                        var command = cmd.value as string;
                                        if(command != null)
                                        {
                                            switch (command)
                                            {
                                                case "count":
                                                    // The values are read as 64-bit integers and
                                                    // narrowed to int; "count" becomes the multiplier
                                                    // for the bundle's contents.
                                                    memos = (int)(System.Int64)extraData[j + 1].value;
                                                    break;
                                                case "chatNotify":
                                                    // 1 if yes
                                                    chatNotify = ((System.Int64)extraData[j + 1].value) == 0L ? false : true;
                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        // commands are key value pairs so skip
                                        j++;
                                    }
                                }
                            }

                            // apply the values to the tally
                            foreach(KeyValuePair<Constants.Commodity, Constants.BundleContents> kv in bundle.contents)
                            {
                                Constants.Commodity c = kv.Key;
                                // Tally adds contents quantity times count. Example: a bundle with
                                // 2 of a commodity and count 3 adds 6. Without a count entry,
                                // memos stays 0, so the commodity is entered with 0.
                                int num = kv.Value.quantity*memos;

                                int current;
                                if(tally.TryGetValue(c, out current))
                                {
                                    tally[c] = current + num;
                                }
                                else
                                {
                                    tally.Add(c, num);
                                }

                                // mark for later
                                if(chatNotify)
                                {
                                    // The HashSet lets a commodity flagged by several rewards
                                    // queue at most one notification roll.
                                    notifications.Add(c);
                                }
                            }

                            ++i; // skip the payload as we just consumed it
                        }

                        // Set only after the whole list has been tallied, so the results never
                        // show a partial tally.
                        _gachaResultsAvailable = true;
                        AttemptToOpenCase();

                        // inform the analytics system
                        MetaAnalytics.OnGachaDone(tok, _gachaTokensBought == 0 ? tok.tariff : 0, _goldCostPerSpin, _cashCostPerSpin, error, _reportedRewards);

                        // see whether we've got any win notifications to stack up
                        Core core = Core.instance;
                        // Each flagged commodity gets an independent roll. Example: with
                        // probabilityGachaChat 0.25, each has roughly a one-in-four chance of
                        // queuing a 3-second win notification.
                        foreach(Constants.Commodity com in notifications)
                        {
                            if(Random.value < Constants.GameGlobals.probabilityGachaChat)
                            {
                                NotificationData nd = new NotificationData
                                {
                                    Icon = null,
                                    ID = com.productID,
                                    Message = null,
                                    Title = "Gacha Win",
                                    Type = NotificationTypes.GachaWin,
                                    TimeToShowSeconds = 3.0f
                                };
                                core._notifications.AddNotificationToQueue(nd);
                            }
                        }
                    }
                    else
                    {
                        Brameren.Debug.LogErrorf("rewards in unexpected format {0} (expected list)", n.value.GetType());
                        // Both malformed-response cases unwind without results;
                        // DoGachaReturnFade(false) then deactivates the results object.
                        FailedGachaSequence();
                    }
                }
                else
                {
                    Brameren.Debug.LogError("GachaComplete: response has no rewards");
                    FailedGachaSequence();
                }
            }
            else
            {
                // The error path reports the error with no rewards. The failure sequence runs only
                // when the player confirms the modal, so the screen stays locked in the resolving
                // state until then.
                MetaAnalytics.OnGachaDone(tok, _gachaTokensBought == 0 ? tok.tariff : 0, _goldCostPerSpin, _cashCostPerSpin, error, null);

                // this is basically a 'shouldn't happen' error
                ModalParams mp = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetGeneralText("ERROR_TITLE"),
                    Message = error,
                    Features = ModalFeature.Ok,
                    OnPositveAction = FailedGachaSequence
                };

                // The out value from ShowModal is not used.
                int dud;
                Core.instance.ShowModal(out dud, mp);
            }
        }

        /// <summary>
        /// Clears the idle flag before starting the fade, so the coroutine waits for a fresh
        /// OnReturnToIdle. Disabling the end button stops repeat clicks and back presses from
        /// starting a second fade.
        /// </summary>
        public void OnClickEndGacha()
        {
            // just hide it now, we will re-show once children are done.
            _returnedToIdle = false;
            if (null != gachaContainer)
            {
                gachaContainer.HideApparatus();
                gachaContainer.ResetContainer(false);
            }
            EnableEndGachaButton(false);
            StartCoroutine(DoGachaReturnFade(true));
        }

        public void OnReturnToIdle()
        {
            // DoGachaReturnFade polls this flag each frame before it holds the fade and fades back
            // in.
            _returnedToIdle = true;
        }

        private void EnableEndGachaButton(bool enable)
        {
            if(null != _endGachaButton)
            {
                _endGachaButton.enabled = enable;
            }
            // The animator's exit bool follows the button's enabled state in both directions.
            mainAnimator.SetBool(_animIdCanShowExitButton, enable);
        }

        /// <summary>
        /// Final step of every return path. _resolvingGacha is cleared before SelectGacha so the
        /// reselection is not rejected by its guard; the music fade reverses the one made when the
        /// sequence began.
        /// </summary>
        private void OnReturnFromCutCommon()
        {
            bool interactable = (null != _selectedButton) && Constants.HaveGachaKeyFor((int)_selectedButton.Token.quality);
            purchaseButton.interactable = !interactable;
            openButton.interactable = interactable;

            mrThumb.Reset();
            mrThumb.Show(true);

            _resolvingGacha = false;
            AudioController.FindOrLoad().SetMusicFade(1, 3);

            _goldGacha.UpdateSpinState();
            _silverGacha.UpdateSpinState();
            _bronzeGacha.UpdateSpinState();

            if (_selectedButton != null)
            {
                SelectGacha(_selectedButton);
            }
        }

        /// <summary>
        /// Reached once both the server results and the purchase animation are in; shows the tally
        /// and only now lets the player leave.
        /// </summary>
        private void OnGachaContainerOpened()
        {
            _results.gameObject.SetActive(true);

            _results.Configure(_reportedRewards);
            _results.BeginPresentation();

            EnableEndGachaButton(true);
        }

        /// <summary>
        /// Same container teardown as a normal end, but the fade runs with success false, so the
        /// results object is deactivated rather than its presentation hidden.
        /// </summary>
        private void FailedGachaSequence()
        {
            if (gachaContainer != null)
            {
                gachaContainer.HideApparatus();
                gachaContainer.ResetContainer(false);
            }


            StartCoroutine(DoGachaReturnFade(false));
        }

        /// <summary>
        /// With a fader: fade out over 1s, return from the cut, restore the UI while the screen is
        /// dark, wait for OnReturnToIdle, hold, then fade in. Without one, the UI is restored
        /// immediately and the idle wait is skipped. Both paths end in OnReturnFromCutCommon.
        /// </summary>
        private IEnumerator DoGachaReturnFade (bool success)
        {
            if (screenFader != null)
            {
                screenFader.FadeOut(1.0f);
                while (screenFader.IsFading)
                {
                    yield return null;
                }
                Director.instance.ReturnFromCut(true, null, null);

                mainAnimator.SetBool(_animIdPurchase, false);
                if (success)
                {
                    _results.HidePresentation();
                }
                else
                {
                    _results.gameObject.SetActive(false);
                }

                EnableNavbars(true);

                // Runs while _resolvingGacha is still true, so its reselection is skipped until
                // OnReturnFromCutCommon.
                UpdateContents();

                /// a slightly weird arrangement, for now we wait on returnToIdle
                /// AND for at least a couple of seconds
                /// if we're faster than potion time we should just keep this screen up 
                /// until that time is up
                float waitTime = 0f;
                while (!_returnedToIdle)
                {
                    // waitTime counts only frames spent waiting for the idle flag, not the
                    // fade-out before it.
                    waitTime += Time.deltaTime;
                    yield return null;
                }
                // Example: with _fadeHold 2 and 0.5s spent waiting, the hold adds 1.5s; after 3s
                // of waiting, nothing is added.
                float additionalWait = definitions._fadeHold - waitTime;
                if (0f < additionalWait)
                {
                    yield return new WaitForSeconds(additionalWait);
                }

                // and we can fade back in
                screenFader.FadeIn(1.0f);
                while (screenFader.IsFading)
                {
                    yield return null;
                }
            }
            else
            {
                mainAnimator.SetBool(_animIdPurchase, false);
                if (success)
                {
                    _results.HidePresentation();
                }
                else
                {
                    _results.gameObject.SetActive(false);
                }

                EnableNavbars(true);

                UpdateContents();
            }

            // Only a play that reached the results raises the tutorial's enter-screen event;
            // failed plays do not.
            if (success)
            {
                Tutorial.TutorialManager tutorial = Tutorial.TutorialManager.instance;
                if (null != tutorial)
                {
                    tutorial.OnTutorialEvent(Tutorial.TutorialEvent.ENTER_SCREEN);
                }
            }

            OnReturnFromCutCommon();
            yield break;
        }

        // --------------------
        // SELECTION

        static private bool HasSufficientTokens(Constants.GachaToken token)
        {
            // Owning exactly the tariff counts as sufficient, for example 10 tokens for a tariff
            // of 10.
            return token.tariff <= PlayerProfile.instance.GetAvailableTokens(token);
        }

        private void InitialiseGachaSelection()
        {
            // Runs only with no current selection, which ClearGachaSelection ensures on every
            // dismiss. It prefers the best tier the player's tokens cover, in the order gold,
            // silver, bronze, and defaults to gold when none is covered.
            if (null == _selectedButton)
            {
                GachaButton pick = _goldGacha;
                if (!HasSufficientTokens(_goldGacha.Token))
                {
                    if (HasSufficientTokens(_silverGacha.Token))
                    {
                        pick = _silverGacha;
                    }
                    else if (HasSufficientTokens(_bronzeGacha.Token))
                    {
                        pick = _bronzeGacha;
                    }
                }
                // else all unavailable; keep the gold one

                SelectGacha(pick);
            }
        }

        /// <summary>
        /// Locked while a gacha resolves. It swaps the highlighted button, recomputes the price
        /// display and per-spin costs, updates both action buttons and starts loading the tier's
        /// promo card.
        /// </summary>
        public void SelectGacha(GachaButton button)
        {
            // not whilst we're still resolving a gacha anyway
            if (_resolvingGacha)
            {
                return;
            }

            // Deselects the previous button only when it differs, so reselecting the same tier
            // leaves its highlight on.
            if ((null != _selectedButton) && (button != _selectedButton))
            {
                _selectedButton.Selected(false);
            }

            _selectedButton = button;

            button.Selected(true);

            // reset costs so they do not persist and look like the basis of a later gacha
            // but not over time, reset on selection and we'll get a cost when appropriate
            _selectedPriceCash.SetActive(false);
            _selectedPriceGold.SetActive(false);

            // Covered by tokens: the price shows as free, and both per-spin costs are zeroed so
            // analytics does not report a stale price.
            if (HasSufficientTokens(button.Token))
            {
                _cashCostPerSpin = 0;
                _goldCostPerSpin = 0;
                freePrice.SetActive(true);
                selectedCashPrice.gameObject.SetActive(false);
                selectedGoldPrice.gameObject.SetActive(false);
                _selectedPriceCash.SetActive(false);
                _selectedPriceGold.SetActive(false);
            }
            else
            {
                // since all SKUs in this group should have the same cost,
                //  and cyber are more likely to want to see real cost than
                // how much their free lunch saves them, just get first.
                Constants.ProductBundle bundle = button.BundleOptions.offerings[0];

                // yup, even though the sales group uses tokens, for now the 'fallback'
                // price representation should be in currency for info purposes
                selectedCashPrice.text = bundle.CreatePricingString(false, button.Token.tariff, 0f);
                // Both texts receive the same pricing string; only the container for the bundle's
                // payment model is shown, and any model other than Cash uses the gold one.
                selectedGoldPrice.text = bundle.CreatePricingString(false, button.Token.tariff, 0f);
                GameObject go = bundle.paymentModel != Constants.PaymentModel.Cash ? _selectedPriceGold : _selectedPriceCash;
                go.SetActive(true);
                freePrice.SetActive(false);

                // The same cost formula as CanAffordPaidGacha, stored under the field matching the
                // payment model.
                int total = ComputePaidGachaCost(bundle, button.Token);

                if (bundle.paymentModel == Constants.PaymentModel.Cash)
                {
                    _cashCostPerSpin = total;
                    _goldCostPerSpin = 0;
                }
                else
                {
                    _cashCostPerSpin = 0;
                    _goldCostPerSpin = total;
                }
            }

            bool interactable = (null != _selectedButton) && Constants.HaveGachaKeyFor((int)_selectedButton.Token.quality);
            purchaseButton.interactable = !interactable;
            openButton.interactable = interactable;

            // Assigning _lootPromoQuality before the coroutine starts lets any promo coroutine
            // still loading for an earlier selection notice the change and stop.
            StartCoroutine(ShowLootPromo(_lootPromoQuality = _selectedButton.Token.quality));
        }

        private IEnumerator ShowLootPromo (Constants.CommodityQuality q)
        {
            PromoBannerData lbd = Core.instance.lootBannerData;
            // The scan keeps counting every ad, and a later match for the same tier overwrites an
            // earlier one, so the last matching ad wins.
            int ourIndex = 0;
            int idx = -1;
            // assumes one advert per tier at most
            foreach(HouseAdDefinition x in lbd.ads)
            {
                string tier = x.actions["gacha"];
                if(null != tier)
                {
                    // Tier names map to qualities: "common" to Bronze, "deluxe" to Silver,
                    // "premium" to Gold; other values are ignored.
                    switch (tier)
                    {
                        case "common":
                            if (Constants.CommodityQuality.Bronze == q) { idx = ourIndex; }
                            break;
                        case "deluxe":
                            if (Constants.CommodityQuality.Silver == q) { idx = ourIndex; }
                            break;
                        case "premium":
                            if (Constants.CommodityQuality.Gold == q) { idx = ourIndex; }
                            break;
                        default:
                            break;
                    };
                }
                ourIndex++;
            }

            // No matching ad: logs and leaves the promo card exactly as the previous selection
            // left it.
            if (0 > idx)
            {
                Brameren.Debug.LogError("ShowLootPromo: no gacha promo for " + q);
                yield break;
            }

            if (idx < lbd.ads.Count)
            {
                // Polls Preload once per frame until it reports ready, giving up if the selection
                // changed in the meantime; the sprite is then read from the banner data.
                while (false == lbd.Preload(idx, true))
                {
                    yield return null;
                    if (_lootPromoQuality != q)
                    {
                        yield break;
                    }
                }
                _promoCard.sprite = lbd.adSprite;

                _promoCard.enabled = true;
            }
            else
            {
                Brameren.Debug.LogErrorf("Illegal ad index {0} (max = {1})", idx, lbd.ads.Count);
                _promoCard.enabled = false;
            }
        }

        /// <summary>
        /// Leaves nothing selected and both actions disabled, so the next PerformInvoke picks a
        /// default tier again.
        /// </summary>
        private void ClearGachaSelection()
        {
            if (_selectedButton != null)
            {
                _selectedButton.Selected(false);
            }
            _selectedButton = null;
            purchaseButton.interactable = false;
            openButton.interactable = false;
        }
    }
}
