/*
 * One cash bundle in the cash store. It shows its gold price and cash amount, and reports clicks
 * to the store through the callback given to Configure.
 */
using UnityEngine.UI;

namespace DALBEVEL {
  public class CashProduct : CurrencyProduct {
    public delegate void OnProductClicked(CashProduct cp);
    public Text cashValue;

    private Constants.ProductBundle _bundle;
    private OnProductClicked _onProductClicked;

    public Constants.ProductBundle bundle {
      get { return _bundle; }
    }

    public int index {
      get; private set;
    }

    public void Configure(Constants.CurrencySKU sku, int index, OnProductClicked onProductClicked) {
      Configure(sku);

      this.index = index;
      // The price and the gold text come from the bundle looked up by the SKU's product ID.
      _bundle = Constants.FetchBundle(sku.productID);
      _onProductClicked = onProductClicked;

      goldValue.text = _bundle.CreatePricingString(false, 1, 0f);
      cashValue.text = Constants.FormatCurrency(sku.amount);

      Price = _bundle.baseCost;
      // The exchange rate is cash per unit of price: 1000 cash for 10 gives 100. CashStore marks
      // the highest rate as best value.
      ExchangeRate = sku.amount / Price;
    }

    public void OnClick() {
      if (null != _onProductClicked) {
        _onProductClicked(this);
      }
    }
  }
}
