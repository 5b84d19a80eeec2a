/*
 * Drives one purchasable gold-pack tile. Configure copies a currency SKU's description, icon,
 * amount and price into the labels and rebuilds the tile's bonus bundle. Clicks on the tile are
 * passed to the describe and buy callbacks given to Configure, so the owning store decides what
 * happens. The bonus area has a single mask header that is reused in place, plus a layout filled
 * with copies of an item template, and it is cleared on every Configure.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace DALBEVEL
{
	public class IAPProduct : MonoBehaviour
	{
		public string _productIdentifier;

		public Text _realWorldPriceLabel;
		public Text _goldQuantity;
		public Text _description;
		public Image _productImage;

		public Transform _bonusBundleRoot;
		public Transform _bonusItemLayout;
		public Button _buyButton;
		public IAPItem _maskItem;
		public IAPItem _itemTemplate;
		public GameObject _popularLabel;

		public Transform _effectOrigin;

		/// <summary>
		/// Set by Configure and null on a tile that has never been configured; the store reads this
		/// to hide unused tiles.
		/// </summary>
		internal Constants.CurrencySKU SKU { get; private set; }
		internal bool Popular { get; private set; }

		Action<IAPProduct> _onProductDescribe;
		Action<IAPProduct> _onProductBuy;

		public void Configure(Constants.CurrencySKU sku, bool isPopular, Action<IAPProduct> onProductDescribe, Action<IAPProduct> onProductBuy)
		{
			SKU = sku;
			Popular = isPopular;

			_popularLabel.SetActive(isPopular);

			_onProductDescribe = onProductDescribe;
			_onProductBuy = onProductBuy;

			_description.text = sku.description;
			// The icon is assigned in the loader's callback rather than on this line.
			Core.instance.LoadSprite(sku.iconName, (string sname, Sprite sprite) => {
				_productImage.sprite = sprite;
			} );

			_goldQuantity.text = sku.amount.ToString();

			_realWorldPriceLabel.text = sku.price;

			ConfigureBonusBundle(sku);
		}

		public void EnableBuyButton(bool interactive)
		{
			_buyButton.interactable = interactive;
		}

		public void OnClickDescribe()
		{
			// Either callback may be null, since the store's popup copy passes none for describe;
			// the click then does nothing.
			if (_onProductDescribe != null)
				_onProductDescribe(this);
		}

		public void OnClickBuy()
		{
			if (_onProductBuy != null)
				_onProductBuy(this);
		}

		void ClearBonusBundle()
		{
			_maskItem.gameObject.SetActive(false);

			// Walks children from last to first and detaches each one before Destroy, because
			// Destroy only takes effect at the end of the frame and the old copies would otherwise
			// remain in the layout until then.
			for(int i = _bonusItemLayout.childCount; 0 < i; )
			{
				Transform child = _bonusItemLayout.GetChild(--i);
				child.SetParent(null);
				Destroy(child.gameObject);
			}
		}

		void ConfigureBonusBundle(Constants.CurrencySKU sku)
		{
			ClearBonusBundle();
			// With no bundle ID, the bonus area stays empty and the mask header stays hidden.
			if (string.IsNullOrEmpty(sku.bonusBundleID))
				return;

			Constants.ProductBundle bundle = Constants.FetchBundle(sku.bonusBundleID);
			if (bundle == null)
			{
				Brameren.Debug.LogErrorf("Could not find bundle: {0}", sku.bonusBundleID);
				return;
			}

			// Fill the bundle
			var contents = bundle.contents;
			// Mask commodities go to the single header tile. If a bundle holds several masks, each
			// one reconfigures the same header, so the last one enumerated is the one shown.
			foreach(var kvp in contents)
			{
				Constants.Commodity commodity = kvp.Key;
				if (commodity.productType != Constants.ProductType.Mask)
					continue;

				int quantity = kvp.Value.quantity;
				IAPItem header = _maskItem;
				header.gameObject.SetActive(true);
				header.Configure(commodity, quantity);
			}

			// Every other commodity gets its own template copy. Passing false to SetParent keeps
			// the copy's local layout values instead of its world position.
			foreach(var kvp in contents)
			{
				Constants.Commodity commodity = kvp.Key;
				if (commodity.productType == Constants.ProductType.Mask)
					continue;

				int quantity = kvp.Value.quantity;
				IAPItem item = Instantiate<IAPItem>(_itemTemplate);
				item.gameObject.SetActive(true);
				item.transform.SetParent(_bonusItemLayout, false);
				item.Configure(commodity, quantity);
			}
		}

	}
}
