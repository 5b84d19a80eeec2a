using System;
using Brameren;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALBEVEL
{
	/// <summary>
	/// Implements a Cell representing a shopping item in the store.
	/// </summary>
	[RequireComponent(typeof(DragableProduct))]
	public class ModCell : Cell
	{
		public Image _quality;
		public Image _icon;
		public Image _lockedIcon;
		public GameObject _quantityRoot;
		public Text _quantityLabel;

		public Sprite _bronzeQuality;
		public Sprite _silverQuality;
		public Sprite _goldQuality;
		public Sprite _bronzeQualityLocked;
		public Sprite _silverQualityLocked;
		public Sprite _goldQualityLocked;

		private DragableProduct _dragable;
		private int _numHeld;
		
		/// <summary>
		/// Configures the Cell for a specified shopping item.
		/// </summary>
		/// <param name='c'>The Commodity represented by the cell.</param>
		/// <param name='onDown'>Action to initiate when a user presss down on the cell.</param>
		/// <param name='onUp'>Action to initiate when a user lifts their finger off the cell.</param>
		/// <param name='onClick'>Action to initiate when a user completes a tap on the cell.</param>
		/// <param name='dragIcon'>DragIcon that is spawned when a user initiates a drag on the cell.</param>
		/// <param name='parentScroll'>The ScrollRect owning the cell. Drags that occur on this cell are sent to the parent scroll, preventing cells from preventing themselves from being moved in lists.</param>
		public void Configure(Constants.Commodity c, CellAction onDown, CellAction onUp, CellAction onClick, DragIcon dragIcon, ScrollRect parentScroll)
		{
			// The overlay stays hidden until SetQuantity is called; a cell that is never given a
			// quantity shows no count.
			Configure(c, null, onDown, onUp, onClick);
			
			// cell starts off hidden behind overlay
			_quantityRoot.SetActive(false);

			_dragable							= GetComponent<DragableProduct>();
			_dragable.Configure(c, dragIcon, parentScroll);

			LoadSprite(c.icon);
			UpdateQualityBadge();
		}

		protected override void OnSpriteLoaded(Sprite sprite)
		{
			_icon.sprite						= sprite;
			if(null != _lockedIcon)
			{
				_lockedIcon.sprite				= sprite;
			}
		}

		private void UpdateQualityBadge()
		{
			// Relies on _numHeld, which is 0 until SetQuantity is called, so the locked sprite
			// shows first.
			bool held = 0 < _numHeld;
			
			switch(commodity.quality)
			{
				case Constants.CommodityQuality.Bronze:
					_quality.sprite = !held ? _bronzeQualityLocked : _bronzeQuality;
				break;
				
				case Constants.CommodityQuality.Silver:
					_quality.sprite = !held ? _silverQualityLocked : _silverQuality;
				break;
				
				// Any quality other than bronze or silver, platinum included, uses the gold
				// sprites.
				default:
					_quality.sprite = !held ? _goldQualityLocked : _goldQuality;
				break;
			}
		}

		public void SetQuantity(int quantity)
		{
			_numHeld							= quantity;
			UpdateQualityBadge();

			bool hasItem						= 0 < quantity;
			
			if(hasItem)
			{
				// A count of 2 is shown as "X2".
				_quantityLabel.text					= string.Format("X{0}", quantity);
				_quantityRoot.SetActive(true);
			}
			else
			{
				_quantityRoot.SetActive(false);
			}

			// Holding none disables dragging, so the item cannot be dragged into a slot.
			_dragable.enabled					= hasItem;

			// only hide the icon entirely if there's no locked icon to support it.
			if(null != _lockedIcon)
			{
				_icon.enabled					= hasItem;
				_lockedIcon.enabled				= !hasItem;
			}
		}

		/// <summary>
		/// Returns true if the mod cell can be purchased via its action. Mods are not 
		/// purchasable due to not being forbidden from being passed to the pager to prevent
		/// interaction with them in the store.
		/// </summary>
		public override bool CanPurchase()
		{
			return false;
		}
	}
}
