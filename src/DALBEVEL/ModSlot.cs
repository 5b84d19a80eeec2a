/*
 * Holds one mod in a drag-and-drop slot, showing its icon and quality sprite, or an empty state. A
 * purchase overlay marks slots not yet bought. The slot accepts only bag or rifle mods, and only
 * while that overlay is hidden. SetContent hides the overlay, while EnableOverlay toggles it and
 * hides the images under it.
 */
using Brameren;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class ModSlot : DragSlot
	{
		public Image _itemImage;
		public Image _qualityImage;
		public GameObject _emptyItem;
		public GameObject _select;
		public GameObject _purchase;
		public Button _purchaseButton;
		
		public Sprite _bronze;
		public Sprite _silver;
		public Sprite _gold;

		public Constants.Commodity commodity { get; private set; }

		public bool purchased => !_purchase.activeSelf;

		public override bool CanAccept(Constants.Commodity commodity)
		{
			return purchased && (commodity.productType == Constants.ProductType.BagMod || commodity.productType == Constants.ProductType.RifleMod);
		}

		public void SetContent(Constants.Commodity commodity, bool modMode)
		{
			Core.instance.LoadSprite(commodity.icon, delegate(string sname, Sprite sprite)
				{
					_itemImage.sprite = sprite;
				});
			
			_qualityImage.enabled = _itemImage.enabled = true;

			// Bronze and Silver map to their own sprites, and any other quality falls back to the
			// gold sprite.
			_qualityImage.sprite = commodity.quality == Constants.CommodityQuality.Bronze ? _bronze : commodity.quality == Constants.CommodityQuality.Silver ? _silver : _gold;
			
			_emptyItem.SetActive(true);
			_purchase.SetActive(false);

			this.commodity = commodity;
		}

		public void SetEmpty(bool showDrag)
		{
			_qualityImage.enabled = _itemImage.enabled = false;
			_emptyItem.SetActive(true);

			commodity = null;
		}

		public void SetSelected(bool selected)
		{
			_select.SetActive(selected);
		}

		public void EnableOverlay(bool purchased, bool modMode)
		{
			_purchase.SetActive(purchased);
			_purchaseButton.interactable = purchased && modMode;
			// Images stay on only if they were already on and no overlay is shown.
			_qualityImage.enabled = _itemImage.enabled = _itemImage.enabled && !purchased;
		}
	}
}
