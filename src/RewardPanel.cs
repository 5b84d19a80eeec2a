using UnityEngine;
using UnityEngine.UI;
using DALBEVEL;

/// <summary>
/// One reward: an icon and an amount for a product ID, as rewards are listed in achievements,
/// challenges, daily rewards and inbox messages ("cash", "gold" or a commodity's product ID).
/// </summary>
public class RewardPanel : MonoBehaviour
{
	public Image _icon;
	public Text _amount;
	public Sprite _cashSprite;
	public Sprite _goldSprite;

	/// <summary>
	/// Cash and gold show their own sprite and the formatted amount. Any other ID is looked up as a
	/// commodity and its icon loaded through Core; an unknown or empty ID gets Core's unknown
	/// sprite. A commodity shows a count only when more than one is given, so an amount of 0 (a
	/// persona's gadgets) shows the icon alone.
	/// </summary>
	public void Setup(string productID, int amount)
	{
		if ("cash" == productID || "gold" == productID)
		{
			_icon.sprite = "cash" == productID ? _cashSprite : _goldSprite;
			_amount.text = Constants.FormatCurrency(amount);
			return;
		}

		_amount.text = amount <= 1 ? string.Empty : string.Format("x{0}", amount);

		Constants.Commodity commodity = string.IsNullOrEmpty(productID) ? null : Constants.FetchCommodity(productID);
		Core.instance.LoadSprite(null == commodity ? null : commodity.icon, (string sname, Sprite sprite) => {
			_icon.sprite = sprite;
		});
	}
}
