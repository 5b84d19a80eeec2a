/*
 * Runs a gold store panel: GoldProduct holds one purchasable gold SKU slot and reports taps
 * through a delegate, and GoldStore fills those slots from the validated SKU list, marks the best
 * exchange rate, and shows discounts measured against the cheapest pack. Taps lead to a purchase
 * through PlayerProfile, and a separate rewarded-ad path grants free gold. ShowGoldStore must run
 * first because it stores the ad service and the leave callback that the later steps use. A
 * successful purchase or ad reward plays a spline and particle effect through StartGold, and
 * OnGoldDone ends it. Hiding only starts the animator's hide state, and OnAnimationHide then
 * deactivates the object and calls the leave callback. The flags watchingVideo, watchedVideo and
 * abortCallback are shared across these callbacks and decide whether hiding or product taps go
 * through and which spline plays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	/// <summary>
	/// One store slot; its sku, Price, ExchangeRate and the popular, best-value, discount and
	/// selected markers come from the CurrencyProduct base.
	/// </summary>
	public class GoldProduct : CurrencyProduct
	{
        /// <summary>
        /// Shows the SKU's price string exactly as supplied, while Price holds its numeric amount.
        /// </summary>
        public Text dollarValue;
        /// <summary>
        /// Position of this slot in GoldStore.products, set on each Configure; StartGold and
        /// OnGoldDone use it to pick the matching spline and particle pair.
        /// </summary>
        public int index { get; private set; }


        private OnProductClicked _onProductClicked;

		/// <summary>
		/// The base Configure(sku) runs first so the base holds the SKU; the handler is stored so
		/// that OnClick can report back to the store.
		/// </summary>
		public void Configure(Constants.CurrencySKU sku, int index, OnProductClicked onProductClicked)
		{
            this.index = index;
            Configure(sku);
            _onProductClicked = onProductClicked;
            goldValue.text = Constants.FormatCurrency(sku.amount);
			dollarValue.text = sku.price;
            this.Price = (float) sku.priceAmount;
            // Gold per unit of price, e.g. 500 gold at 4.99 gives about 100.2; a zero or negative
            // price falls back to 1 so that there is no division by zero.
            if (0f < this.Price) this.ExchangeRate = sku.amount / this.Price;
			else this.ExchangeRate = 1f;

		}

		/// <summary>
		/// Passes this slot to the handler given in Configure, and does nothing if no handler was
		/// given.
		/// </summary>
		public void OnClick()
        {
            if (_onProductClicked != null) _onProductClicked(this);
        }

		public delegate void OnProductClicked(GoldProduct cp);
    }

    public class GoldStore : MonoBehaviour
    {
        public delegate void OnLeaveStore();

        private const Ads.AdType        AdTypeFreeGold = Ads.AdType.Rewarded;
        public Animator                 mainAnimator;
        public GameObject               mainTitle;
        public Text                     caption;
		public CanvasGroup				canvasGroup;

		/// <summary>
		/// Slots are filled in order from the gold SKU list, and slots beyond the SKU count are
		/// hidden.
		/// </summary>
		public GoldProduct[]			products;


        public Animator 		        freeGoldAnimator;

		[Header("splines")]
		public LinearSpline[]			goldSpline;
		public ParticleSystem[]			goldParticle;

		/// <summary>
		/// Set by OnProductSelected; AttemptPurchase, and StartGold and OnGoldDone on the purchase
		/// path, read it without a null check.
		/// </summary>
		private GoldProduct	            _selectedProduct;
        private OnLeaveStore            _onLeaveStore;
        /// <summary>
        /// True while the purchase error modal is open, so that Escape in Update does not hide the
        /// store behind it.
        /// </summary>
        private bool                    _showingError = false;
        private Ads.IAdService          _adService;
        /// <summary>
        /// Set when the ad reports RewardResultComplete; it routes OnRewardedAdState to the reward
        /// request and makes StartGold and OnGoldDone use the last spline.
        /// </summary>
        private bool                    watchedVideo = false;
        /// <summary>
        /// True from OnTapFreeGold until the ad reports completion, hide or failure; while set,
        /// HideGoldStore and OnProductSelected do nothing.
        /// </summary>
        private bool                    watchingVideo = false;
        /// <summary>
        /// Set by HideGoldStore(true) so that OnAnimationHide skips the leave callback;
        /// ShowGoldStore clears it.
        /// </summary>
        private bool                    abortCallback = false;

        /// <summary>
        /// True from the BuyCurrency call until its result callback runs.
        /// </summary>
        public bool attemptingPurchase { get; private set; }

        /// <summary>
        /// Follows activeSelf, so it stays true during the hide animation until OnAnimationHide
        /// deactivates the object.
        /// </summary>
        public bool isShowing { get { return gameObject.activeSelf; } }

        protected static string GetText(string key)
        {
            return TextBible.instance.GetText("store_text", key);
        }

        /// <summary>
        /// A null or empty contextMessage counts as opened by the user and shows the main title;
        /// otherwise the caption shows the message instead. With no ad service the free-gold button
        /// is hidden here; with one, UpdateContent requests an ad and may show the button.
        /// </summary>
        public void ShowGoldStore(string contextMessage, Ads.IAdService adService, OnLeaveStore onLeaveStore)
        {
            _adService = adService;
            _onLeaveStore = onLeaveStore;
            bool byUser = string.IsNullOrEmpty(contextMessage) ;
            mainTitle.SetActive(byUser);
            caption.gameObject.SetActive(!byUser);
            caption.text = contextMessage;
            gameObject.SetActive(true);
          	mainAnimator.SetBool("show", true);
         
            if(_adService == null) 	freeGoldAnimator.SetBool("show", false);
         
            UpdateContent();
            // These resets come after UpdateContent, so the store always opens interactable, with
            // no video in progress and with the leave callback enabled.
            watchedVideo = false;
            watchingVideo = false;
            canvasGroup.interactable = true;
            abortCallback = false;
        }
        /// <summary>
        /// Ignored while the store is inactive or a video is playing. This only starts the hide
        /// animation; deactivation and the leave callback follow in OnAnimationHide. Passing abort
        /// true suppresses that callback.
        /// </summary>
        public void HideGoldStore(bool abort = false)
        {
            if(gameObject.activeSelf && !watchingVideo)
            {
                mainAnimator.SetBool("show", false);
            	freeGoldAnimator.SetBool("show", false);
                // Refreshes the slots again, which also re-requests an ad when an ad service is
                // set.
                UpdateContent();
                abortCallback = abort;
            }
        }

        public void OnAnimationShow()
        {

        }

        /// <summary>
        /// Runs when the hide animation finishes. It deactivates the store and then calls the leave
        /// callback once, unless HideGoldStore was called with abort.
        /// </summary>
        public void OnAnimationHide()
        {
            Core.instance._navBars.AbortYourMoneyMaker();

            gameObject.SetActive(false);
            if (_onLeaveStore!=null && !abortCallback) _onLeaveStore();
        }
        
        /// <summary>
        /// Pairs products[i] with goldSKUs[i] for the shorter of the two lengths, hides unvalidated
        /// or surplus slots, marks the highest ExchangeRate as best value, and sets discounts
        /// against the lowest-priced slot. It ends by requesting a rewarded ad, whose result may
        /// show the free-gold button.
        /// </summary>
        protected void UpdateContent()
        { 
			int productCount = products.Length;  
            List<Constants.CurrencySKU> goldSKUs = Constants.Currencies.GoldSKUs;

            int numProducts = Mathf.Min(goldSKUs.Count, productCount);
            int productIndex = 0;
            float bestValue = float.MinValue;
            float worthValue = float.MaxValue;
            GoldProduct bestProduct = null;
            GoldProduct worthProduct = null;

            // Only the slot whose SKU is this same object gets the popular marker.
            Constants.CurrencySKU mostPopular = Constants.Currencies.FindGoldSKUBySuffix(Constants.GameGlobals.goldMostPopularSKU);
            
            while(productIndex < numProducts)
            {
                GoldProduct currentProduct = products[productIndex];
                Constants.CurrencySKU sku = goldSKUs[productIndex];

                // The index is incremented in the same statement because continue skips the
                // increment at the end of the loop.
                if(!sku.Validated)
                {
                    products[productIndex++].gameObject.SetActive(false);
                    continue;
                }
                
				products[productIndex].gameObject.SetActive(true);
                currentProduct.Configure(sku, productIndex, OnProductSelected );
                currentProduct.SetPopular(sku == mostPopular);
				// Best-value and discount markers are cleared on every slot first, so a refresh
				// leaves no stale marks.
				currentProduct.SetBestValue(false);
                currentProduct.SetDiscount(false, 0.0f);

                // The strict comparison keeps the first slot when several share the top rate.
                if (bestValue < currentProduct.ExchangeRate)
                {
                    bestValue = currentProduct.ExchangeRate;
                    bestProduct = currentProduct;
                }
                // The lowest-priced validated slot becomes the base for discounts; ties keep the
                // first one.
                if (worthValue > currentProduct.Price)
                {
                    worthValue = currentProduct.Price;
                    worthProduct = currentProduct;
                }
    
                productIndex++;
            }

            if (bestProduct != null) bestProduct.SetBestValue(true);

            // Discount compares each price with the base price scaled by gold amount, e.g. base
            // 100 gold for 1.00 and a 600 gold pack at 4.99 give an estimate of 6.00 and a
            // discount of about 16.8. A pack that costs more per gold gets a negative value, which
            // is passed on as it is.
            if (worthProduct != null)
            {
                float baseGoldAmount = (float) worthProduct.sku.amount;
                float baseGoldPrice = worthProduct.Price;

                for (int i = 0; i < numProducts; i++)
                {
                    GoldProduct product = products[i];

                    if (worthProduct == product) continue;
                    // Skips slots hidden in the loop above, whose SKU is missing or not validated.
                    if (product.sku == null) continue;
                    if (!product.sku.Validated) continue;

                    float estimatedPrice = (((float) product.sku.amount) / baseGoldAmount) * baseGoldPrice;
                    float discount = 100.0f * (1.0f - ((float) product.Price) / estimatedPrice);

                    product.SetDiscount(true, discount);
                }
            }
            
            // At this point productIndex equals numProducts, so this hides every slot that has no
            // SKU.
            while(productIndex < productCount)
            {
                products[productIndex++].gameObject.SetActive(false);
            }

            // Ask for an ad
            if(_adService != null)
                _adService.TryCreateAd(Ads.AdType.Rewarded, "ad_freeGold_rewarded",OnResolveAdvertising);
        }

        /// <summary>
        /// Only an available ad leads to asking PlayerProfile whether a rewarded ad may be shown;
        /// OnClearedToShowAd then shows or hides the free-gold button.
        /// </summary>
        private void OnResolveAdvertising(Ads.AdType type, string tag, bool available)
        {
            if (available)
                PlayerProfile.instance.RequestShowRewardedAd("goldStore", OnClearedToShowAd);
        }

        private void OnClearedToShowAd(bool cleared)
        {
            freeGoldAnimator.SetBool("show", cleared);
        }

        /// <summary>
        /// Ignored during a video. Clearing watchedVideo makes StartGold use this slot's spline,
        /// and the purchase begins straight away, without a confirm step.
        /// </summary>
        public void OnProductSelected(GoldProduct goldProduct)
        {
            if (watchingVideo) return;

            if(_selectedProduct != null)
            {
                _selectedProduct.SetSelected(false);
            }
            _selectedProduct = goldProduct;

            goldProduct.SetSelected(true);
            watchedVideo = false;

            AttemptPurchase();
        }
        
		/// <summary>
		/// Shows a please-wait modal whose id the callback captures so that it can dismiss it. On
		/// success the gold animation starts; if the user cancels, the store hides; on any other
		/// error an error modal is shown, and acknowledging it hides the store.
		/// </summary>
		public void AttemptPurchase()
		{
            int modalID;
            ModalParams modal = new ModalParams();
            modal.Type = ModalType.Message;
            modal.Features = ModalFeature.TitlePleaseWait;
            modal.Message = TextBible.instance.GetText("general_text", "COMMUNICATING");
            Core.instance.ShowSmallModal(out modalID, modal);
            
            attemptingPurchase = true;

            PlayerProfile.instance.BuyCurrency(_selectedProduct.sku, 
                delegate (Constants.CurrencySKU commodity, bool userCancelled, string error)
			    {
				    Core.instance.DismissSmallModal(ref modalID);
                    attemptingPurchase = false;
            
					// Success needs both no error text and no cancellation; cancellation is
					// checked before the error text.
					if (string.IsNullOrEmpty(error) && !userCancelled)
					{
                        StartGold();
					}
					else if (userCancelled)
					{
                        HideGoldStore();
					}
				    else
				    {
                        int smallModal;
                        ModalParams modalParams = new ModalParams();
					    modalParams.Type = ModalType.Error;
					    modalParams.Title    = TextBible.instance.GetText("general_text", "ERROR_TITLE");
                        modalParams.Message  = TextBible.instance.GetText("store_text", "ERROR_SOURCE_PURCHASE");
					    modalParams.Features = ModalFeature.Ok;
					    modalParams.OnPositveAction = () => { OnAcknowledgeError(); };
					    Core.instance.ShowModal(out smallModal, modalParams);
                        // This blocks Escape until OnAcknowledgeError clears it.
                        _showingError = true;
                    }
				} );

		}

        /// <summary>
        /// Escape, which is the back key on Android, closes the store unless the error modal is
        /// open.
        /// </summary>
        void Update()
        {

            if (!_showingError && Input.GetKeyDown(KeyCode.Escape))
            {
                HideGoldStore();
            }
        }

        private void OnAcknowledgeError()
        {
            _showingError = false;
            HideGoldStore();
        }
        
        /// <summary>
        /// The ad state handler is subscribed before showing the ad so that no state change is
        /// missed; it is removed later on the reward path or through the retry modal. The free-gold
        /// button is hidden even when there is no ad service.
        /// </summary>
        public void OnTapFreeGold()
        {
            if(_adService != null)
            {
                watchedVideo = false;
                watchingVideo = true;
                _adService.OnRewardedAdState += OnRewardedAdState;
                _adService.ShowRewardedAd("ad_freeGold_rewarded");
            }
            freeGoldAnimator.SetBool("show", false);
        }
        
        /// <summary>
        /// Runs after an ad closed without a reward. If another ad is available, an error modal
        /// offers a retry: OK shows the ad again and keeps the subscription, and refuse removes it.
        /// If none is available, a no-retry message is shown and the subscription is removed.
        /// </summary>
        private void OnResolveRetryAdvertising(Ads.AdType type, string tag, bool available)
        {
            if (available)
            {
                ModalParams modal = new ModalParams();
                modal.Type = ModalType.Error;
                modal.Title = GetText("VIDEO_AD_ERROR_TITLE");

                if (available)
                {
                    modal.Message = GetText("VIDEO_AD_ERROR_MESSAGE_RETRY");
                    modal.Features = ModalFeature.Ok | ModalFeature.Refuse;
                    modal.OnPositveAction = () =>
                    {
                        _adService.ShowRewardedAd("ad_freeGold_rewarded");
                    };
                    modal.OnNegativeAction = () => { _adService.OnRewardedAdState -= OnRewardedAdState; };
                }
                else
                {
                    modal.Message = GetText("VIDEO_AD_ERROR_MESSAGE_NO_RETRY");
                    modal.Features = ModalFeature.Ok;
                    modal.OnPositveAction = () => { _adService.OnRewardedAdState -= OnRewardedAdState; };
                }

                int myModalId;
                Core.instance.ShowModal(out myModalId, modal);
            }
            else
            {
                int modalId;
                ModalParams modal = new ModalParams();
                modal.Type = ModalType.Error;
                modal.Title = GetText("VIDEO_AD_ERROR_TITLE");
                modal.Message = GetText("VIDEO_AD_ERROR_MESSAGE_NO_RETRY");
                modal.Features = ModalFeature.Ok;
                Core.instance.ShowModal(out modalId, modal);
                _adService.OnRewardedAdState -= OnRewardedAdState;
            }
        }

        /// <summary>
        /// RewardResultComplete arrives before Hide and sets watchedVideo. On Hide or Failed, a
        /// watched video leads to requesting free gold, and an unwatched one checks for another ad
        /// and moves to the retry flow. In both cases watchingVideo is cleared afterwards.
        /// </summary>
        void OnRewardedAdState(Ads.AdState state, string adTag)
        {
            switch (state)
            {
                case Ads.AdState.Hide:
                case Ads.AdState.Failed:
                    {
                        if (watchedVideo) //success!
                        {
                            int modalId;
                            ModalParams modal = new ModalParams();
                            modal.Type = ModalType.Message;
                            modal.Features = ModalFeature.TitlePleaseWait;
                            modal.Message = TextBible.instance.GetText("general_text", "COMMUNICATING");
                            Core.instance.ShowModal(out modalId, modal);

                            // The unsubscribe below runs right after this request is issued, not
                            // when its reply comes.
                            PlayerProfile.instance.RequestFreeGold("ad_freeGold_rewarded", 
                                delegate(string error, int amount)
                                {
                                    Core.instance.DismissModal(ref modalId);

                                    // On error, acknowledging the modal refreshes the store. A
                                    // reply with no error and an amount of zero shows nothing.
                                    if (!string.IsNullOrEmpty(error))
                                    {
                                        int errorModalId;
                                        ModalParams errorModal = new ModalParams();
                                        errorModal.Type = ModalType.Error;
                                        errorModal.Title = GetText("VIDEO_AD_GET_REWARD_ERROR_TITLE");
                                        errorModal.Message = GetText("VIDEO_AD_GET_REWARD_ERROR_MESSAGE");
                                        errorModal.Features = ModalFeature.Ok;
                                        errorModal.OnPositveAction = () => { UpdateContent(); };
                                        Core.instance.ShowModal(out errorModalId, errorModal);
                                    }
                                    else
                                    {
                                        if (amount > 0)  
                                        {
                                            int goldStoreModalID;
                                            ModalParams goldStoreModal = new ModalParams();
                                            goldStoreModal.Type = ModalType.Message;
                                            goldStoreModal.Title = GetText("VIDEO_AD_FOR_GOLD_SUCCESS_TITLE");
                                            goldStoreModal.Message = string.Format(GetText("VIDEO_AD_FOR_GOLD_SUCCESS_MESSAGE"), amount);
                                            goldStoreModal.Features = ModalFeature.Ok;
                                            // watchedVideo is still true here, so StartGold uses
                                            // the last spline; StartGold disables the canvas
                                            // group, and the next line re-enables it so the store
                                            // stays usable.
                                            goldStoreModal.OnPositveAction = () => 
                                            {
                                                StartGold();
                                                canvasGroup.interactable = true;
                                                UpdateContent();
                                            };
                                            Core.instance.ShowModal(out goldStoreModalID, goldStoreModal);
                                        }
                                    }
                                });
                            _adService.OnRewardedAdState -= OnRewardedAdState;
                        }
                        else
                        {
                            // Without an ad service the retry handler is called directly with
                            // available set to false, which shows the no-retry message.
                            if(_adService != null)
                                _adService.TryCreateAd(Ads.AdType.Rewarded, "ad_freeGold_rewarded", OnResolveRetryAdvertising);
                            else
                                OnResolveRetryAdvertising(Ads.AdType.Rewarded, "ad_freeGold_rewarded", false);
                        }
                        watchingVideo = false;
                    }
                    break;
                case Ads.AdState.RewardResultComplete:
                    watchedVideo = true;
                    watchingVideo = false;
                    break;
            }
        }

		/// <summary>
		/// Picks the spline index: the last one for an ad reward, otherwise the selected slot's
		/// index; an out-of-range value becomes the last one, e.g. with 3 splines an index of 5
		/// becomes 2. On the purchase path this needs _selectedProduct to be set.
		/// </summary>
		public void StartGold()
		{
            int spIndex = (watchedVideo)?goldSpline.Length-1:_selectedProduct.index;
            if(spIndex < 0 || spIndex >= goldSpline.Length) spIndex = goldSpline.Length-1;

			goldSpline[spIndex].Reset();
			goldSpline[spIndex].Go();
			goldParticle[spIndex].Play();
			var emission = goldParticle[spIndex].emission;
			emission.enabled = true;

			//hide cancel Buthon
			canvasGroup.interactable = false;

		}
	
		/// <summary>
		/// Repeats StartGold's index choice, so watchedVideo must not change between the two calls
		/// or a different spline and particle would be stopped. It refreshes the currency display
		/// and hides the store only after a purchase.
		/// </summary>
		public void  OnGoldDone()
		{
            int spIndex = (watchedVideo)?goldSpline.Length-1:_selectedProduct.index;
            if(spIndex < 0 || spIndex >= goldSpline.Length) spIndex = goldSpline.Length-1;
            
			var emission = goldParticle[spIndex].emission;
			emission.enabled = false;
			goldSpline[spIndex].Reset();
			Core.instance._navBars.UpdateCurrency(true);
			Core.instance._navBars.ShakeYourMoneyMaker(false);
            if (!watchedVideo)
            {
                HideGoldStore();
            }
        }

    }
}
