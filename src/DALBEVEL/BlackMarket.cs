/*
 * Drives the black market store screen: it asks the server for a flat list of item keys with
 * remaining counts, builds one cell per available sales group, and rotates combo pack offers taken
 * from active house ads. Selecting a cell fills the purchase overlay and the selection panel. A
 * direct purchase made here locks the UI and runs a case-opening sequence, which opens only once
 * both the animator has reached its gacha state and the server reply has arrived. Update keeps the
 * restock countdown current, switches into a refilling state around the static endsOn time, and
 * re-requests inventory on a timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Brameren;
using Debug = Brameren.Debug;

namespace DALBEVEL
{
	public class BlackMarket : StoreScreen
	{
		private const string GachaParam = "gacha";
		/// <summary>
		/// Seconds between automatic inventory requests; UpdateInventory resets the countdown to
		/// this value each time it sends one.
		/// </summary>
		private const float UPDATE_TIME = 40; // In seconds
		/// <summary>
		/// Milliseconds on each side of endsOn that make up the refilling window. For example, with
		/// endsOn at T the screen refills from T-5s to T+5s.
		/// </summary>
		private const long REFILLING_TIME = 5000;

		public BlackMarketCell productCellTemplate;
		public GameObject storeContent;

		public GameObject conversation;
		public UnityEngine.UI.Text conversationText;
		public UnityEngine.UI.Text conversationSalutation;
		
		public GameObject selection;
		public UnityEngine.UI.Text selectedTitle;
		public UnityEngine.UI.Text selectedAbout;
		public UnityEngine.UI.Text selectedPriceCash;
		public UnityEngine.UI.Text selectedPriceGold;
		public GameObject selectedSoldOut;
		public GameObject selectedBonus;
		public UnityEngine.UI.Text selectedDiscount;

		public GameObject emptyMarket;
		public UnityEngine.UI.Text storeReset;

		public ComboPack comboPackTemplate;
		public GameObject comboOffer;
		public UnityEngine.UI.Text comboIndex;

		public UnityEngine.UI.Button purchaseButton;
		public UnityEngine.UI.Button getGachaButton;

		private int _animIdGacha;
		/// <summary>
		/// Maps a sales group key to its remaining count as sent by the server, either a number
		/// string or "INF".
		/// </summary>
		private Dictionary<string, string> marketInventory = new Dictionary<string, string>(30);
		private Cell selectedCell;
		internal bool updatingInventory;
		private bool refilling = false;
		/// <summary>
		/// Restock time in Unix milliseconds, taken from the "endsOn" pair of the inventory reply
		/// and shared across instances.
		/// </summary>
		internal static long endsOn;
		/// <summary>
		/// Countdown to the next refresh of the restock label, in seconds.
		/// </summary>
		private float elapsedEndOnTime = 0;
		private float elapsedUpdateTime = 0;
		private readonly int _animIdGachaState = Animator.StringToHash("show_gacha");
		/// <summary>
		/// Sales group named by a completed promo action; the first place that builds or selects
		/// its cell clears it.
		/// </summary>
		private Constants.SalesGroup promoSalesGroup;

		/// <summary>
		/// Rotation position among the house-ad combo packs, reduced modulo _curComboCount when
		/// used.
		/// </summary>
		private int _nextComboPromo;
		private int _curComboCount;
		private Constants.ProductBundle _comboBundle;
		public GameObject _endGachaRoot;
		public ComboResults _comboResults;
		/// <summary>
		/// While a direct purchase is being resolved, this flag keeps the back button consumed and
		/// the purchase button disabled.
		/// </summary>
		private bool _resolvingGacha;
		/// <summary>
		/// Set once the animator enters the gacha state, meaning the UI is out of the way.
		/// </summary>
		private bool _uiClearingForGacha;
		private bool _gachaSequenceBegun;
		/// <summary>
		/// Set when the server reply for the purchase has arrived; the case opens only when this
		/// flag and _uiClearingForGacha are both set.
		/// </summary>
		private bool _gachaResultsAvailable;
		private bool _returnedToIdle;

		public BlackMarket()
		{
			_animIdGacha = Animator.StringToHash(GachaParam);
		}

		override protected void PerformInvoke()
		{
			base.PerformInvoke();

			// Shows the empty placeholder until the first reply arrives; zeroing elapsedUpdateTime
			// makes the first Update request inventory straight away.
			ShowUpdatingInventory(true);
			elapsedUpdateTime = 0;
			_nextComboPromo = 0;
			SetUpCombo();

			RegisterAnimationCallbacks();
			_endGachaRoot.SetActive(false);
			if (vaultThief != null)
			{
				vaultThief.BeginGacha();
			}

			Director dir = Director.instance;
			if ((null != dir))
			{
				// Completed promo actions arrive through this event; PerformDismiss removes the
				// handler again.
				dir.onNoteable += OnNoteableEvent;
			}
		}

		override protected void PerformDismiss()
		{
			base.PerformDismiss();

			UnregisterAnimationCallbacks();
			if (vaultThief != null)
			{
				vaultThief.EndGacha();
			}
			promoSalesGroup = null;

			Director dir = Director.instance;
			if ((null != dir))
			{
				dir.onNoteable -= OnNoteableEvent;
			}
		}

		void OnNoteableEvent(Noteable e)
		{
			if (Noteable.CompleteAction == e)
			{
				// The second action part names the promoted sales group. UpdateMarketContents or
				// SetUpCombo selects its cell and then clears promoSalesGroup.
				string[] action = eventListener.currentActionParts;
				if (action.Length > 1)
				{
					string key = action[1];
					promoSalesGroup = Constants.FindSalesGroup(key);

					MetaAnalytics.OnCompletePromoAction(action);

					if (null == promoSalesGroup)
					{
						Debug.LogErrorf("Non-existant salesgroup id: {0} in {1}", key, action);
					}
					UpdateInventory();
					_nextComboPromo = 0;
					SetUpCombo();
				}
			}
		}

		override protected void ResetDismissedComponents()
		{
			StartCoroutine(DoResetDismissedComponents());
		}

		private static bool IsInAnimatedState(Animator anim, string state)
		{
			return anim.GetCurrentAnimatorStateInfo(0).IsName(state);
		}

		private IEnumerator DoResetDismissedComponents()
		{
			// Each button gets its Reset trigger in turn, and the coroutine waits until that
			// animator is in the Reset state or the button is inactive. OnDismissed runs only
			// after both buttons have finished.
			Animator purchaseAnim = purchaseButton.gameObject.GetComponent<Animator>();
			purchaseAnim.SetTrigger("Reset");
			while (purchaseButton.gameObject.activeInHierarchy && !IsInAnimatedState(purchaseAnim, "Reset"))
			{
				yield return null;
			}

			Animator gachaAnim = getGachaButton.gameObject.GetComponent<Animator>();
			gachaAnim.SetTrigger("Reset");
			while (getGachaButton.gameObject.activeInHierarchy && !IsInAnimatedState(gachaAnim, "Reset"))
			{
				yield return null;
			}

			OnDismissed();
		}

		public void ShowUpdatingInventory(bool show)
		{
			emptyMarket.SetActive(show);
			storeContent.SetActive(!show);
			UpdateTime();
		}

		public override bool OnBackButtonPressed()
		{
			// While a purchase resolves, back is consumed without calling the base handler. If the
			// end-of-bundle results are showing, back closes them instead.
			bool result = _resolvingGacha || base.OnBackButtonPressed();
			if (_endGachaRoot.activeInHierarchy)
			{
				OnClickEndBundlePresentation();
				result = true;
			}
			return result;
		}

		protected override void RegisterSpeechBubbles()
		{
			TalkyText talkySpeech = conversationText.GetComponent<TalkyText>();
			talkySpeech.OnBeginSpeaking += OnSpeechBegin;
			talkySpeech.OnFinishSpeaking += OnSpeechEnd;

			talkySpeech = selectedAbout.GetComponent<TalkyText>();
			talkySpeech.OnBeginSpeaking += OnSpeechBegin;
			talkySpeech.OnFinishSpeaking += OnSpeechEnd;
		}

		protected override void DeregisterSpeechBubbles()
		{
			base.DeregisterSpeechBubbles();

			TalkyText talkySpeech = conversationText.GetComponent<TalkyText>();
			talkySpeech.OnBeginSpeaking -= OnSpeechBegin;
			talkySpeech.OnFinishSpeaking -= OnSpeechEnd;

			talkySpeech = selectedAbout.GetComponent<TalkyText>();
			talkySpeech.OnBeginSpeaking -= OnSpeechBegin;
			talkySpeech.OnFinishSpeaking -= OnSpeechEnd;
		}

		public void UpdateInventory()
		{
			// The busy flag drops duplicate requests until the reply comes.
			if (null == PlayerProfile.instance || null == Core.instance || updatingInventory)
			{
				return;
			}

			updatingInventory = true;
			elapsedUpdateTime = UPDATE_TIME;
			// This request sends no parameters.
			Dataset.FillParamsCallback fillParams = dict => { };

			PlayerProfile.instance.userData.Execute("black market items", fillParams, (error, recv, changes) =>
			{
				if (!string.IsNullOrEmpty(error))
				{
					Debug.LogError(error);
				}
				else
				{
					ShowUpdatingInventory(false);
					ShowConversation();
					marketInventory.Clear();
					// The reply is a flat alternating list of key and value, so the loop reads a
					// pair and then skips ahead. A null key advances only one slot, because
					// continue bypasses the extra i++. "endsOn" sets the restock time,
					// "totalItems" is dropped, and every other pair becomes an inventory entry;
					// keys must be unique, since Dictionary.Add throws on a repeat.
					var black_market = recv["inventory"].value as List<ParseNode>;
					for (int i = 0; i < black_market.Count; ++i)
					{
						if (null == black_market[i].value)
						{
							continue;
						}

						if ((string) black_market[i].value == "endsOn")
						{
							endsOn = long.Parse((string) black_market[i + 1].value); // Unix Time in Milliseconds
						}
						else if ((string) black_market[i].value != "totalItems")
						{
							marketInventory.Add((string) black_market[i].value, (string) black_market[i + 1].value);
						}
						i++;
					}

					UpdateMarketContents();
				}
				// Cleared on error too, so the next timer tick can retry.
				updatingInventory = false;
			});
		}

		override protected void UpdateContents()
		{
			// UpdateMarketContents reuses child cells by index and returns how many it filled;
			// this loop hides any leftover cells.
			int itemCount = UpdateMarketContents();
			for (int i = itemCount; i < storeContent.transform.childCount; ++i)
			{
				storeContent.transform.GetChild(i).gameObject.SetActive(false);
			}

			// Re-running the click handler with the current cell refreshes the overlay and the
			// selection panel from the new counts.
			if (null != selectedCell)
			{
				if (selectedCell is ComboPack)
				{
					OnComboClick(0.0f, selectedCell);
				}
				else
				{
					OnProductClick(0.0f, selectedCell);
				}
			}

			purchaseButton.interactable = null != selectedCell && selectedCell.CanPurchase();
		}

		private int UpdateMarketContents()
		{
			int childCount = 0;
			foreach (var entry in marketInventory)
			{
				Constants.SalesGroup salesGroup = null;
				bool isGacha = false;
				// The key is looked up in five catalogs in order, and the first match wins. Only a
				// match in GachaStore marks the item as gacha.
				if (Constants.ThiefGadgetStore.ContainsKey(entry.Key))
				{
					salesGroup = Constants.ThiefGadgetStore[entry.Key];
				}
				else if (Constants.SniperGadgetStore.ContainsKey(entry.Key))
				{
					salesGroup = Constants.SniperGadgetStore[entry.Key];
				}
				else if (Constants.MaskStore.ContainsKey(entry.Key))
				{
					salesGroup = Constants.MaskStore[entry.Key];
				}
				else if (Constants.ModsStore.ContainsKey(entry.Key))
				{
					salesGroup = Constants.ModsStore[entry.Key];
				}
				else if (Constants.GachaStore.ContainsKey(entry.Key))
				{
					salesGroup = Constants.GachaStore[entry.Key];
					isGacha = true;
				}

				if (null != salesGroup)
				{
					// Unavailable groups and bundles are skipped without using a child slot, so
					// the cells stay packed.
					if (!salesGroup.available)
					{
						continue;
					}
					// The first offering supplies the bundle, and the first key of its contents
					// supplies the commodity the cell shows.
					Constants.ProductBundle bundle = salesGroup.offerings[0];
					Dictionary<Constants.Commodity, Constants.BundleContents>.KeyCollection.Enumerator iter = bundle.contents.Keys.GetEnumerator();
					iter.MoveNext();
					if (bundle.available)
					{
						BlackMarketCell uB;
						if (childCount >= storeContent.transform.childCount)
						{
							uB = Instantiate(productCellTemplate);
							uB.gameObject.transform.SetParent(storeContent.transform, false);
						}
						else
						{
							uB = storeContent.transform.GetChild(childCount).gameObject.GetComponent<BlackMarketCell>();
							uB.gameObject.SetActive(true);
						}

						Constants.Commodity commodity = iter.Current;
						uB.Configure(commodity, salesGroup, -1, null, null, OnProductClick, null, null);
						int divisor = 1;
						if (isGacha)
						{
							// Gacha counts are stored in units, so they are shown in bundles. For
							// example, 10 remaining with 5 per bundle shows 2.
							divisor = bundle.GetQuantity(commodity);
						}
						uB.SetQuantity(PlayerProfile.instance.GetAvailableItems(commodity), false, true);
						uB.SetRemaining(entry.Value, divisor);
						// The promoted group's cell becomes the selection, once.
						if (salesGroup == promoSalesGroup)
						{
							selectedCell = uB;
							promoSalesGroup = null;
						}
						childCount++;
					}
				}
				else
				{
					Debug.LogErrorf("Invalid Black Market SalesGroup Key: {0}", entry.Key);
				}
			}
			emptyMarket.SetActive((childCount == 0));
			if (null != selectedCell)
			{
				if (selectedCell is ComboPack)
				{
					OnComboClick(0.0f, selectedCell);
				}
				else
				{
					OnProductClick(0.0f, selectedCell);
				}
			}
			purchaseButton.interactable = null != selectedCell && selectedCell.CanPurchase() && !_resolvingGacha;
			return childCount;
		}

		private void SetUpCombo()
		{
			if (null != comboIndex)
			{
				comboIndex.gameObject.SetActive(false);
			}
			// A pending promo that is a combo pack goes into the combo slot and is selected at
			// once. Otherwise the slot cycles through combo packs named by active house ads whose
			// "screen" action has a second path part.
			if (null != promoSalesGroup)
			{
				if (Constants.BundleType.ComboPack == promoSalesGroup.offerings[0].category)
				{
					comboOffer.GetComponent<ComboPack>().Configure(promoSalesGroup, null, OnComboClick, OnComboDismiss);
					Cell cCell = comboOffer.GetComponentInChildren<Cell>();
					OnComboClick(0.0f, cCell);
					promoSalesGroup = null;
				}
			}
			else
			{
				List<Constants.SalesGroup> promoGroups = new List<Constants.SalesGroup>(5);

				foreach (HouseAdDefinition ad in PlayerProfile.instance.HouseAds.Values)
				{
					if (ad.active && ad.actions.ContainsKey("screen"))
					{
						string[] action = ad.actions["screen"].Split('/');
						if (action.Length > 1)
						{
							string key = action[1];
							Constants.SalesGroup checkGroup = Constants.FindSalesGroup(key);
							if (null != checkGroup && Constants.BundleType.ComboPack == checkGroup.offerings[0].category)
							{
								promoGroups.Add(checkGroup);
							}
						}
					}
				}

				_curComboCount = promoGroups.Count;
				if (promoGroups.Count > 0)
				{
					// The rotation position wraps around the list. For example, position 5 with 3
					// packs shows index 2.
					int index = _nextComboPromo % promoGroups.Count;
					comboOffer.GetComponent<ComboPack>().Configure(promoGroups[index], null, OnComboClick, OnComboDismiss);
					if (null != comboIndex)
					{
						comboIndex.gameObject.SetActive(true);
						comboIndex.text = PromoBannerData.BuildIndexText(index, promoGroups.Count);
					}
				}
			}
		}

		public void OnProductClick(float duration, Cell c)
		{
			BlackMarketCell b = (BlackMarketCell) c;
			purchaseOverlay.salesGroup = b.salesGroup;
			purchaseOverlay.commodity = b.commodity;
			purchaseOverlay.isBlackMarket = true;
			purchaseOverlay.available = b.amount;
			SelectCell(b);
			// When the purchase overlay is open, it is cancelled so it does not keep the previous
			// cell's offer.
			if (!updatingInventory && purchaseOverlay.isShown)
			{
				CancelPurchase();
			}
		}

		public bool OnComboDismiss(int duration)
		{
			if (duration < 0)
			{
				// A negative duration steps back and wraps to the last pack; any other value steps
				// forward. For example, with 3 packs, back from 0 gives 2 and forward from 2 gives
				// 0.
				_nextComboPromo = (_nextComboPromo > 0 ? _nextComboPromo : _curComboCount) - 1;
			}
			else
			{
				_nextComboPromo = (_nextComboPromo+1) % _curComboCount;
			}
			SetUpCombo();
			return true;
		}

		public void OnComboClick(float duration, Cell c)
		{
			ComboPack b = (ComboPack) c;
			purchaseOverlay.salesGroup = b.salesGroup;
			purchaseOverlay.commodity = b.commodity;
			// Combos are sold as one unit through the normal store path, not as a black market
			// buy.
			purchaseOverlay.isBlackMarket = false;
			purchaseOverlay.available = 1;
			SelectCell(b);
			if (!updatingInventory && purchaseOverlay.isShown)
			{
				CancelPurchase();
			}
		}

		public override void AttemptPurchase()
		{
			// A non-null _comboBundle tells PerformDirectPurchase to use the locked gacha flow
			// instead of the base purchase.
			_comboBundle = null;
			if (selectedCell is ComboPack)
			{
				_comboBundle = selectedCell.salesGroup.offerings[0];
				// A cell goes straight to purchase when it is a combo, has one unit left, offers a
				// single one-unit bundle, or is gacha. Any other cell opens the bundle picker
				// first.
				AttemptDirectPurchase(selectedCell.salesGroup, selectedCell.salesGroup.offerings[0], Constants.PurchaseType.Default, null);
			}
			else if ((selectedCell as BlackMarketCell).amount == 1 || (selectedCell.salesGroup.offerings.Count == 1
				&& selectedCell.salesGroup.offerings[0].GetQuantity(selectedCell.commodity) == 1)
				|| Constants.BundleType.Gacha == selectedCell.salesGroup.offerings[0].category)
			{
				_comboBundle = selectedCell.salesGroup.offerings[0];
				AttemptDirectPurchase(selectedCell.salesGroup, selectedCell.salesGroup.offerings[0], Constants.PurchaseType.BlackMarket, null);
			}
			else
			{
				SelectPurchase(OnPurchaseSelected);
				ShowConversation();
			}
		}

		private void OnPurchaseSelected(Constants.ProductBundle bundle)
		{
			if (_resolvingGacha)
			{
				return;
			}
			// A null bundle means no choice was made, so the conversation text is shown again.
			if (null == bundle)
			{
				ShowConversation();
			}
			else
			{
				_comboBundle = bundle;
				AttemptDirectPurchase(selectedCell.salesGroup, bundle, Constants.PurchaseType.BlackMarket, null);
			}
		}

		protected override void PerformDirectPurchase(Constants.SalesGroup salesGroup, Constants.ProductBundle bundle, Constants.PurchaseType type)
		{
			if (null != _comboBundle)
			{
				// Locks the navbars and purchase button and clears the gacha flags before the
				// request goes out, so the completion callback finds a fresh state.
				WaitForServerResponse();
				if (Constants.PurchaseType.BlackMarket == type)
				{
					PlayerProfile.instance.BuyBlackMarketBundle(salesGroup, bundle,
						DirectPurchaseCompleted);
				}
				else
				{
					PlayerProfile.instance.BuyBundle(bundle, DirectPurchaseCompleted);
				}

				// Raising the gacha bool only while the screen is showing lets the animator reach
				// the gacha state, whose entry callback sets _uiClearingForGacha.
				if (mainAnimator.GetBool(_animIdShow))
				{
					mainAnimator.SetBool(_animIdGacha, true);
					HideConversation();
				}
				mrThumb.Show(false);
				if (null != gachaContainer)
				{
					gachaContainer.ShowApparatus();
					gachaContainer.ResetContainer(false);
					AttemptToBeginGachaSequence();
				}
			}
			else
			{
				base.PerformDirectPurchase(salesGroup, bundle, type);
			}
		}

		private void EnableNavbars(bool enable)
		{
			NavBars navbars = Core.instance._navBars;
			navbars.EnableButton(NavBars.ButtonDir.NorthWest, enable);
			navbars.EnableButton(NavBars.ButtonDir.NorthEast, enable);
			navbars.EnableButton(NavBars.ButtonDir.SouthWest, enable);
			navbars.EnableButton(NavBars.ButtonDir.SouthEast, enable);
			navbars.EnableButton(NavBars.ButtonDir.NorthWest2, enable);
			if (enable)
			{
				navbars.Show(null, true);
				navbars.UpdateCurrency(true);
			}
			else
			{
				navbars.Hide(null, true);
			}
		}

		private void RegisterAnimationCallbacks()
		{
			foreach(AnimStateEntry entry in mainAnimator.GetBehaviours<AnimStateEntry>())
			{
				entry.OnEntry += OnEnterAnimationState;
			}
		}

		private void UnregisterAnimationCallbacks()
		{
			foreach(AnimStateEntry entry in mainAnimator.GetBehaviours<AnimStateEntry>())
			{
				entry.OnEntry -= OnEnterAnimationState;
			}
		}

		/// <summary>
		/// Fires for every state entry reported by AnimStateEntry behaviours; only the gacha state
		/// matters, and only while a purchase is resolving.
		/// </summary>
		private void OnEnterAnimationState(AnimatorStateInfo animState)
		{
			if (animState.shortNameHash == _animIdGachaState && _resolvingGacha)
			{
				_uiClearingForGacha = true;
				AttemptToBeginGachaSequence();
				AttemptToOpenCase();
			}
		}

		private void WaitForServerResponse()
		{
			EnableNavbars(false);
			purchaseButton.interactable = false;
			_resolvingGacha = true;
			_uiClearingForGacha = false;
			_gachaSequenceBegun = false;
			_gachaResultsAvailable = false;
		}

		private void AttemptToBeginGachaSequence()
		{
			// Runs at most once per purchase and only after the UI has cleared.
			if (_resolvingGacha && _uiClearingForGacha && !_gachaSequenceBegun)
			{
				_gachaSequenceBegun = true;
				if (null != gachaContainer)
				{
					// The case shows the highest quality among the bundle contents, starting from
					// Bronze. Any Bag or Rifle forces Gold and ends the scan.
					Constants.CommodityQuality quality = Constants.CommodityQuality.Bronze;
					foreach (var content in _comboBundle.contents)
					{
						Constants.CommodityQuality cq = content.Key.quality;
						if (cq > quality)
						{
							quality = cq;
						}
						Constants.ProductType pt = content.Key.productType;
						if (Constants.ProductType.Bag == pt || Constants.ProductType.Rifle == pt)
						{
							quality = Constants.CommodityQuality.Gold;
							break;
						}
					}
					gachaContainer.BeginContainer(quality);
					AudioController.FindOrLoad().SetMusicFade(0.1f, 1);
				}
			}
		}

		private void AttemptToOpenCase()
		{
			// Called both when the animator state is entered and when the server replies, so
			// whichever comes second opens the case.
			if (_uiClearingForGacha && _gachaResultsAvailable)
			{
				if (null != gachaContainer)
				{
					gachaContainer.OpenContainer(OnGachaContainerOpened);
				}
				else
				{
					OnGachaContainerOpened();
				}
			}
		}

		public void OnClickEndBundlePresentation()
		{
			if (null != gachaContainer)
			{
				gachaContainer.HideApparatus();
				gachaContainer.ResetContainer(false);
			}
			_endGachaRoot.SetActive(false);
			StartCoroutine(DoGachaReturnFade(true));
		}

		public void OnReturnToIdle()
		{
			_returnedToIdle = true;
		}

		private void OnReturnFromCutCommon()
		{
			purchaseButton.interactable = (null != selectedCell && selectedCell.CanPurchase()) && !_resolvingGacha;
			mrThumb.Show(true);
			_resolvingGacha = false;
			AudioController.FindOrLoad().SetMusicFade(1.0f, 3.0f);
		}

		private void OnGachaContainerOpened()
		{
			_comboResults.gameObject.SetActive(true);
			_comboResults.BeginPresentation();
			_endGachaRoot.SetActive(true);
		}

		private void FailedGachaSequence()
		{
			if (null != gachaContainer)
			{
				gachaContainer.HideApparatus();
				gachaContainer.ResetContainer(false);
			}
			StartCoroutine(DoGachaReturnFade(false));
		}

		/// <summary>
		/// Without a fader, the coroutine skips straight to restoring the button and music.
		/// </summary>
		private IEnumerator DoGachaReturnFade(bool success)
		{
			if (null != screenFader)
			{
				screenFader.FadeOut(1.0f);
				while (screenFader.IsFading)
				{
					yield return null;
				}
				// The results are hidden and the store is refreshed while the screen is black.
				Director.instance.ReturnFromCut(true, null, null);
				mainAnimator.SetBool(_animIdGacha, false);
				if (success)
				{
					_comboResults.HidePresentation();
				}
				else
				{
					_comboResults.gameObject.SetActive(false);
				}
				EnableNavbars(true);
				UpdateContents();
				float waitTime = 0.0f;
				// Waits for OnReturnToIdle, then holds only for whatever remains of _fadeHold. For
				// example, a 2 second hold with idle reached after 0.5 seconds waits 1.5 seconds
				// more.
				while(!_returnedToIdle)
				{
					waitTime += Time.deltaTime;
					yield return null;
				}
				float additionalWait = definitions._fadeHold - waitTime;
				if (0.0f < additionalWait)
				{
					yield return new WaitForSeconds(additionalWait);
				}
				screenFader.FadeIn(1.0f);
				while (screenFader.IsFading)
				{
					yield return null;
				}
			}
			OnReturnFromCutCommon();
		}

		public override void DirectPurchaseCompleted(string error, Constants.ProductBundle bundle, bool chatNotify)
		{
			base.DirectPurchaseCompleted(error, bundle, chatNotify);
			// A null bundle is the failure path: the cells are refreshed and the gacha bundle is
			// dropped before returning.
			if (null == bundle)
			{
				UpdateContents();
				_comboBundle = null;
				return;
			}
			// Inventory is not requested during refilling, because Update requests it when the
			// window ends.
			if (!refilling)
			{
				UpdateInventory();
			}

			_gachaResultsAvailable = true;
			_comboResults.Configure(bundle);
			AttemptToOpenCase();
		}

		/// <summary>
		/// Deselects the previous cell and selects the new one; passing null clears the selection
		/// and disables purchase.
		/// </summary>
		private void SelectCell(Cell cell)
		{
			if (null != selectedCell && selectedCell != cell)
			{
				selectedCell.SetSelected(false);
			}
			if (null != cell)
			{
				cell.SetSelected(true);
			}
			selectedCell = cell;
			ShowConversation();
			purchaseButton.interactable = null != cell && cell.CanPurchase();
		}

		override protected void ShowConversation()
		{
			// There are three modes. While the purchase animator bool is set, the group
			// description shows as speech. With no selection, a greeting shows, which changes
			// while refilling. Otherwise the selection panel shows.
			if (mainAnimator.GetBool(_animIdPurchase))
			{
				selection.SetActive(false);
				conversation.SetActive(true);
				conversationText.text = selectedCell.salesGroup.description;
				conversationSalutation.text = selectedCell.salesGroup.name;
			}
			else if (null == selectedCell)
			{
				selection.SetActive(false);
				conversation.SetActive(true);
				conversationText.text = GetText(refilling ? "CONVERSATION_BLACK_MARKET_EMPTY" : "CONVERSATION_BLACK_MARKET");
				conversationSalutation.text = string.Format(GetText("SALUTATION"), PlayerProfile.instance.nick);
			}
			else
			{
				bool isCombo = (selectedCell is ComboPack);
				conversation.SetActive(false);
				Constants.ProductBundle bundle = selectedCell.salesGroup.offerings[0];
				selection.SetActive(true);
				selectedTitle.text = selectedCell.salesGroup.name;
				selectedAbout.text = selectedCell.salesGroup.description;
				UnityEngine.UI.Text selectedPriceText;
				UnityEngine.UI.Text deactivatedPriceText;
				// Only the price label matching the bundle's payment model is shown, and only
				// while the cell can be bought.
				if (bundle.paymentModel == Constants.PaymentModel.Cash)
				{
					selectedPriceText = selectedPriceCash;
					deactivatedPriceText = selectedPriceGold;
				}
				else
				{
					selectedPriceText = selectedPriceGold;
					deactivatedPriceText = selectedPriceCash;
				}
				deactivatedPriceText.gameObject.SetActive(false);
				selectedPriceText.gameObject.SetActive(selectedCell.CanPurchase());
				selectedPriceText.text = bundle.CreatePricingString(!isCombo);
				if (bundle.category == Constants.BundleType.Gadget)
				{
					selectedDiscount.gameObject.SetActive(true);
					selectedDiscount.text = string.Format(GetText("BLACK_MARKET_DISCOUNT"), Constants.GameGlobals.blackmarketGadgetDiscount);
				}
				else
				{
					selectedDiscount.gameObject.SetActive(false);
				}
				selectedSoldOut.SetActive(!selectedCell.CanPurchase());
				// The bonus marker appears only for masks whose dodgeAdrenaline is above 1.
				selectedBonus.SetActive(!isCombo && selectedCell.commodity.productType == Constants.ProductType.Mask
					&& Constants.FindMask(selectedCell.commodity.productID).dodgeAdrenaline > 1.0f);
			}
		}

		override protected void HideConversation()
		{
			selection.SetActive(false);
			conversation.SetActive(false);
		}

		public void UpdateTime()
		{
			if (!refilling)
			{
				// The countdown targets the start of the refilling window, not endsOn itself. For
				// example, endsOn 65000 ms away shows 0h 1m 0s.
				double timeLeft = endsOn - TimeHelper.now - REFILLING_TIME;
				TimeSpan theTime = TimeSpan.FromMilliseconds(timeLeft);
				if (timeLeft <= 0)
				{
					storeReset.text = GetText("BLACK_MARKET_NEW_ITEMS");
				}
				else
				{
					storeReset.text = string.Format(GetText("BLACK_MARKET_RESET"), theTime.Hours, theTime.Minutes, theTime.Seconds);
				}
			}
			else
			{
				storeReset.text = GetText("BLACK_MARKET_REFILLING");
			}
		}

		override protected void Update()
		{
			base.Update();

			// Adding one second instead of resetting keeps the label refresh on a steady
			// one-second cadence. For example, -0.02 becomes 0.98.
			if ((elapsedEndOnTime -= Time.deltaTime) <= 0)
			{
				elapsedEndOnTime++;
				UpdateTime();
			}

			long timeLeft = endsOn - TimeHelper.now;
			if (timeLeft < REFILLING_TIME)
			{
				// Refilling starts inside the window; it ends once time is 5 seconds past endsOn,
				// or when a new endsOn pushes the window away. Either exit requests fresh
				// inventory.
				if (!refilling && timeLeft > -REFILLING_TIME)
				{
					if (purchaseOverlay.isShown)
					{
						CancelPurchase();
					}
					SelectCell(null);
					refilling = true;
					ShowUpdatingInventory(true);
					ShowConversation();
				}
				else if (refilling && timeLeft < -REFILLING_TIME)
				{
					refilling = false;
					UpdateInventory();
				}
			}
			else if (refilling)
			{
				refilling = false;
				UpdateInventory();
			}

			// The timed refresh is held back while the purchase overlay is open or the market is
			// refilling.
			if ((elapsedUpdateTime -= Time.deltaTime) <= 0.001f && !purchaseOverlay.isShown && !refilling)
			{
				UpdateInventory();
			}
		}
	}
}
