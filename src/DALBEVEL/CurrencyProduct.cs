/*
 * Base for a store entry that sells currency. A subclass calls Configure with a SKU, which records
 * it, hides the selection marker, fills title and description and requests the icon sprite, which
 * is assigned whenever the load callback fires. The Set methods toggle optional badge objects and
 * skip any left unassigned; Price and ExchangeRate can only be set by subclasses.
 */
using UnityEngine;

namespace DALBEVEL {
    public abstract class CurrencyProduct : MonoBehaviour {

        public Constants.CurrencySKU sku {
            get;
            private set;
        }

        public float Price {
            get;
            protected set;
        }

        public float ExchangeRate {
            get;
            protected set;
        }

        public UnityEngine.UI.Text title;
        public UnityEngine.UI.Text description;
        public UnityEngine.UI.Text goldValue;
        public UnityEngine.UI.Image icon;

        public GameObject selected;
        public GameObject popularItem;
        public GameObject bestValueItem;

        public GameObject discountRoot;
        public UnityEngine.UI.Text discountText;

        protected void Configure(Constants.CurrencySKU sku) {

            this.sku = sku;

            if(null != selected) {
                selected.SetActive(false);
            }

            // Unlike the badge objects, title and description are used without a null check, so
            // both must be assigned before Configure.
            title.text = sku.humanReadableID;
            description.text = sku.description;
            
            Core.instance.LoadSprite(sku.iconName, (sname, sprite) => {
                icon.sprite = sprite;
            });
        }

        public void SetSelected(bool isSelected) {
            if(null != selected) {
                selected.SetActive(isSelected);
            }
        }

        public void SetPopular(bool isPopular) {
            if ( null != popularItem ) {
                popularItem.SetActive( isPopular );
            }
        }

        public void SetBestValue(bool isBestValue) {
            if ( null != bestValueItem ) {
                bestValueItem.SetActive( isBestValue );
            }
        }

        public void SetDiscount(bool visible, float percentage) {
            if(null != discountRoot) {
                discountRoot.SetActive(visible);

                if(visible && null != discountText) {

                    // Rounded to a whole number before it goes into the localized format, e.g.
                    // 14.6 shows as 15.
                    int intPercent = Mathf.RoundToInt(percentage);
                    string discountFormat = TextBible.instance.GetText(  "store_text", "CURRENCY_DISCOUNT_FMT" );
                    discountText.text = string.Format(discountFormat, intPercent);
                }
            }
        }
    }
}
