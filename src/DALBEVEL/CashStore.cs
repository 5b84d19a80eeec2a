/*
 * Runs the screen that converts gold into cash. ShowCashStore lays out one CashProduct per SKU and
 * sets the show animation. Picking a product starts a purchase through PlayerProfile, or, when
 * gold is short, swaps to the gold store and retries on return. A successful purchase plays a
 * money spline and particles, after which OnMoneyDone refreshes the currency bar and hides the
 * store. Hiding only clears the animator flag; OnAnimationHide deactivates the object and calls
 * the leave callback.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL {
  public class CashStore : MonoBehaviour {
    public delegate void OnLeaveStore();
    public Animator mainAnimator;
    public GameObject content;
    public GameObject mainTitle;
    public Text caption;
    public CanvasGroup canvasGroup;

    [Header("splines")]
    public LinearSpline[] moneySpline;
    public ParticleSystem[] moneyParticle;

    private CashProduct _selectedProduct;
    private OnLeaveStore _onLeaveStore;
    private bool _showingError;
    /// <summary>
    /// Handle of the progress modal shown during a purchase, dismissed by reference when the
    /// purchase replies.
    /// </summary>
    private int _conversionModal;

    public bool attemptingPurchase { get; private set; }

    public bool isShowing {
      get { return gameObject.activeSelf; }
    }

    protected static string GetText(string key) {
      return TextBible.instance.GetText("store_text", key);
    }

    public void ShowCashStore(string contextMessage, OnLeaveStore onLeaveStore) {
      _onLeaveStore = onLeaveStore;

      // A context message replaces the main title; with no message the title shows and the caption
      // is hidden.
      bool haveMessage = !string.IsNullOrEmpty(contextMessage);
      mainTitle.SetActive(!haveMessage);
      caption.gameObject.SetActive(haveMessage);
      caption.text = contextMessage;

      gameObject.SetActive(true);
      mainAnimator.SetBool(@"show", true);

      UpdateContent();

      canvasGroup.interactable = true;
    }

    public void HideCashStore() {
      // Only an active store is hidden, so calls made while it is inactive do nothing.
      if (gameObject.activeSelf) {
        mainAnimator.SetBool(@"show", false);
        UpdateContent();
      }
    }

    public void OnAnimationShow() {
    }

    public void OnAnimationHide() {
      // Ends any currency-bar shake, including one started by OnMoneyDone just before the hide.
      Core.instance._navBars.AbortYourMoneyMaker();

      gameObject.SetActive(false);

      if (null != _onLeaveStore) {
        _onLeaveStore();
      }

      attemptingPurchase = false;
    }

    protected void UpdateContent() {
      int prefabCount = content.transform.childCount;
      List<Constants.CurrencySKU> skus = Constants.Currencies.CashSKUs;

      // Children and SKUs are paired by index up to the smaller count; surplus children are hidden
      // at the end.
      int skuCount = Mathf.Min(skus.Count, prefabCount);
      int iSku = 0;

      float bestExchangeRate = float.MinValue;
      CashProduct bestExchangeRateProduct = null;
      float lowestPrice = float.MaxValue;
      CashProduct lowestPriceProduct = null;
      for (; iSku < skuCount; ++iSku) {
        // Fetch each product and configure it.
        CashProduct cp = content.transform.GetChild(iSku).GetComponent<CashProduct>();
        Constants.CurrencySKU sku = skus[iSku];
        cp.Configure(sku, iSku, OnProductSelected);
        cp.SetPopular(sku.productID == Constants.GameGlobals.cashMostPopularSKU);
        cp.SetBestValue(false);
        cp.SetDiscount(false, 0f);

        // Strict comparisons keep the first of equal rates or equal prices.
        if (cp.ExchangeRate > bestExchangeRate) {
          bestExchangeRate = cp.ExchangeRate;
          bestExchangeRateProduct = cp;
        }

        if (lowestPrice > cp.Price) {
          lowestPrice = cp.Price;
          lowestPriceProduct = cp;
        }
      }

      bestExchangeRateProduct.SetBestValue(true);

      // Now work out the discounts.
      float baseCash = lowestPriceProduct.sku.amount;
      float basePrice = lowestPriceProduct.Price;
      for (int i = 0; i < skuCount; ++i) {
        var cp = content.transform.GetChild(i).GetComponent<CashProduct>();
        if (lowestPriceProduct != cp) {
          // Calculate the equivalent price based on the base.
          float altPrice = (cp.sku.amount / baseCash) * basePrice;
          // Each discount compares a product's price with the cheapest product's price per unit of
          // cash, scaled to this amount. If the cheapest gives 100 cash for 1 and another gives
          // 1000 cash for 8, the equivalent price is 10 and the discount is 20 percent.
          float dPercent = 100 * (1 - (cp.Price / altPrice));
          cp.SetDiscount(true, dPercent);
        }
      }

      // And hide any extras.
      while (iSku < prefabCount) {
        content.transform.GetChild(iSku++).gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// Only one product is highlighted at a time, and selecting one starts the purchase
    /// immediately.
    /// </summary>
    public void OnProductSelected(CashProduct cashProduct) {
      if (null != _selectedProduct) {
        _selectedProduct.SetSelected(false);
      }

      _selectedProduct = cashProduct;
      cashProduct.SetSelected(true);

      AttemptPurchase();
    }

    private bool CanAffordProduct() {
      PlayerProfile ps = PlayerProfile.instance;
      // Affordability compares the player's gold with the bundle's base cost.
      return ps.gold >= _selectedProduct.bundle.baseCost;
    }

    public void AttemptPurchase() {
      if (CanAffordProduct()) {
        var modal = new ModalParams();
        modal.Type = ModalType.Message;
        modal.Title = GetText("CONVERT");
        modal.Message = GetText("CONVERTING");
        Core.instance.ShowSmallModal(out _conversionModal, modal);

        attemptingPurchase = true;
        // The reply dismisses the progress modal and clears attemptingPurchase before branching,
        // so both happen on success and on failure.
        PlayerProfile.instance.BuyBundle(_selectedProduct.bundle, delegate (string error, Constants.ProductBundle retBundle, bool chatNotify) {
          Core.instance.DismissSmallModal(ref _conversionModal);
          attemptingPurchase = false;

          if (string.IsNullOrEmpty(error)) {
            StartMoney();
          }
          else {
            ModalParams mp = new ModalParams();
            mp.Type = ModalType.Error;
            mp.Title = TextBible.instance.GetText("general_text", "ERROR_TITLE");
            mp.Message = GetText("ERROR_SOURCE_PURCHASE");
            mp.Features = ModalFeature.Ok;
            // Acknowledging the error closes the store.
            mp.OnPositveAction = HideCashStore;

            int modalID;
            Core.instance.ShowModal(out modalID, mp);
          }
        });
      }
      else {
        // With too little gold, this store hides and the gold store opens; OnLeaveGoldStore brings
        // this store back.
        HideCashStore();
        Core.instance.ShowGoldStore(GetText("INSUFFICIENT_GOLD_MESSAGE"), OnLeaveGoldStore);
      }
    }

    private void OnLeaveGoldStore() {
      // Reopens like ShowCashStore but keeps the earlier caption and leave callback. The selected
      // product is kept, so the purchase is retried only if the player's gold now covers it.
      gameObject.SetActive(true);
      mainAnimator.SetBool(@"show", true);
      UpdateContent();

      canvasGroup.interactable = true;

      // Attempt purchase if we can now afford it.
      if (CanAffordProduct()) {
        AttemptPurchase();
      }
    }

    private void Update() {
      // Escape closes the store unless an error is flagged.
      if (!_showingError && Input.GetKeyDown(KeyCode.Escape)) {
        HideCashStore();
      }
    }

    private void OnAcknowledgeError() {
      _showingError = false;
      HideCashStore();
    }

    public void StartMoney() {
      int index = _selectedProduct.index;
      // Out-of-range indices use the last spline: with six products and four splines, index 5 uses
      // spline 3. OnMoneyDone clamps the same way, so it stops the same effect.
      if (index < 0 || index >= moneySpline.Length)
        index = moneySpline.Length - 1;

      moneySpline[index].Reset();
      moneySpline[index].Go();
      moneyParticle[index].Play();
      var emmi = moneyParticle[index].emission;
      emmi.enabled = true;

      // Interaction stays off until the store is shown again.
      canvasGroup.interactable = false;
    }

    public void OnMoneyDone() {
      int index = _selectedProduct.index;
      if (index < 0 || index >= moneySpline.Length)
        index = moneySpline.Length - 1;

      var emmi = moneyParticle[index].emission;
      emmi.enabled = false;
      moneySpline[index].Reset();
      
      Core.instance._navBars.UpdateCurrency(true);
      Core.instance._navBars.ShakeYourMoneyMaker(true);
      HideCashStore();
    }

  }
}
