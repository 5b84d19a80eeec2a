/*
 * Fills one reward tile with a commodity's quantity, name, icon and quality badge. The icon is
 * assigned in the sprite loader's callback, and the badge sprite is chosen from the commodity's
 * quality.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class IAPItem : MonoBehaviour
	{
		public Image _itemImage; 
		public Image _qualityImage; 
		public Text _quantity; 
		public Text _description; 
		public Sprite _bronzeQuality;
		public Sprite _silverQuality;
		public Sprite _goldQuality;

		public void Configure(Constants.Commodity commodity, int quantity)
		{
			// The text labels may be left unassigned on a tile; a quantity of 3 is shown as "x3".
			if (null != _quantity)
				_quantity.text = "x" + quantity.ToString();

			if (null != _description)
				_description.text = commodity.humanReadableID;

			Core.instance.LoadSprite(commodity.icon, (string sname, Sprite sprite) => {
				_itemImage.sprite = sprite;
			} );

			// Gold is the default, so any quality other than Bronze or Silver gets the gold badge.
			Sprite qsprite = _goldQuality;
			switch (commodity.quality)
			{
				case Constants.CommodityQuality.Bronze:
					qsprite = _bronzeQuality;
					break;
					
				case Constants.CommodityQuality.Silver:
					qsprite = _silverQuality;
					break;
			}

			_qualityImage.sprite = qsprite;
		}
	}
}
