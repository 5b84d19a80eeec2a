/*
 * Sets up one price button from a product bundle: price text, either the cash or the gold symbol,
 * and a quantity label. When clicked, the button passes itself to the stored callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class PriceOptionBtn : MonoBehaviour
    {
        public delegate void OnPurchase(PriceOptionBtn button);

        public Text             quantity;
        public Text             price;
        public Image            cashSymbol;
        public Image            goldSymbol;

        private OnPurchase      _onPurchase;

        public Constants.ProductBundle bundle
        {
            get;
            private set;
        }

        // NOTE: Commodity can be null! Specified null means purchasing 1 only
        public void Configure(Constants.Commodity commodity, Constants.ProductBundle bundle, bool isBlackMarket, OnPurchase onPurchase)
        {
            this.bundle = bundle;
            _onPurchase = onPurchase;

            // Without a commodity, the label is built from the ITEM_MULT_FMT text with a count of
            // 1; with one, the bundle's multiplicity string fills it further down instead.
            if (null == commodity)
            {
                string key = TextBible.instance.GetText("general_text", "ITEM_MULT_FMT");
                quantity.text = String.Format(key, 1);
            }
            // Exactly one symbol is active: cash for cash purchases, gold otherwise.
            bool isCashProduct = bundle.IsCashPurchase();
            cashSymbol.gameObject.SetActive(isCashProduct);
            goldSymbol.gameObject.SetActive(!isCashProduct);

            price.text = bundle.CreatePricingString(isBlackMarket, 1, 0f);

            if (null != commodity)
            {
                quantity.text = bundle.CreateMultiplicityString(commodity);
            }
        }

        public void OnClick()
        {
            if (_onPurchase != null)
            {
                _onPurchase(this);
            }
        }
    }

} // namespace FE
