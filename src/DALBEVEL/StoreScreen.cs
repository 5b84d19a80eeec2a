/*
 * Runs a store screen inside a UiScreen: the main animator's show and purchase booleans open and
 * close the store, a mascot moves through entry, speech and happiness states, and sales, overlay
 * purchases and direct purchases go through modals and PlayerProfile calls. Purchase results reach
 * callers through one stored completion callback, which is invoked once and then cleared. While
 * the screen is invoked it listens for a party start signal. While the player is in a party it
 * refreshes party activity every four minutes and may leave the party when the party no longer
 * checks out.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DALBEVEL {
	/// <summary>
	/// Subclasses must supply UpdateContents and may override the conversation hooks, speech bubble
	/// registration, PerformDirectPurchase and OnPurchaseHidden.
	/// </summary>
	public abstract class StoreScreen : UiScreen {

		#region //-- Public (static) Fields
		
		// Constants
		private const float REFRESH_TIMEOUT = 4f * 60f;

		
		// Interface Wire-ups
		public Purchase purchaseOverlay;
		/// <summary>
		/// Its show and purchase booleans decide whether a purchase overlay may open; CloseStore
		/// resets both together.
		/// </summary>
		public Animator mainAnimator;

		/// <summary>
		/// Every mascot step checks this for null and for being active in the hierarchy, so a store
		/// without an active mascot skips all mascot behaviour.
		/// </summary>
		public MrThumb mrThumb;
		
		#endregion
		
		#region //-- Protected (static) Fields
		
		// Animation
		protected int thumbState;
		/// <summary>
		/// Mascot state machine: 0 means just invoked, 1 means waiting to start the conversation,
		/// and any other value means the conversation is up and only the emote timer runs.
		/// </summary>
		protected float thumbEntryTimer;
		/// <summary>
		/// Set by OnSpeechHappy; when Update counts it down to zero, the mascot returns to idle.
		/// </summary>
		protected float thumbEmoteTimer;
		/// <summary>
		/// Guards PerformInvoke against repeat calls; it is cleared in Awake and by PerformDismiss.
		/// </summary>
		protected bool _invoked;
		
		#endregion
		
		#region //-- Private (static) Fields
		
		// Selling
		private bool _attemptingSale;
		/// <summary>
		/// Holds the pending sale between the confirm modal and the player's answer; both answer
		/// handlers reset it to null and zero.
		/// </summary>
		private Constants.Commodity _sellingCommodity;
		private int _sellingQuantity;
		
		/// <summary>
		/// Handed to HasSufficientFundsFor on each funds check.
		/// </summary>
		protected PlayerProfile.SalesInfo currentSale;
		
		#endregion
		
		//-- Authoring Fields
		public float thumbBeginSpeakingTime = .6f;
		public float happinessEmoteTime = 1f;

		//-- Private Fields
		private float accRefreshActivity = REFRESH_TIMEOUT;
		
		// Direct Purchases
		protected bool _attemptingDirectPurchase;
		/// <summary>
		/// When a subclass sets this, PerformDismiss keeps the player in the party.
		/// </summary>
		protected bool stayInPartyOnTransition;
		/// <summary>
		/// Only one callback is held at a time: each new purchase attempt replaces it,
		/// SelectPurchase clears it, and it is cleared after being invoked.
		/// </summary>
		private OnPurchaseCompleted _onPurchaseCompleted;
		
		// Modals
		protected int _purchaseModal = 0;
		/// <summary>
		/// Modal handles filled through Core's out parameters; DirectPurchaseCompleted treats zero
		/// as no purchasing modal open.
		/// </summary>
		protected int _confirmModal = 0;
		protected int _communicatingModal = 0;
		protected int _leftPartyModal = 0;
		protected int _abandonPartyModal = 0;
	
		// "insufficient funds" handlers
		Constants.SalesGroup _expensiveSalesGroup;
		/// <summary>
		/// Remembered when funds fall short, so OnLeaveCurrencyStore can retry the same purchase
		/// after the currency store closes.
		/// </summary>
		Constants.ProductBundle _expensiveBundle;
		Constants.PurchaseType _expensiveType;
		
		#region //-- Protected Abstracts
		/// <summary>
		/// Called on invoke, after a sale result arrives and after an overlay purchase completes,
		/// to refresh what the store lists.
		/// </summary>
		protected abstract void UpdateContents();

		#endregion

		#region //-- Protected Methods
		protected virtual void ShowConversation() { }
		protected virtual void HideConversation() { }
		
		public delegate void OnPurchaseCompleted(bool success);
		#endregion	
		
		#region //-- Unity Callbacks
		protected override void Awake() {
			base.Awake();

			_invoked = false;
			if (purchaseOverlay != null) {
				purchaseOverlay.gameObject.SetActive(false);
			}
		}
		#endregion
		
		#region //-- MMIScreen Overrides
		protected override void PerformInvoke() {
			// Invoke only once.
			if (_invoked) {
				return;
			}
			
			if (state != null) {
				mainAnimator.speed = state._mecanimSpeed;
			}
			// Opening sets show and clears purchase, so a purchase flag left over from an earlier
			// visit does not reopen the overlay.
			mainAnimator.SetBool(_animIdShow, true);
			mainAnimator.SetBool(_animIdPurchase, false);

			InvokeMrThumb();
			UpdateContents();
			ShowConversation();
			
			// Cleared so that a later dismiss leaves the party, unless the start signal arrives
			// while this screen is up or a subclass sets stayInPartyOnTransition.
			MMVan.wasPartyStartedInEquip = false;
			// Restarting at zero delays the first activity refresh by a full four minutes after
			// the store opens.
			accRefreshActivity = 0;

			PlayerProfile profile = PlayerProfile.instance;
			// Paired with the unsubscribes in PerformDismiss and OnStartedReceivedFromParty; the
			// _invoked guard keeps this from being added twice in one visit.
			profile.Party.OnStartReceived += OnStartedReceivedFromParty;
			stayInPartyOnTransition = false;

			_invoked = true;
		}

		/// <summary>
		/// If the purchase overlay is still up, hiding it is enough here, because OnPurchaseHidden
		/// sees isDismissing and calls CloseStore itself.
		/// </summary>
		protected override void PerformDismiss() {
			if (purchaseOverlay != null && purchaseOverlay.isShown) {
				purchaseOverlay.HidePurchase();
			} else {
				CloseStore();
			}
			
			PlayerProfile playerProfile = PlayerProfile.instance;
			playerProfile.Party.OnStartReceived -= OnStartedReceivedFromParty;

			// Check if no equip point, no party-in-progress, and status is Open
			if (playerProfile.Party.inParty &&
					!MMVan.wasPartyStartedInEquip && 
					!stayInPartyOnTransition) {
				
				// The local handle is captured by the LeaveParty callback, so the waiting modal is
				// dismissed when the reply arrives, whether or not leaving succeeded.
				int modal;
				ModalParams modalParams = new ModalParams();
				modalParams.Type = ModalType.Error;
				modalParams.Features = ModalFeature.TitlePleaseWait;
				modalParams.Message = GetGeneralText("COMMUNICATING");
				Core.instance.ShowModal(out modal, modalParams);
				
				playerProfile.Party.LeaveParty(delegate(bool success) {
					Core.instance.DismissModal(ref modal);

					ModalParams leftPartyModal = new ModalParams();
					leftPartyModal.Type = ModalType.Message;
					leftPartyModal.Title = GetGeneralText("PARTY_YOU_LEFT_TITLE");
					leftPartyModal.Message = GetGeneralText("PARTY_YOU_LEFT_MESSAGE");
					leftPartyModal.Features = ModalFeature.Ok;
					Core.instance.ShowSmallModal(out _leftPartyModal, leftPartyModal);
				});
			}
			
			_invoked = false;
		}

		
		#endregion
		
		#region //-- Protected Mr. Thumb Methods
		
		/// <summary>
		/// Resets the state and entry timer so Update restarts the entry sequence; speech bubbles
		/// are registered even when there is no mascot.
		/// </summary>
		protected void InvokeMrThumb() {
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Reset();
				mrThumb.Show(true);
				thumbState = 0;
				thumbEntryTimer = 0;
			}
			RegisterSpeechBubbles();
		}
		
		/// <summary>
		/// Deregistration runs first, and in the base class it idles the mascot before the mascot
		/// is hidden.
		/// </summary>
		protected void DismissMrThumb() {
			DeregisterSpeechBubbles();
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Show(false);
			}
		}
		
		protected virtual void RegisterSpeechBubbles() { }
		protected virtual void DeregisterSpeechBubbles() { 
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Idle();
			}
		}
	
		protected void OnSpeechBegin() {
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Speak();
			}
		}
		
		protected void OnSpeechEnd() {
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Idle();
			}
		}
		
		protected void OnSpeechHappy() {
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.BeHappy();
				// Starts the emote countdown that Update uses to return the mascot to idle.
				thumbEmoteTimer = happinessEmoteTime;
			}
		}
		#endregion
		
		#region //-- Protected Properties
		protected static string GetText(string key) {
			return TextBible.instance.GetText("store_text", key);
		}
		
		#endregion

		#region //-- MMIScreen Callbacks	

		/// <summary>
		/// Returns true when the press was consumed. An open overlay is closed as a back press; if
		/// it is already hiding, the press is still swallowed. Otherwise a pending sale is refused.
		/// </summary>
		public override bool OnBackButtonPressed() {
			bool fullyHandled = false;
			if (purchaseOverlay != null && purchaseOverlay.isShown) {
				if (!purchaseOverlay.isHiding) {
					// Passing true marks this as a back press, so the completion callback gets
					// false and no happiness emote plays.
					OnPurchaseComplete(true);
				}
				fullyHandled = true;
			} else if (_attemptingSale) {
				OnRefuseSale();
				fullyHandled = true;
			}
			
			return fullyHandled;
		}
		
		public virtual void OnAnimationShown() {
			OnInvoked();
		}
		
		public void OnAnimationHidden() {
			ResetDismissedComponents();
		}
		
		#endregion
		
		#region //-- Item Ownership
		/// <summary>
		/// A null commodity does nothing. Otherwise it prices the sale from the product bundles and
		/// asks the player to confirm it.
		/// </summary>
		public void AttemptSellSelected(Constants.Commodity commodity, int quantity) {
			if (commodity != null) {
				_attemptingSale = true;

				int calculatedResaleValue = 0;
				// Skips combo packs and bag or rifle upgrades and looks for bundles holding
				// exactly one of the commodity. Each match overwrites the price; a cash bundle
				// keeps the search going, while any other payment model ends it. For example,
				// baseCost 200, resale factor 0.5 and quantity 3 give RoundToInt(300) = 300. If
				// nothing matches, the modal shows 0.
				foreach (var kvp in Constants.ProductBundles) {
					var bundle = kvp.Value;
					if (bundle.category == Constants.BundleType.ComboPack || 
						bundle.category == Constants.BundleType.BagUpgrade ||
						bundle.category == Constants.BundleType.RifleUpgrade)
						continue;
					if (bundle.GetQuantity(commodity) == 1) {
						calculatedResaleValue = Mathf.RoundToInt(bundle.baseCost * Constants.GameGlobals.resaleValue * quantity);
						if (bundle.paymentModel == Constants.PaymentModel.Cash)
							continue;
						else
							break;
					}
				}

				ModalParams modalParams = new ModalParams();
				modalParams.Type = ModalType.Message;
				modalParams.Title = GetText("CONFIRM_SALE_TITLE");
				modalParams.Value = calculatedResaleValue;
				modalParams.Message = string.Format(GetText("CONFIRM_SALE_MESSAGE"), commodity.humanReadableID);
				modalParams.Features = ModalFeature.Yes | ModalFeature.No | ModalFeature.CashValue;
				modalParams.OnPositveAction = OnConfirmSale;
				modalParams.OnNegativeAction = OnRefuseSale;
				
				_sellingCommodity = commodity;
				_sellingQuantity = quantity;
				
				Core.instance.ShowSmallModal(out _confirmModal, modalParams);
			}
		}
		
		private void OnConfirmSale() {
			Core.instance.DismissSmallModal(ref _confirmModal);
			
			ModalParams modalParams = new ModalParams();
			modalParams.Type = ModalType.Status;
			modalParams.Features = ModalFeature.TitlePleaseWait;
			modalParams.Message = GetGeneralText("COMMUNICATING");
			Core.instance.ShowSmallModal(out _communicatingModal, modalParams);
			// Cleared before the request, so a back press during communication no longer refuses
			// the sale.
			_attemptingSale = false;
			// The callback ignores the error string: whatever the outcome, it closes the waiting
			// modal, refreshes the listing and forces a currency refresh.
			PlayerProfile.instance.SellItem(_sellingCommodity.productID, _sellingQuantity, delegate (string error) {
				Core.instance.DismissSmallModal(ref _communicatingModal);
				UpdateContents();
				Core.instance._navBars.UpdateCurrency(true);
			});
			
			// Clearing right away does not affect the request, because the product ID and quantity
			// were already handed to SellItem.
			_sellingCommodity = null;
			_sellingQuantity = 0;
		}
		
		private void OnRefuseSale() {
			_attemptingSale = false;
			_sellingCommodity = null;
			_sellingQuantity = 0;
			Core.instance.DismissSmallModal(ref _communicatingModal);
		}
		#endregion
		
		#region //-- Purchase Methods
		/// <summary>
		/// Opens the overlay in selection mode and drops any earlier completion callback; nothing
		/// happens while the show flag is off.
		/// </summary>
		public virtual void SelectPurchase(Purchase.OnPurchaseSelected onPurchaseSelected) {
			_onPurchaseCompleted = null;

			// Default purchase specialization
			if (mainAnimator.GetBool(_animIdShow)) {
				purchaseOverlay.gameObject.SetActive(true);
				purchaseOverlay.Configure(OnPurchaseComplete, OnPurchaseShown, OnPurchaseHidden, onPurchaseSelected);
				mainAnimator.SetBool(_animIdPurchase, true);
				HideConversation();
			}
		}
		
		public virtual void AttemptPurchase() {
			AttemptPurchase(null);
		}

		/// <summary>
		/// Works like SelectPurchase, but stores a completion callback and passes no selection
		/// handler.
		/// </summary>
		public virtual void AttemptPurchase(OnPurchaseCompleted onPurchaseCompleted) {
			_onPurchaseCompleted = onPurchaseCompleted;

			// Default purchase specialization
			if (mainAnimator.GetBool(_animIdShow)) {
				purchaseOverlay.gameObject.SetActive(true);
				purchaseOverlay.Configure(OnPurchaseComplete, OnPurchaseShown, OnPurchaseHidden, null);
				mainAnimator.SetBool(_animIdPurchase, true);
				HideConversation();
			}
		}
		
		//*******************************************************
		// Direct purchases: go straight to store and purchase
		//*******************************************************
		public virtual void AttemptDirectPurchase(Constants.SalesGroup salesGroup, Constants.ProductBundle bundle, Constants.PurchaseType type, OnPurchaseCompleted onPurchaseCompleted = null) {
			// Cleared first, so a shortfall from an earlier attempt is never retried.
			_expensiveSalesGroup = null;
			_expensiveBundle = null;
			
			// Set delegate
			_attemptingDirectPurchase = true;
			_onPurchaseCompleted = onPurchaseCompleted;
			
			// Check if we have enough currency
			var fundsSufficient = Constants.HasSufficientFundsFor(bundle, type, currentSale); 
			
			// On a shortfall, non-black-market cash bundles open the cash store and everything
			// else opens the gold store; either way, OnLeaveCurrencyStore decides what happens
			// next.
			if (!fundsSufficient) {
				_expensiveSalesGroup = salesGroup;
				_expensiveBundle = bundle;
				_expensiveType = type;
				ModalParams modalParams = new ModalParams();
				modalParams.Type = ModalType.Error;
				modalParams.Features = ModalFeature.Ok | ModalFeature.Refuse;

				if (type != Constants.PurchaseType.BlackMarket && bundle.paymentModel == Constants.PaymentModel.Cash) {
					Core.instance.ShowCashStore(GetText("INSUFFICIENT_CASH_MESSAGE"), OnLeaveCurrencyStore);
				}
				else {
					Core.instance.ShowGoldStore(GetText("INSUFFICIENT_GOLD_MESSAGE"), OnLeaveCurrencyStore);
				}
			} 
			else if (type == Constants.PurchaseType.BookieEscrow) {
				// Will not send anything directly to webservice, so proceed as if purchase completed successfully.
				DirectPurchaseCompleted(null, bundle, false);
			}
			else {
				PerformDirectPurchase(salesGroup, bundle, type);
			}
		}
		
		/// <summary>
		/// If funds now suffice, retries with the remembered purchase and callback; otherwise ends
		/// the attempt with the "cancelled" error, so the callback gets false.
		/// </summary>
		private void OnLeaveCurrencyStore() {
			if (Constants.HasSufficientFundsFor(_expensiveBundle, _expensiveType, currentSale)) {
				AttemptDirectPurchase(_expensiveSalesGroup, _expensiveBundle, _expensiveType, _onPurchaseCompleted);
			}
			else {
				DirectPurchaseCompleted("cancelled", null, false);
			}
		}
		
		/// <summary>
		/// Shows a blocking status modal. Black market bundles are bought through their sales group
		/// and all other types buy the bundle directly; both report to DirectPurchaseCompleted.
		/// </summary>
		protected virtual void PerformDirectPurchase(Constants.SalesGroup salesGroup, Constants.ProductBundle bundle, Constants.PurchaseType type) {
			ModalParams modalParams = new ModalParams();
			modalParams.Type = ModalType.Status;
			modalParams.Title = GetText("PURCHASING");
			modalParams.Message = GetText("PLEASE_WAIT");
			
			var profile = PlayerProfile.instance;
			Core.instance.ShowModal(out _purchaseModal, modalParams);
			
			if (type == Constants.PurchaseType.BlackMarket)
				profile.BuyBlackMarketBundle(salesGroup, bundle, DirectPurchaseCompleted);
			else
				profile.BuyBundle(bundle, DirectPurchaseCompleted);
		}
		
		/// <summary>
		/// Any non-empty error counts as failure. A chat notification for the bundle's first
		/// commodity is queued only on success with chatNotify set, so the escrow and cancel paths,
		/// which pass false, never read the bundle.
		/// </summary>
		public virtual void DirectPurchaseCompleted(string error, Constants.ProductBundle bundle, bool chatNotify) {
			_attemptingDirectPurchase = false;
			
			if (string.IsNullOrEmpty(error)) {
				if (chatNotify) {
					var notification = new NotificationData {
						Icon = null,
						ID = bundle.FindFirstCommodity<Constants.Commodity>().productID,
						Message = null,
						Title = "Purchase",
						Type = NotificationTypes.Purchase,
						TimeToShowSeconds = 3f
					};
					Core.instance._notifications.AddNotificationToQueue(notification);
				}
			}

			// Zero means no purchasing modal is open, as on the escrow and cancel paths.
			if (_purchaseModal != 0) {
				Core.instance.DismissModal(ref _purchaseModal);
				_purchaseModal = 0;
			}
			
			Core.instance._navBars.UpdateCurrency(true);

			// Invoked once with the success flag, then cleared so a later completion cannot reach
			// an old caller.
			if (_onPurchaseCompleted != null) {
				_onPurchaseCompleted(string.IsNullOrEmpty(error));
				_onPurchaseCompleted = null;
			}
		}
		
		/// <summary>
		/// Hides the overlay without refreshing contents or invoking the completion callback.
		/// </summary>
		public void CancelPurchase() {
			purchaseOverlay.HidePurchase();
			mainAnimator.SetBool(_animIdPurchase, false);
		}
		
		/// <summary>
		/// Refreshes contents and currency after either outcome and reports success as the opposite
		/// of backPressed.
		/// </summary>
		public virtual void OnPurchaseComplete(bool backPressed) { // Backpressed is 'false' on a success.
			purchaseOverlay.HidePurchase();
			mainAnimator.SetBool(_animIdPurchase, false);
			if (!backPressed) {
				OnSpeechHappy();
			}
			
			UpdateContents();
			Core.instance._navBars.UpdateCurrency(true);

			if (_onPurchaseCompleted != null) {
				_onPurchaseCompleted(!backPressed);
				_onPurchaseCompleted = null;
			}
		}
		
		private void OnPurchaseShown() {
			// do nothing
		}
		
		/// <summary>
		/// Runs when the overlay finishes hiding: during a dismiss the store closes, otherwise the
		/// conversation comes back.
		/// </summary>
		protected virtual void OnPurchaseHidden() {
			purchaseOverlay.gameObject.SetActive(false);
			if (isDismissing) {
				CloseStore();
			} else {
				ShowConversation();
			}
		}
		#endregion
		
		/// <summary>
		/// Shared by PerformDismiss and OnPurchaseHidden; clears both animator flags and sends the
		/// mascot out.
		/// </summary>
		private void CloseStore() {
			if (state != null) {
				mainAnimator.speed = state._mecanimSpeed;
			}
			mainAnimator.SetBool(_animIdShow, false);
			mainAnimator.SetBool(_animIdPurchase, false);
			HideConversation();
			DismissMrThumb();
		}

		
		#region //-- Protected Helpers
		/// <summary>
		/// Searches only direct children and returns the first cell whose commodity has the same
		/// product ID, or null; children without a ProductCell are skipped.
		/// </summary>
		protected ProductCell FindProductCellContaining(Transform parent, Constants.Commodity commodity) {
			ProductCell productCell = null;
			for (int i = 0; i < parent.childCount; ++i) {
				ProductCell cell = parent.GetChild(i).gameObject.GetComponent<ProductCell>();
				if (cell != null && cell.commodity.productID == commodity.productID) {
					productCell = cell;
					break;
				}
			}
			
			return productCell;
		}
		
		/// <summary>
		/// Acts only when an event listener is attached: it sets MMVan's started flags, which stops
		/// PerformDismiss from leaving the party, pushes equipment to the party and raises
		/// ThiefReady. It unsubscribes itself in every case, so later start signals are ignored.
		/// </summary>
		public void OnStartedReceivedFromParty() {
			if (eventListener != null) {
				Matchmaking.matchRole = GameRole.Thief;
				MMVan.isStarted = true;
				MMVan.wasPartyStartedInEquip = true;
				UpdatePartyEquipment();
				Noteable notes = Noteable.ThiefReady;
				eventListener.OnEvent(notes);
			}
			PlayerProfile.instance.Party.OnStartReceived -= OnStartedReceivedFromParty;
		}

		protected void UpdatePartyEquipment() {
			PlayerProfile profile = PlayerProfile.instance;
			if (profile.Party.inParty) {
				profile.Party.UpdateEquipped();
			}
		}
		
		#endregion
		
		/// <summary>
		/// Matters only while the player is in a party. The party is abandoned when the player was
		/// kicked from the clan, when the party is missing from PartiesByID, or when its creator
		/// has no activity entry or is neither active nor started on a heist. Parties the player
		/// created are kept.
		/// </summary>
		public override void OnPlayerProfileUpdated(PlayerProfile pp) {
			base.OnPlayerProfileUpdated(pp);
			
			// priority on checking stuff
			if (pp.Party.inParty){
				
				pp.CheckIfKickedFromClan();
				if (pp.kickedFromClan)
					AbandonParty();
				else if ( pp.PartiesByID.ContainsKey(pp.Party.partyID) ){
					PlayerProfile.PartyData partyInfo = pp.PartiesByID[pp.Party.partyID];
					string creatorID = partyInfo.creatorID;
					// own party, doesn't need to abandon party
					if ( creatorID == pp.publicID )
						return;
					
					if ( pp.ClanMemberActivities.ContainsKey(creatorID) ){
						if ( !pp.ClanMemberActivities[creatorID].isActiveOrHeistStarted )
							AbandonParty();
					}
					else
						AbandonParty();
				}
				else
					AbandonParty();
			}
		}
		
		/// <summary>
		/// Shows a waiting modal and leaves the party, then shows a disbanded message whose Ok goes
		/// back one step through Director unless the screen is already dismissing.
		/// </summary>
		public void AbandonParty(){
			int modal;
			ModalParams modalParams = new ModalParams();
			modalParams.Type = ModalType.Error;
			modalParams.Features = ModalFeature.TitlePleaseWait;
			modalParams.Message = GetGeneralText("COMMUNICATING");
			Core.instance.ShowModal(out modal, modalParams);
			
			PlayerProfile profile = PlayerProfile.instance;
			profile.Party.LeaveParty(delegate(bool success) {
				Core.instance.DismissModal(ref modal);
				
				ModalParams leftPartyModal = new ModalParams();
				leftPartyModal.Type = ModalType.Message;
				leftPartyModal.Features = ModalFeature.Spinner;
				leftPartyModal.Title = GetGeneralText("PARTY_DISBANDED_TITLE");
				leftPartyModal.Message = GetGeneralText("PARTY_DISBANDED_MESSAGE");
				leftPartyModal.Features = ModalFeature.Ok;
				leftPartyModal.OnPositveAction = () => {
					if (Director.instance != null && isDismissing == false) {
						Director.instance.PerformBackAction(true, 1);
					}
				};
				
				Core.instance.ShowSmallModal(out _abandonPartyModal, leftPartyModal);
			});
		}
		
		#region //-- Animations
		protected virtual void Update() {
			
			// update reestablish activity for party wait
			PlayerProfile profile = PlayerProfile.instance;
			
			// Mascot steps pause while the screen is invoking or dismissing.
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy && !isInvoking && !isDismissing) {
				if (thumbState == 0) {
					thumbEntryTimer = thumbBeginSpeakingTime;
					thumbState = 1;
				} else if (thumbState == 1) {
					thumbEntryTimer = Mathf.Max(0f, thumbEntryTimer - Time.deltaTime);
					// State 1 counts down the entry timer but moves on as soon as no happiness
					// emote is running.
					if (thumbEmoteTimer <= 0f) {
						ShowConversation();
						thumbState = 2;
					}
				} else {
					if (thumbEmoteTimer > 0f) {
						thumbEmoteTimer = Mathf.Max(0f, thumbEmoteTimer - Time.deltaTime);
						if (thumbEmoteTimer <= 0f) {
							mrThumb.Idle();
						}
					}
				}
			}
			
			// For example, after 250 seconds in a party the counter passes 240: the activity is
			// set, 10 seconds carry over, and the party checks in OnPlayerProfileUpdated run
			// again.
			if (profile.Party.inParty) {
				accRefreshActivity += Time.deltaTime;

				if (accRefreshActivity >= REFRESH_TIMEOUT) {
					profile.SetActivity( profile.Party.isPartyLeader(profile.publicID) ? "ACTIVITY_LEADING_PARTY" : "ACTIVITY_IN_PARTY" );
					accRefreshActivity -= REFRESH_TIMEOUT;
					OnPlayerProfileUpdated(profile);
				}
			}
		}
		#endregion
	}
}
