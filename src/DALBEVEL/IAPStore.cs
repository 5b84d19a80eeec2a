/*
 * Runs the gold store screen. ShowStore resets state, opens the panel animator and maps validated
 * gold SKUs onto fixed product tiles. A buy, from a tile or from the detail popup, disables the
 * buy buttons, shows a wait modal and asks the player profile to buy. A successful result plays a
 * gold-trail animation toward a destination and then hides the store, a cancel hides it at once,
 * and an error shows an error modal. Hiding goes through the animator, and OnStoreHidden completes
 * it by deactivating the object and calling the leave callback unless the hide was an abort.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace DALBEVEL
{
	public class IAPStore : MonoBehaviour
	{
		public Text _contextMessage;
		public CanvasGroup _canvasGroup;
		public Animator _mainAnimator;
		public IAPProduct[] _fixedProducts;
		public Transform _effectDestination;
		public ParticleSystem _goldTrail;

		public Animator _popupAnimator;
		public CanvasGroup _popupCanvasGroup;
		public IAPProduct _popupProduct;

		/// <summary>
		/// The tile that a popup or purchase refers to; its _effectOrigin is where the gold trail
		/// starts.
		/// </summary>
		IAPProduct _selectedProduct;

		Action _onLeaveStore;

		/// <summary>
		/// True while the purchase error modal is up; Escape is ignored meanwhile so the store does
		/// not hide beneath the modal.
		/// </summary>
		bool _showingError;
		bool _abortCallback;

		Transform _presentationOrigin;
		bool _playingPresentation;
		float _presentationTimer;
		public float _presentationDuration = 1.0f;

		void Update()
		{
			if (!_showingError)
			{
				if (Input.GetKeyDown(KeyCode.Escape))
					HideStore();
			}

			UpdatePurchasePresentation();
		}

		static protected string GetText(string key)
		{
			return TextBible.instance.GetText("store_text", key);
		}

		public void ShowStore(string contextMessage, Ads.IAdService adService, Action onLeaveStore)
		{
			_onLeaveStore = onLeaveStore;
			_selectedProduct = null;
			_showingError = false;
			// Each purchase turns the buy buttons off, and they are only turned back on here.
			EnableBuyButtons(true);

			bool contextMessageAvailable = !string.IsNullOrEmpty(contextMessage);
			_contextMessage.gameObject.SetActive(contextMessageAvailable);

			_contextMessage.text = contextMessage;

			// Reenable store screen
			_canvasGroup.interactable = true;

			// Reset state
			_abortCallback = false;

			// Reset popup
			_popupCanvasGroup.interactable = false;
			_popupCanvasGroup.blocksRaycasts = false;

			// Show main store panel
			gameObject.SetActive(true);
			_mainAnimator.SetBool("show", true);
			UpdateContent();
		}

		public void HideStore(bool abort=false)
		{
			if (gameObject.activeSelf)
			{
				ShowPopup(false);
				_mainAnimator.SetBool("show", false);
				UpdateContent();
				// Stored after the hide is triggered; OnStoreHidden reads it to skip the leave
				// callback, and ShowStore resets it.
				_abortCallback = abort;
			}
		}

		public void OnStoreHidden()
		{
			Core.instance._navBars.AbortYourMoneyMaker();
			gameObject.SetActive(false);

			if (_onLeaveStore != null && !_abortCallback)
				_onLeaveStore();
	    }

		void StartPurchasePresentation()
		{
			_presentationOrigin = _selectedProduct._effectOrigin;
			_presentationTimer = 0.0f;
			_goldTrail.Play();
			var emission = _goldTrail.emission;
			emission.enabled = true;

			// Prevent input
			_canvasGroup.interactable = false;

			_playingPresentation = true;
		}

		void UpdatePurchasePresentation()
		{
			if (!_playingPresentation)
				return;

			_presentationTimer += Time.deltaTime;

			// s is the elapsed fraction of the duration, clamped to 0..1. For example, with the
			// default 1.0 s duration the trail is a quarter of the way from the tile to the
			// destination after 0.25 s, and reaching 1 ends the purchase.
			float s = Mathf.Clamp01(_presentationTimer / _presentationDuration);
			Vector3 position = Vector3.Lerp(_presentationOrigin.position, _effectDestination.position, s);

			_goldTrail.transform.position = position;
			if (1.0f <= s)
				EndPurchase();
		}

		void EndPurchase()
		{
			_playingPresentation = false;
			var emission = _goldTrail.emission;
			emission.enabled = false;

			NavBars nav = Core.instance._navBars;
			// The displayed currency is refreshed only after the trail has arrived.
			nav.UpdateCurrency(true);

			nav.ShakeYourMoneyMaker(false);
			HideStore();
		}

		void UpdateContent()
		{
			int jj = _fixedProducts.Length;

			List<Constants.CurrencySKU> skus = Constants.Currencies.GoldSKUs;

			// A tile is flagged popular when its SKU is the same object this lookup returns.
			Constants.CurrencySKU popularSKU = Constants.Currencies.FindGoldSKUBySuffix(Constants.GameGlobals.goldMostPopularSKU);

			for(int i = 0; i < skus.Count; ++i)
			{
				Constants.CurrencySKU sku = skus[i];
				// Unvalidated SKUs are skipped, so their tiles keep whatever SKU they already had.
				if (!sku.Validated)
					continue;

				IAPProduct product = FindProductRepresentation(sku);
				if (product != null)
					product.Configure(sku, sku == popularSKU, OnProductDescribe, OnProductBuy);
			}
			
			for(int i = 0; i < jj; ++i)
			{
				IAPProduct product = _fixedProducts[i];
				// A tile that never received a SKU is hidden; one configured now or in an earlier
				// showing keeps its SKU and is shown.
				product.gameObject.SetActive(product.SKU != null);
			}
		}

		IAPProduct FindProductRepresentation(Constants.CurrencySKU sku)
		{
			IAPProduct product = null;

			int ij = _fixedProducts.Length;
			for(int ii = 0; ii < ij; ++ii)
			{
				IAPProduct representation = _fixedProducts[ii];
				// A tile matches when its identifier is a suffix of the SKU's product ID. The
				// first matching tile in array order is used, and a SKU with no matching tile is
				// not shown.
				if (sku.productID.EndsWith(representation._productIdentifier, StringComparison.InvariantCulture))
				{
					product = representation;
					break;
				}
			}

			return product;
		}

		void ShowPopup(bool show)
		{
			_popupAnimator.SetBool("show", show);
			_popupCanvasGroup.interactable = show;
			_popupCanvasGroup.blocksRaycasts = show;
		}

		void OnProductDescribe(IAPProduct product)
		{
			_selectedProduct = product;
			// The popup copy gets no describe callback, and its buy action goes through
			// OnBuyViaPopup.
			_popupProduct.Configure(product.SKU, product.Popular, null, OnBuyViaPopup);
			ShowPopup(true);
		}

		void EnableBuyButtons(bool enable)
		{
			int ij = _fixedProducts.Length;
			for(int ii = 0; ii < ij; ++ii)
				_fixedProducts[ii].EnableBuyButton(enable);
		}

		public void OnDismissPopup()
		{
			_selectedProduct = null;
			ShowPopup(false);
		}

		void OnBuyViaPopup(IAPProduct product)
		{
			ShowPopup(false);
			// Buys the tile remembered by OnProductDescribe rather than the popup copy passed in,
			// so the trail starts from that tile's effect origin.
			OnProductBuy(_selectedProduct);
		}

		void OnProductBuy(IAPProduct product)
		{
			_selectedProduct = product;
			EnableBuyButtons(false);

			ModalParams p = new ModalParams();
			int messageBoxID;

			p.Message = TextBible.instance.GetText("general_text", "COMMUNICATING");
			p.Type = ModalType.Message;
			p.Features = ModalFeature.TitlePleaseWait;
			
			Core.instance.ShowSmallModal(out messageBoxID, p);

			// The lambda captures messageBoxID, so the wait modal opened above is the one
			// dismissed when the purchase reports back.
			PlayerProfile.instance.BuyCurrency(_selectedProduct.SKU, (Constants.CurrencySKU commodity, bool userCancelled, string error) => {
				Core.instance.DismissSmallModal(ref messageBoxID);
				OnTransactionCompleted(userCancelled, error);
			});
		}

		void OnTransactionCompleted(bool userCancelled, string error)
		{
			// Success needs both an empty error and no cancellation. A cancellation hides the
			// store even when error text is also given.
			if (string.IsNullOrEmpty(error) && !userCancelled)
			{
				StartPurchasePresentation();
			}
			else if (userCancelled)
				HideStore();
			else
			{
				ModalParams p = new ModalParams();
				p.Type = ModalType.Error;
				p.Title = TextBible.instance.GetText("general_text", "ERROR_TITLE");
				p.Message = TextBible.instance.GetText("store_text", "ERROR_SOURCE_PURCHASE");
				p.Features = ModalFeature.Ok;
				p.OnPositveAction = OnAcknowledgeError;
				
				int ignoreModalID;
				Core.instance.ShowModal(out ignoreModalID, p);
				// Escape stays ignored until OnAcknowledgeError clears this flag and hides the
				// store.
				_showingError = true;
			}
		}

		void OnAcknowledgeError()
		{
			_showingError = false;
			HideStore();
		}
	}
}
