/*
 * One reward tile in the results panel. Configure loads the icon asynchronously, fills in the
 * quantity, quality sprite, colour, description and bonus markers, and resets the about box.
 * ShowPresentation and HidePresentation drive the tile's animator. A click toggles the about box.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DALBEVEL
{
	public class GachaPrize : MonoBehaviour, IPointerClickHandler
	{
		public Image _item = null;
		
		public GameObject _quantityRoot = null;
		public Text _quantityLabel = null;

		public Image _quality = null;

		public GameObject _descriptionRoot = null;
		public Text _descriptionLabel = null;
		public Image _descriptionBG = null;
		public Image _shineEffectBG = null;

		public Animator _animator = null;
		public int _minEffectIndex;
		public int _maxEffectIndex;

		//About box
		public GameObject _aboutRoot = null;
		public Animator _aboutAnimator = null;
		public Text _aboutDescription = null;
		public GameObject _aboutBonus = null;

		public Sprite _bronzeQuality = null;
		public Sprite _silverQuality = null;
		public Sprite _goldQuality = null;

		public Color _bronzeColor = Color.white;
		public Color _silverColor = Color.white;
		public Color _goldColor = Color.white;
		public Color _platinumColor = Color.white;

		public GameObject _qualityBonus = null;
		public Image _qualityBonusImage = null;
		public Animator _qualityBonusAnimation = null;

		bool _showing;

		readonly int _animIdShow = Animator.StringToHash("show");
		readonly int _animIdHide = Animator.StringToHash("hide");
		readonly int _animIdQuality = Animator.StringToHash("gachaQuality");
		readonly int _animIdEffectIndex = Animator.StringToHash("effectIndex");

		public void Configure(Constants.Commodity commodity, int quantity)
		{
			Core.instance.LoadSprite(commodity.icon, OnIconLoaded);
			
			_quantityLabel.text = quantity.ToString();
			// The quantity badge appears only for quantities of 2 or more.
			_quantityRoot.SetActive(1 < quantity);

			int quality = (int)commodity.quality;
			var type = commodity.productType;
			// Any quality other than Bronze or Silver uses the gold sprite and colour. The
			// animator still receives the raw integer value.
			switch (commodity.quality) {
				case Constants.CommodityQuality.Bronze: _quality.sprite = _bronzeQuality; _qualityBonusImage.color = _bronzeColor; break;
				case Constants.CommodityQuality.Silver: _quality.sprite = _silverQuality; _qualityBonusImage.color = _silverColor; break;
				default: _quality.sprite = _goldQuality; _qualityBonusImage.color = _goldColor; break;
			}

			// The quality icon is hidden for bags and rifles.
			_quality.enabled = (type != Constants.ProductType.Bag && type != Constants.ProductType.Rifle);
			_animator.SetInteger(_animIdQuality, quality);
			_descriptionLabel.text = commodity.humanReadableID;

			// Both about triggers are reset and _showing is cleared, so a reused tile starts with
			// its about box closed and the next click opens it.
			_showing = false;
			_aboutAnimator.ResetTrigger("show");
			_aboutAnimator.ResetTrigger("hide");

			if (null != _aboutDescription) {
				_aboutDescription.text = commodity.description;
			}

			bool hasBonus = false;

			// Only masks can have a bonus, and only when dodgeAdrenaline is above 1.
			switch (commodity.productType) {
				case Constants.ProductType.Mask:
					Constants.ThiefMask mask = Constants.FindMask (commodity.productID);
					if (mask.dodgeAdrenaline > 1f) {
						hasBonus = true;
					}
					break; 
			}

			_aboutBonus.SetActive (hasBonus);
			_qualityBonus.SetActive (hasBonus);

			// Starts the bonus animation at a random point from 0 to 10, so several tiles are not
			// in step with each other.
			_qualityBonusAnimation.SetTime (UnityEngine.Random.Range (0.0f, 10.0f));
		}
		
		public void ShowPresentation()
		{
			// Picks a random index between the bounds. With min 0, max 3 and a random value of
			// 0.5, the lerp gives 1.5, which RoundToInt turns into 2. RoundToInt rounds halves to
			// even, and each end of the range gets only half as much chance as the values between.
			int effectIndex = Mathf.RoundToInt(Mathf.Lerp(_minEffectIndex, _maxEffectIndex, UnityEngine.Random.value));
			_animator.SetInteger(_animIdEffectIndex, effectIndex);
			_animator.SetTrigger(_animIdShow);
		}
		
		public void HidePresentation()
		{
			_animator.SetTrigger(_animIdHide);
			_aboutAnimator.SetTrigger("hide");
			_aboutAnimator.ResetTrigger("show");
		}
		
		void OnIconLoaded(string spriteName, Sprite sprite)
		{
			_item.sprite = sprite;
		}

		/// <summary>
		/// Clicks toggle between the show and hide triggers, resetting the other one each time so
		/// the two never queue up together.
		/// </summary>
		public void OnPointerClick (PointerEventData eventData)
		{
			if (null != _aboutAnimator) {
				_showing = !_showing;

				if (_showing) {
					_aboutAnimator.SetTrigger ("show");
					_aboutAnimator.ResetTrigger ("hide");
				} else {
					_aboutAnimator.SetTrigger ("hide");
					_aboutAnimator.ResetTrigger ("show");
				}
			}
		}
	}
}
