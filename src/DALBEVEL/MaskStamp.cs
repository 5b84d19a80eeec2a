/*
 * Shows one mask as a stamp on a collection page, switching its artwork, nameplate, quality badge,
 * sparkles and equipped marker by the held quantity. Configure stores the mask, placement, colours
 * and quality sprite, then calls UpdateQuantity, which refreshes every element that depends on
 * ownership. The mask sprite loads asynchronously and reapplies the owned or unowned choice when
 * it arrives. Clicks from the ClickableDuration component, hooked up in Start, are passed with
 * their duration to the callback given to Configure.
 */
using Brameren;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class MaskStamp : MonoBehaviour
	{
		public GameObject _backgroundUnowned;
		public Image _backgroundUnownedImage;
		public GameObject _backgroundOwned;
		public Image _backgroundOwnedImage;
		public Badge _newBadge;
		public RectTransform _stampPivot;
	
		// front of stamp
		public Image _maskUnowned;
		public Text _maskUnownedLabel;
		public Image _maskOwned;
		public Text _quantityLabel;
		public Image _selected;
		public GameObject _nameplateUnowned;
		public GameObject _nameplateOwned;
		public Image _nameplateBackground;
		public Text _nameplateLabel;
		public Text _nameplateLabelUnowned;
		public GameObject _equippedRoot;
	
		// back of stamp
		public RectTransform _descriptionAttach;
	
		// sparkles
		public GameObject _glintRoot;
	
		// quality
		public Image _quality;
		public GameObject _qualityBonus;
		public Image _qualityBonusImage;
		public Animator _qualityBonusAnimation;
		public Sprite _bronzeQuality;
		public Sprite _silverQuality;
		public Sprite _goldQuality;
		public Sprite _platinumQuality;
		public Color _bronzeColor = Color.white;
		public Color _silverColor = Color.white;
		public Color _goldColor = Color.white;
		public Color _platinumColor = Color.white;
		private ClickableDuration _clickable;
		private StampAction _onClick;
		
		public Constants.ThiefMask Mask { get; private set; }

		public int Quantity { get; private set; }

		/// <summary>
		/// Expects a ClickableDuration on the same GameObject. Clicks before Configure are ignored
		/// because _onClick is still null.
		/// </summary>
		protected void Start()
		{
			_clickable = GetComponent<ClickableDuration>();
			_clickable.OnClick = OnClick;
		}

		public void Configure(Constants.ThiefMask mask, Vector3 offset, int quantity, StampAction onClick)
		{
			_onClick		= onClick;

			Mask			= mask;
			_backgroundOwnedImage.color = mask.stampBackgroundColour;
			_nameplateBackground.color = mask.stampNameplateColour;

			// Offset packs the placement: x and y become the anchored position and z a rotation in
			// degrees about the view axis. For example, (12, -4, 8) puts the pivot at 12,-4 tilted
			// by 8 degrees. Rotation is reset to identity first so a reused stamp does not
			// accumulate tilt.
			RectTransform pivot = _stampPivot;
			if(null != pivot)
			{
				pivot.anchoredPosition = new Vector2(offset.x, offset.y);
				pivot.rotation = Quaternion.identity;
				pivot.Rotate(new Vector3(0f, 0f, offset.z));
			}

			// Must come after Mask is assigned, because UpdateQuantity and its helpers read Mask
			// fields.
			UpdateQuantity(quantity);
			
			InitialiseMaskSprite();

			// A quality outside these four cases leaves the previous sprite and colour in place.
			switch(mask.quality)
			{
				case Constants.CommodityQuality.Bronze:
					_quality.sprite = _bronzeQuality;
					_qualityBonusImage.color = _bronzeColor;
				break;

				case Constants.CommodityQuality.Silver:
					_quality.sprite = _silverQuality;
					_qualityBonusImage.color = _silverColor;
				break;

				case Constants.CommodityQuality.Gold:
					_quality.sprite = _goldQuality;
					_qualityBonusImage.color = _goldColor;
				break;

				case Constants.CommodityQuality.Platinum:
					_quality.sprite = _platinumQuality;
					_qualityBonusImage.color = _platinumColor;
				break;
			}
			
			// Randomise the sparkle timing.
			_qualityBonusAnimation.SetTime(UnityEngine.Random.Range(0f, 10f));
		}

		/// <summary>
		/// The number appears only above one. At 0 the stamp takes the unowned look and shows the
		/// mask's stamp index. At 1 it looks owned with no count. At 3 it looks owned and shows
		/// "3".
		/// </summary>
		public void UpdateQuantity(int quantity)
		{
			Quantity = quantity;
			
			if(1 < quantity)
			{
				_quantityLabel.text = quantity.ToString();
				_quantityLabel.transform.parent.gameObject.SetActive(true);
				_quantityLabel.gameObject.SetActive(true);
			}
			else
			{
				_quantityLabel.transform.parent.gameObject.SetActive(false);
			}

			bool owned = 0 < quantity;
				
			// The unowned background is always shown, and the owned background is layered over it
			// when quantity is positive.
			_backgroundUnowned.SetActive(true);
			_backgroundOwned.SetActive(owned);

			// if the mask is unowned, set the label to the mask index
			if(!owned)
			{
				_maskUnownedLabel.text = Mask.stampIndex.ToString();
			}

			if(null != _glintRoot)
			{
				// hide the glint for unowned masks
				_glintRoot.SetActive(owned);
			}
			
			// only show quality bonuses if the quantity > 0, and the mask has some kind of bonus
			_quality.enabled = owned;
			// The bonus effect needs both ownership and a dodgeAdrenaline value above 1.
			_qualityBonus.SetActive(owned && Mask.dodgeAdrenaline > 1f);

			UpdateMask();
			UpdateNameplate();
			UpdateEquipped();
		}

		private void UpdateEquipped()
		{
			// Marks the stamp as equipped when its mask equals the profile's current mask
			// commodity.
			_equippedRoot.SetActive(Mask == PlayerProfile.instance.mask.commodity);
		}

		public void SetSelected(bool selected)
		{
			_selected.gameObject.SetActive(selected);
		}

		public void ShowNewBadge(int delayIndex)
		{
			_newBadge.Show(delayIndex);
		}

		public void HideNewBadge(bool quick)
		{
			_newBadge.Hide(quick);
		}
		
		private void InitialiseMaskSprite()
		{
			Core.instance.LoadSprite(Mask.icon, OnMaskSpriteLoaded);
		}
		
		/// <summary>
		/// Loading can finish after UpdateQuantity has run, so the owned or unowned image choice is
		/// reapplied once both images have the sprite.
		/// </summary>
		private void OnMaskSpriteLoaded(string spriteName, Sprite sprite)
		{
			_maskUnowned.sprite	= sprite;
			_maskOwned.sprite	= sprite;
			UpdateMask();
		}

		private void UpdateMask()
		{
			bool owned = 0 < Quantity;
			_maskOwned.gameObject.SetActive(owned);
			_maskUnowned.gameObject.SetActive(!owned);
		}
		
		private void UpdateNameplate()
		{
			// Both labels receive the readable ID, then the unowned label is blanked for owned
			// masks. The unowned nameplate object stays active, so an owned mask shows it with
			// empty text.
			bool owned = 0 < Quantity;
			_nameplateLabel.text = Mask.humanReadableID;
			_nameplateLabelUnowned.text = Mask.humanReadableID;

			_nameplateOwned.SetActive(owned);
			
			if(!owned)
			{
				_nameplateLabelUnowned.text = Mask.humanReadableID;
			}
			else
			{
				_nameplateLabelUnowned.text = string.Empty;
			}

			_nameplateUnowned.SetActive(true);
		}
		
		private void OnClick(float duration)
		{
			if(null != _onClick)
			{
				_onClick(duration, this);
			}
		}
	}
}
