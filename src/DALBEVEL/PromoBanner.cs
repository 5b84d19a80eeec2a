/*
 * Runs a rotating promo banner plus a purchase panel and a gold purchase history screen.
 * PromoBannerData filters the profile's house ads by URL prefix, downloads or reuses cached images
 * keyed by ad id, and advances through them on a timer or on request. PromoBanner is the view: it
 * turns drags into dismiss requests with a direction, short taps into clicks, and fades and slides
 * its image. Purchase fills price buttons from a sales group, sends the player to a currency store
 * when funds run short, and reports the outcome through delegates. PurchaseHistory rebuilds its
 * gold totals and receipt list from the player profile.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DALBEVEL
{
    [System.Serializable]
    public struct PromoBannerData
    {
        /// <summary>
        /// Passed as the expiry argument when a downloaded banner texture is added to the shared
        /// texture cache.
        /// </summary>
        static private readonly int CacheExpiryMinutes = -1000;
        
        /// <summary>
        /// Ads that passed the filter in Init, in the order the profile's HouseAds dictionary
        /// yields them; adIndex points into this list.
        /// </summary>
        public List<HouseAdDefinition> ads;

		/// <summary>
		/// Per-ad load state: www is set while a download is pending and sprite once an image is
		/// ready; the code here fills one or the other, never both.
		/// </summary>
		public struct WWWSprite
		{
			public WWW www;
			public Sprite sprite;
		}
		/// <summary>
		/// Keyed by ad id rather than list position. Because WWWSprite is a struct, an entry read
		/// from here is a copy, so updates are written back whole.
		/// </summary>
		public Dictionary<int, WWWSprite> adSprites;
        /// <summary>
        /// Index of the ad on screen; -1 until the first advance, which Update turns into 0.
        /// </summary>
        public int adIndex;
        /// <summary>
        /// Pending move: 1 forward, -1 back, 0 once the move is made and the new index is waiting
        /// for its sprite.
        /// </summary>
        public int adStep;
        public float adTimer;
        /// <summary>
        /// Update rotates only while this is true; it is set false once a sprite is shown and there
        /// is only one ad.
        /// </summary>
        public bool adNext;
        public Sprite adSprite;
        public string adIndexText;

        /// <summary>
        /// Match is compared ordinally as a prefix of each ad's imageUrl. With preload set, Preload
        /// starts every download up front without showing anything.
        /// </summary>
        public void Init(string match, bool preload)
        {
			adSprites = new Dictionary<int, WWWSprite>(10);
			ads = new List<HouseAdDefinition>(10);
			foreach (HouseAdDefinition ad in PlayerProfile.instance.HouseAds.Values)
            {
                if (ad.active && ad.imageUrl.StartsWith(match, System.StringComparison.InvariantCulture))
                {
                    ads.Add(ad);
                }
            }

            // Index -1 with step 1 makes the first Update advance to index 0; adTimer starts at
            // its default zero, so that happens on the first frame.
            adIndex = -1;
            adStep =  1;
            adNext = true;
			
			if (preload)
			{
				for (int i = 0, c = ads.Count; i < c; ++i)
				{
					Preload(i, false);
				}
			}
        }

        /// <summary>
        /// The current slot gets "•" and every other slot "◦". Example: index 1, count 3 gives
        /// "◦•◦". Index -1 skips the first loop, so count 3 gives "•◦◦".
        /// </summary>
        public static string BuildIndexText(int index, int count)
        {
            string empty = "•";
            string filled = "◦";

            string result = string.Empty;
			int i = 0;
            for (; i < index; ++i)
            {
                result += filled;
            }
            result += empty;
            ++i;
            for (; i < count; ++i)
            {
                result += filled;
            }

            return result;
        }

		/// <summary>
		/// Example: imageUrl "a/b.png" becomes "houseads/a/&lt;localised b&gt;.png" before
		/// GetCloudFrontPath maps it to the full path.
		/// </summary>
		private static string GetAdURL(HouseAdDefinition ad)
		{
			string adExt = System.IO.Path.GetExtension(ad.imageUrl);
        	string adURLBase = TextBible.instance.GetLocalisedFilename(System.IO.Path.GetFileNameWithoutExtension(ad.imageUrl));
            string adURL = string.Format("houseads/{0}/{1}{2}", System.IO.Path.GetDirectoryName(ad.imageUrl), adURLBase, adExt);
            adURL = BuildVersion.GetCloudFrontPath(adURL);
			return adURL;
		}

        /// <summary>
        /// Does nothing until the entry has a sprite. When asked to show, it publishes the sprite
        /// and dot text, holds the ad for 30 seconds, queues a forward step, and keeps rotating
        /// only if there are at least two ads.
        /// </summary>
        private bool HandlePreloadedSprite(WWWSprite s, int id, bool show)
        {
			bool changed = false;
            if (s.sprite != null)
            {
                if (show)
                {
                    adSprite      = s.sprite;
			        adIndexText   = BuildIndexText(adIndex, ads.Count);
                    adTimer       = 30f;
			        adStep        = 1;
                    adNext        = ads.Count > 1;
					changed       = true;
                }
            }
			return changed;
		}

        /// <summary>
        /// Out-of-range indices return false. An unknown ad is built at once from the texture cache
        /// when possible; otherwise its download starts. A known ad with a finished download either
        /// becomes a sprite or, on error, is dropped so a later call downloads it again. Returns
        /// true only when a sprite was shown.
        /// </summary>
        public bool Preload(int index, bool show)
        {
			if (0 > index || ads.Count <= index) { return false; }

			HouseAdDefinition ad = ads[index];
			string adURL = GetAdURL(ad);
			WWWSprite adw;
			bool changed = false;
			if (!adSprites.TryGetValue(ad.id, out adw))
			{
				Texture2D adTexture = Meta.GetFromTextureCache(adURL);
				if (null != adTexture)
				{
					adw = new WWWSprite();
					adw.sprite = Sprite.Create(adTexture, new Rect (0, 0, adTexture.width, adTexture.height), Vector2.zero);
					adSprites[ad.id] = adw;
					changed |= HandlePreloadedSprite(adw, ad.id, show);
				}
				else
				{
					adSprites[ad.id] = new WWWSprite()
					{
						www = new WWW(adURL)
					};
				}
			}
			else
			{
				// A pending download that is not done yet falls through unchanged, so the caller
				// keeps polling.
				if (null != adw.www && adw.www.isDone)
				{
					if (!string.IsNullOrEmpty(adw.www.error))
					{
						// Removing the entry and waiting 5 seconds makes the next timer tick start
						// a fresh download.
						adSprites.Remove(ad.id);
						adTimer = 5f;
					}
					else
					{
						Texture2D adTexture = adw.www.texture;
						// Later Preload calls for the same URL then reach the cache branch instead
						// of the network.
						Meta.AddTextureToCache(adURL, adTexture, CacheExpiryMinutes);
						adSprites[ad.id] = new WWWSprite()
						{
							sprite = Sprite.Create(adTexture, new Rect (0, 0, adTexture.width, adTexture.height), Vector2.zero)
						};
					}
					adw.www.Dispose();
				}
				// adw is the copy read before the download finished and has no sprite, so nothing
				// is shown on this call; the new sprite appears on the next poll.
				changed |= HandlePreloadedSprite(adw, ad.id, show);
			}
			return changed;
        }

        /// <summary>
        /// Advances once per timer expiry, then keeps calling Preload every frame while adTimer
        /// stays at or below zero, until HandlePreloadedSprite shows the sprite and resets the
        /// timer to 30 seconds.
        /// </summary>
        public void Update()
        {
			if (adNext && ads != null && ads.Count > 0)
			{
				if ((adTimer -= Time.deltaTime) <= 0f)
				{
					if (0 != adStep)
					{
						if (adStep < 0)
						{
							// Wraps backwards. Example: index 0 with 3 ads becomes 2; the initial
							// -1 also wraps to the last ad.
							adIndex = (adIndex <= 0 ? ads.Count : adIndex) - 1;
						}
						else
						{
							adIndex = (adIndex + 1) % ads.Count;
						}
						adStep = 0;
					}

					int prev = adIndex;
					if (ads.Count > 0) { Preload(prev, true); }
					// Starts loading the following ad early so it is ready when the rotation
					// reaches it.
					if (ads.Count > 1) { Preload((prev + 1) % ads.Count, false); }
				}
			}
        }

        /// <summary>
        /// Requires adIndex to point at a valid ad, i.e. after the first advance. The ad counts as
        /// seen on every click; it is marked opened only when it has a "screen" action and has
        /// reached its timesToShow limit.
        /// </summary>
        public bool Click(out string act)
        {
            HouseAdDefinition ad = ads[adIndex];
            ad.MarkAsSeen();
            if (ad.actions.TryGetValue("screen", out act))
            {
                if (ad.timesToShow > 0 && ad.timesSeen >= ad.timesToShow)
                {
                    ad.MarkAsOpened();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Zeroing the timer makes the next Update move in direction d, which may be 1 or -1. With
        /// fewer than two ads the request is refused and the view snaps back.
        /// </summary>
        public bool Dismiss(int d)
        {
            if (ads.Count < 2) { return false; }
            adTimer = 0f;
            adStep  = d;
            return true;
        }
    }

    public class PromoBanner : MonoBehaviour, IEventSystemHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public delegate void ClickAction();
        public delegate bool DismissAction(int d);

        /// <summary>
        /// Drag length in pixels that counts as 1.0 in _dragDist.
        /// </summary>
        public float swipeDistance = 300f;
        public bool  swipeAway = true;

        public Image image;

        public ClickAction   onClick;
        public DismissAction onDismiss;

        public UISpotEffectOnCue onClickSpot;
        public UISpotEffectOnCue onDismissSpot;

        private Vector2 _dragStart;
        private float   _dragDist;
        private float   _dragTime;
        /// <summary>
        /// 1 while dragging, -1 while springing back after a rejected or too-short drag, 0
        /// otherwise.
        /// </summary>
        private int     _dragging;

        private float   _fadeTime = 0f;
        private int     _fading = 0; // -1 leaving, 1 showing, 0 stable

        /// <summary>
        /// Starts the new sprite fully transparent and sets _fading to 1 so Update fades it in,
        /// clearing any leftover drag offset.
        /// </summary>
        public void SetSprite(Sprite s)
        {
            image.sprite = s;
            image.color = new Color(1f, 1f, 1f, 0f);
			image.preserveAspect = true;
            image.enabled = true;

            _dragDist   = 0f;
            _dragTime   = 0f;
            _dragging   = 0;
            _fadeTime   = 0f;
            _fading     = 1;
        }

        public void OnBeginDrag(PointerEventData data)
        {
            _dragStart = data.position;
            _dragDist  = 0f;
            _dragging  = 1;
        }

        public void OnDrag(PointerEventData data)
        {
            // Normalised by swipeDistance, so half of swipeDistance gives 0.5; it can go past 1.
            _dragDist = (data.position - _dragStart).magnitude / swipeDistance;
        }

        public void OnEndDrag(PointerEventData data)
        {
            Vector2 dragEnd = data.position;
            float dragDeltaX = dragEnd.x - _dragStart.x;
            float dragDeltaY = dragEnd.y - _dragStart.y;

            // A swipe must reach a tenth of swipeDistance and be more horizontal than vertical.
            // Example: dx 100, dy 40 with swipeDistance 300 gives _dragDist about 0.36 and
            // qualifies.
            if (_dragDist >= 0.1f && Mathf.Abs(dragDeltaX) > Mathf.Abs(dragDeltaY))
            {
                _dragging = 0;
                _fading   = -1;

                if (onDismiss != null)
                {
                    // Swiping right (positive dx) asks for the previous ad (-1), swiping left asks
                    // for the next (1).
                    if (onDismiss(Mathf.RoundToInt(-Mathf.Sign(dragDeltaX))))
                    {
                        if (onDismissSpot != null) { onDismissSpot.Cue(); }
                    }
                    else
                    {
                        // A refused dismiss springs the banner back and fades it in again.
                        _dragging = -1;
                        _fading   =  1;
                    }
                }
            }
            else
            {
                _dragging = -1;
            }
        }

        public void OnPointerClick(PointerEventData data)
        {
            // Drags that moved a tenth of swipeDistance or more do not count as clicks.
            if (_dragDist < 0.1f)
            {
                if (onClickSpot != null) { onClickSpot.Cue(); }
                if (onClick != null) { onClick(); }
            }
        }

        /// <summary>
        /// _dragTime trails _dragDist, and it drives both the offset and the fade. Mathf.Lerp
        /// clamps its t, so values above 1 give the full offset.
        /// </summary>
        protected void Update()
        {
            if (_dragging < 0)
            {
                // Decays the drag toward zero when springing back and stops once it is close
                // enough.
                if (Mathf.Approximately(_dragDist = Mathf.Lerp(_dragDist, 0f, Time.deltaTime * 8f), 0f))
                {
                    _dragDist = 0f;
                    _dragging = 0;
                }
            }
            _dragTime = Mathf.Lerp(_dragTime, _dragDist, Time.deltaTime * 8f);

            if (swipeAway)
            {
                RectTransform tr = (RectTransform)transform;
                // Offsets the banner only vertically, by up to 16 times its own height at
                // _dragTime 1.
                tr.anchoredPosition = new Vector2(0f, Mathf.Lerp(0f, tr.sizeDelta.y * 16f, _dragTime));
            }
            if (_fading < 0) // Leaving
            {
                _fadeTime = Mathf.Lerp(_fadeTime, 0f, Time.deltaTime * 16f);
            }
            else if (_dragging > 0) // Being Dragged
            {
                // While dragging, the banner stays opaque until halfway and then fades. Example:
                // _dragTime 0.75 targets alpha 0.5, and 1.0 targets 0.
                _fadeTime = Mathf.Lerp(_fadeTime, 1f - Mathf.Max(0, (_dragTime - 0.5f) * 2), Time.deltaTime * 16f);
            }
            else if (_fading > 0) // Showing
            {
                _fadeTime = Mathf.Lerp(_fadeTime, 1f, Time.deltaTime * 4f);
            }

            image.color = new Color(1f, 1f, 1f, _fadeTime);
        }
    }

    public class Purchase : MonoBehaviour
    {
        public delegate void OnPurchaseComplete(bool cancelled);
        public delegate void OnPurchaseSelected(Constants.ProductBundle bundle);

        internal Constants.Commodity commodity;
        internal Constants.SalesGroup salesGroup;
        internal bool isBlackMarket;
        internal bool isBookieBet;
        internal int available;

        public Animator animator;
        public PriceOptionBtn[] priceButtons;

        private OnPurchaseComplete _onPurchaseComplete;
        private System.Action _onShown;
        private System.Action _onHidden;
        private OnPurchaseSelected _onPurchaseSelected;

        private bool transactionInProgress;
        private bool transactionSuccessful;

        private int _purchaseModal;
        private int _retailModal;

        private PriceOptionBtn _expensiveOption;

        public bool isShown { get; private set; }
        public bool isHiding { get; private set; }

        private static string GetText(string key)
        {
            return TextBible.instance.GetText("store_text", key);
        }

        /// <summary>
        /// The commodity, salesGroup, isBlackMarket and available fields must be set first, and
        /// salesGroup.offerings must hold at least one bundle. transactionSuccessful is cleared
        /// here only, so it carries over between purchases until the next Configure.
        /// </summary>
        public void Configure(OnPurchaseComplete onPurchaseComplete, System.Action onShown, System.Action onHidden, OnPurchaseSelected onPurchaseSelected)
        {
            _onPurchaseComplete = onPurchaseComplete;
            _onShown = onShown;
            _onHidden = onHidden;
            _onPurchaseSelected = onPurchaseSelected;

            this.isShown = false;
            this.transactionSuccessful = false;

            Constants.ProductBundle firstBundle = this.salesGroup.offerings[0];
            
            for (int i = 0; i < priceButtons.Length; ++i)
            {
                PriceOptionBtn priceOption = this.priceButtons[i];
                priceOption.gameObject.SetActive(false);
            }

            // A combo pack uses only the first button with the first bundle; otherwise each
            // offering gets a button, up to the number of buttons.
            if (firstBundle.category == Constants.BundleType.ComboPack)
            {
                PriceOptionBtn priceOption = this.priceButtons[0];
                priceOption.gameObject.SetActive(true);
                priceOption.Configure(this.commodity, firstBundle, this.isBlackMarket, OnPurchase);
            }
            else
            {
                for (int i = 0; i < priceButtons.Length && i < this.salesGroup.offerings.Count; ++i)
                {
                    Constants.ProductBundle bundle = this.salesGroup.offerings[i];
                    PriceOptionBtn priceOption = this.priceButtons[i];

                    priceOption.gameObject.SetActive(true);

                    int amount = bundle.GetQuantity(commodity);
                    bool inStock = amount <= this.available;

                    // Only black market offers can be out of stock; a bundle needing more than
                    // available disables its button.
                    priceOption.GetComponent<Button>().interactable = (this.isBlackMarket) ? inStock : true;
                    priceOption.Configure(this.commodity, bundle, this.isBlackMarket, OnPurchase);
                }
            }

            this.ShowPurchase();
        }

        bool CanAffordOption(PriceOptionBtn button)
        {
            Constants.ProductBundle bundle = button.bundle;
            bool sufficient = Constants.HasSufficientFundsFor(bundle, this.isBlackMarket ? Constants.PurchaseType.BlackMarket : Constants.PurchaseType.Default, Constants.NO_SALE);
            return sufficient;
        }

        /// <summary>
        /// The button stays disabled for the whole flow. If funds are short, a currency store opens
        /// and OnLeaveCurrencyStore retries. An external selection handler completes at once.
        /// Otherwise a spinner modal covers a direct purchase that ends in OnPurchaseCompleted.
        /// </summary>
        public void OnPurchase(PriceOptionBtn button)
        {
            if (this.transactionInProgress)
            {
                return;
            }

            EnablePriceButtons(false);

            _expensiveOption = null;
            Constants.ProductBundle bundle = button.bundle;
            bool sufficient = this.CanAffordOption(button);
            if (!sufficient)
            {
                _expensiveOption = button;
                // Only non-black-market cash bundles go to the cash store; everything else goes to
                // the gold store.
                if (!this.isBlackMarket && bundle.paymentModel == Constants.PaymentModel.Cash)
                {
                    Core.instance.ShowCashStore(GetText("INSUFFICIENT_CASH_MESSAGE"), OnLeaveCurrencyStore);
                }
                else
                {
                    Core.instance.ShowGoldStore(GetText("INSUFFICIENT_GOLD_MESSAGE"), OnLeaveCurrencyStore);
                }
            }
            else if (_onPurchaseSelected != null)
            {
                _onPurchaseSelected(bundle);
                // This path never sets transactionSuccessful, so the completion reports cancelled
                // unless an earlier purchase since Configure succeeded.
                OnRetailCompleted();
            }
            else
            {
                ModalParams modalParams = new ModalParams
                {
                    Type = ModalType.Status,
                    Features = ModalFeature.Spinner,
                    Title = GetText("PURCHASING"),
                    Message = GetText("PLEASE_WAIT")
                };

                Core.instance.ShowModal(out this._purchaseModal, modalParams);

                // Set before the buy call so repeated taps are ignored until OnPurchaseCompleted
                // clears it.
                transactionInProgress = true;
                PlayerProfile pp = PlayerProfile.instance;
                if (this.isBlackMarket)
                {
                    pp.BuyBlackMarketBundle(this.salesGroup, bundle, OnPurchaseCompleted);
                }
                else
                {
                    pp.BuyBundle(bundle, OnPurchaseCompleted);
                }
            }
        }
        
        /// <summary>
        /// Retries the same option after the currency store closes if it is now affordable;
        /// otherwise it just re-enables the buttons.
        /// </summary>
        private void OnLeaveCurrencyStore()
        {
            if (this.CanAffordOption(_expensiveOption))
            {
                this.OnPurchase(_expensiveOption);
            }
            else
            {
                this.EnablePriceButtons(true);
            }
        }

        /// <summary>
        /// Shared end point for the success, error-OK and external-selection paths; it dismisses
        /// any error modal and reports the result.
        /// </summary>
        private void OnRetailCompleted()
        {
            Core.instance.DismissModal(ref _retailModal);
            OnAcknowledgedRetailEnd(!transactionSuccessful);
        }

        private void OnAcknowledgedRetailEnd(bool cancelled)
        {
            EnablePriceButtons(true);
            if (_onPurchaseComplete != null)
            {
                _onPurchaseComplete(cancelled);
            }
        }

        private void OnPurchaseCompleted(string error, Constants.ProductBundle bundle, bool chatNotify)
        {
            transactionInProgress = false;
            
            Core.instance.DismissModal(ref this._purchaseModal);

            if (!string.IsNullOrEmpty(error))
            {
                ModalParams modalParams = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = TextBible.instance.GetText("general_text", "ERROR_TITLE"),
                    Message = error,
                    Features = ModalFeature.Ok,
                    OnPositveAction = OnRetailCompleted
                };

                // The OK button of the error modal leads to OnRetailCompleted, which reports
                // cancelled because transactionSuccessful stays unset.
                Core.instance.ShowModal(out this._retailModal, modalParams);
            }
            else
            {
                transactionSuccessful = true;
                OnRetailCompleted();
            }
        }

        private void EnablePriceButtons(bool enable)
        {
            for (int i = 0; i < priceButtons.Length; ++i)
            {
                PriceOptionBtn priceOption = this.priceButtons[i];
                priceOption.GetComponent<Button>().interactable = enable;
            }
        }

        /// <summary>
        /// isShown stays true through HidePurchase and clears only in OnHidden, so the flags
        /// distinguish shown, hiding and hidden.
        /// </summary>
        public void ShowPurchase()
        {
            this.isShown = true;
            this.isHiding = false;
            this.animator.SetBool("show", true);
        }

        public void OnShown()
        {
            if (_onShown != null)
            {
                _onShown();
            }
        }

        /// <summary>
        /// The buttons are re-enabled here, so a panel hidden mid-flow comes back usable.
        /// </summary>
        public void HidePurchase()
        {
            this.isHiding = true;
            this.animator.SetBool("show", false);
            EnablePriceButtons(true);
        }

        public void OnHidden()
        {
            this.isShown = false;
            this.isHiding = false;
            if (_onHidden != null)
            {
                _onHidden();
            }
        }
    }

    public class PurchaseHistory : UiScreen
    {
		public RectTransform _menuTransform;
		
		public Text PurchasedAmount;
        public Text FreeOfChargeAmount;
        public Text TotalAmount;

        private Animator _animator;

        public BoughtItemHistoryEntry HistoryEntryPrefab;
        public GameObject             HistoryContainer;

        protected override void Awake()
        {
			base.Awake();
            _animator = GetComponent<Animator>();
        }

        private bool _started;
        /// <summary>
        /// Refreshes once on the first frame. _started keeps OnEnable, which runs before Start on
        /// first activation, from refreshing too early.
        /// </summary>
        IEnumerator Start()
        {
            OnPlayerProfileUpdated(PlayerProfile.instance);
            _started = true;
            yield break;
        }

        void OnEnable()
        {
            if (_started)
            {
                this.OnPlayerProfileUpdated(PlayerProfile.instance);
            }
        }

        /// <summary>
        /// Rebuilds the screen from scratch: old rows are destroyed and one row is created per IAP
        /// history entry. Free gold is lifetime minus bought, e.g. 500 lifetime and 200 bought
        /// shows 300.
        /// </summary>
        public override void OnPlayerProfileUpdated(PlayerProfile pp)
        {
            if (null != pp)
            {
                foreach (Transform t in HistoryContainer.transform)
                {
                    // Unity's Destroy is deferred to the end of the frame, so the old rows are
                    // gone before the next frame draws, not immediately.
                    Destroy(t.gameObject);
                }

                long goldBought   = pp.stats.GetStat("goldBought");
                long goldLifetime = pp.stats.GetStat("goldLifetime");
                long goldOrganic  = goldLifetime - goldBought;

                PurchasedAmount.text = goldBought.ToString();
                FreeOfChargeAmount.text = goldOrganic.ToString();
                TotalAmount.text = goldLifetime.ToString();

                if (pp.IAPHistoryEntries != null)
                {
                    foreach (var item in pp.IAPHistoryEntries)
                    {
                        BoughtItemHistoryEntry entry = Instantiate(HistoryEntryPrefab);
                        PlayerProfile.IAPHistory hItem = item.Value;

                        // Passing false keeps the prefab's local layout instead of preserving its
                        // world position under the container.
                        entry.transform.SetParent(HistoryContainer.transform, false);
                        entry.Textfield.text = hItem.ReceiptName + "\n" + hItem.PurchaseDate.ToShortDateString() + " " + hItem.PurchaseDate.ToShortTimeString();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the speed from the screen state before starting the show or hide animation.
        /// </summary>
        protected override void PerformInvoke()
        {
            _animator.speed = state._mecanimSpeed;
            Show();
        }
        protected override void PerformDismiss()
        {
            _animator.speed = state._mecanimSpeed;
            Hide();
        }
        protected override void ResetDismissedComponents()
        {
            OnDismissed();
        }

        private void Show()
        {
            this._animator.SetBool(_animIdShow, true);
        }
        private void Hide()
        {
            this._animator.SetBool(_animIdShow, false);
        }
        public void OnClickBack()
        {
            Director.instance.OnClickBack();
        }
        /// <summary>
        /// Ends the hide and show transitions by handing over to the base screen's dismissed and
        /// invoked handling.
        /// </summary>
        public void OnHidden()
        {
            this.ResetDismissedComponents();
        }
        public void OnShown()
        {
            this.OnInvoked();
        }
    }
}
