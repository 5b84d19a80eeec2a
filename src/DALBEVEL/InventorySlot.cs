/*
 * Shows one commodity in a drag-and-drop slot, optionally with the amount owned from an inventory
 * item. SetContent loads the icon asynchronously, fills the label and quality badge, and
 * configures the draggable so that a drag that is not consumed clears the slot through
 * OnClearSlot. CanAccept refuses drops while the slot is disabled or locked, and can also restrict
 * drops to, or exclude, one gadget type. Auto-equip celebrations are counted, so overlapping
 * requests keep the effect visible until the last one finishes. OnCellSelected decides whether the
 * equip button can be used for a selected cell.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

namespace DALBEVEL
{
	public class InventorySlot : DragSlot 
	{
		public delegate void ClearSlotAction(InventorySlot slot);

		public Image _slotOutline;
		public Image _itemImage;
		public GameObject _emptyItem;
		public Text _label;
		public Text _quantityLabel;
		public GameObject _selected;
		public GameObject _locked;
		public Text _lockedLevel;
		public Color _disabledColor = Color.gray;
		public DragableProduct _dragable;
		public DragIcon _dragIcon;
		public Text _quantity;
		public Image _qualityImage;
		public Sprite _bronzeQuality;
		public Sprite _silverQuality;
		public Sprite _goldQuality;
		public GameObject autoEquipCelebration;
		public float autoEquipCelebrationDelay = 0.5f;
		public float autoEquipCelebrationTimeout = 5f;
		/// <summary>
		/// Number of celebrations started and not yet finished; the effect is hidden only when this
		/// count drops back to zero.
		/// </summary>
		private int autoEquipCelebrationCount = 0;
		public Button equipButton;

		private bool _specialisedAccept;
		private bool _specialisedReject;
		private bool _disabled;
		private GadgetType _specialisedGadget;
		private int _requiredLevel;
		private static readonly string BeginAutoEquipCelebrationName = "BeginAutoEquipCelebration";
		private static readonly string FinishAutoEquipCelebrationName = "FinishAutoEquipCelebration";

		public ClearSlotAction OnClearSlot { get; set; }
		public InventoryItem item { get; private set; }
		public Constants.Commodity commodity { get; private set; }

		#region Unity lifecycle

		/// <summary>
		/// Each time the slot is enabled it starts with no celebration showing and the equip button
		/// disabled.
		/// </summary>
		protected void OnEnable()
		{
			if(null != autoEquipCelebration)
			{
				autoEquipCelebration.SetActive(false);
			}
			autoEquipCelebrationCount = 0;

			equipButton.interactable = false;
		}

		protected override void Start()
		{
			base.Start();
			SetSelected(false);

			if(null != _dragable)
			{
				_dragable.onDragBegin += OnDragBegin;
			}
		}

		#endregion

		public void CelebrateAutoEquip()
		{
			if(null != autoEquipCelebration)
			{
				++autoEquipCelebrationCount;
				// The Invoke targets are looked up by method name, so the two celebration methods
				// must keep the names held in the constants above.
				Invoke(BeginAutoEquipCelebrationName, autoEquipCelebrationDelay);
			}
		}

		public void BeginAutoEquipCelebration()
		{
			autoEquipCelebration.SetActive(true);
			Invoke(FinishAutoEquipCelebrationName, autoEquipCelebrationTimeout);
		}

		public void FinishAutoEquipCelebration()
		{
			// Two quick calls give a count of 2: the first finish leaves the count at 1 and the
			// effect visible, and the second brings it to 0 and hides it. The Max keeps the count
			// from going below zero.
			if((autoEquipCelebrationCount = Mathf.Max(0, autoEquipCelebrationCount - 1)) == 0)
			{
				autoEquipCelebration.SetActive(false);
			}
		}

		/// <summary>
		/// Accept mode takes only gadgets of the given type; reject mode takes everything except
		/// that type. The mode persists on the slot.
		/// </summary>
		public void Specialise(bool accept, GadgetType type)
		{
			if(accept)
			{
				_specialisedAccept = true;
				_specialisedReject = false;
			}
			else
			{
				_specialisedAccept = false;
				_specialisedReject = true;
			}
			_specialisedGadget = type;
		}

		#region Overrides

		public override bool CanAccept(Constants.Commodity commodity)
		{
			// Dropping onto a locked slot shows the too-low-level modal as a side effect before
			// the drop is refused.
			if(_locked.activeSelf)
			{
				DALBEVEL.Core.instance.ShowTooLowLevelModal(_requiredLevel);
			}
			if (_disabled || _locked.activeSelf)
			{
				return false;	
			}

			bool accept = true;
			if (_specialisedAccept)
			{
				// When the slot is specialised, the commodity is expected to be a GadgetData;
				// anything else leaves gd null and is refused.
				GadgetData gd = commodity as GadgetData;
				accept = gd != null && _specialisedGadget == gd.type;
			}
			else if (_specialisedReject)
			{
				GadgetData gd = commodity as GadgetData;
				// In reject mode, any commodity that is not a GadgetData is accepted.
				accept = gd == null || _specialisedGadget != gd.type;
			}
			return accept;
		}

		#endregion

		public void SetContent(InventoryItem inv)
		{
			item = inv;
			commodity = inv.commodity;
			SetContent();
		}

		public void SetContent(Constants.Commodity c)
		{
			// With no inventory item, the quantity label shows 0.
			item = null;
			commodity = c;
			SetContent();
		}

		private void SetContent()
		{
			// The sprite arrives in a callback, so the image stays in its previous state until the
			// load completes.
			DALBEVEL.Core.instance.LoadSprite(commodity.icon, (string sName, Sprite sprite) =>
			{
				_itemImage.sprite = sprite;
				_itemImage.enabled = true;
			});

			_emptyItem.SetActive(false);
			
			UpdateLabel();
            UpdateQuality();

			_dragable.Configure(commodity, _dragIcon);
			// Dragging is possible only when a drag icon is assigned.
			_dragable.enabled = _dragIcon != null;
            _dragable.clearIfNotConsumed = true;
            // When a drag is not consumed, the draggable calls Clear, which passes the slot to
            // whoever set OnClearSlot.
            _dragable.onCleared = Clear;
		}

		public void UpdateLabel()
		{
			bool notEmpty = false;
			if(null != commodity)
			{
				_label.text = commodity.humanReadableID;
				int quantity = 0;
				if(item != null)
				{
					quantity = item.amount;
				}
				_quantityLabel.text = quantity.ToString();

				notEmpty = true;
			}

			_quantityLabel.enabled = notEmpty;
            // The quantity label's parent object is hidden along with the label when there is no
            // commodity.
            _quantityLabel.transform.parent.gameObject.SetActive(notEmpty);
		}

        private void UpdateQuality()
        {
            Sprite qSprite = null;
            if(null != commodity)
            {
                switch (commodity.quality)
                {
                    case Constants.CommodityQuality.Bronze: qSprite = _bronzeQuality; break;                
                    case Constants.CommodityQuality.Silver: qSprite = _silverQuality; break;                
                    case Constants.CommodityQuality.Gold:
                    // Gold and any unlisted quality both use the gold sprite; only a null
                    // commodity leaves the badge hidden.
                    default: qSprite = _goldQuality; break;
                }
                
            }
            _qualityImage.sprite = qSprite;
            _qualityImage.enabled = null != qSprite;
        }

		void OnDragBegin(UnityEngine.EventSystems.PointerEventData evt)
		{
			// The slot's content is hidden as soon as a drag starts, but commodity and item are
			// kept so the slot can still be filled again or cleared later.
			HideContent();
		}		

		void HideContent()
		{
			_label.text = "EMPTY";
			_itemImage.enabled = false;
			_emptyItem.SetActive(true);
			_quantityLabel.enabled = false;
			_selected.SetActive(false);

            UpdateLabel();
            UpdateQuality();
		}

		public void SetEmpty()
		{
			item = null;
			commodity = null;
			HideContent();
			_dragable.enabled = false;
		}

		public void SetLocked(bool lckd, int level)
		{
			_locked.SetActive(lckd);
			_lockedLevel.text = level.ToString();
			_requiredLevel = level;
		}

		public void SetSelected(bool selected)
		{
			_selected.SetActive(selected);
		}

		public void SetDisabled(bool disabled)
		{
			_slotOutline.color = disabled ? _disabledColor : Color.white;
			_itemImage.color = disabled ? _disabledColor : Color.white;
			_disabled = disabled;
		}

		public void Clear()
        {
            if (OnClearSlot != null)
            {
                OnClearSlot(this);
            }
        }

		/// <summary>
		/// Finds the first inventory entry for the cell's commodity. Equip is enabled only when the
		/// player meets the slot's level, the cell's commodity differs from the current one, and
		/// the commodity is either owned with a positive amount or allowed by rank. For example, at
		/// level 5 with a slot that needs level 3 and a cell whose minRank is 8, equip is disabled
		/// unless at least one is owned.
		/// </summary>
		public void OnCellSelected(Cell cell)
		{
			PlayerProfile pp = PlayerProfile.instance;

			Dictionary<int, InventoryItem> shopable = pp.inventory;
			InventoryItem inv = null;
			foreach(KeyValuePair<int, InventoryItem> kvp in shopable)
			{	
				if(kvp.Value.commodity == cell.commodity)
				{
					inv = kvp.Value;
					break;
				}
			}
			bool isOwned = inv != null && inv.amount > 0;

			equipButton.interactable = _requiredLevel <= pp.Level && 
									commodity != cell.commodity && 
									(isOwned || pp.Level >= cell.commodity.minRank);
		}
	}
}
