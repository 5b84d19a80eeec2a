using System.Collections.Generic;
using UnityEngine;

namespace DALBEVEL
{
	/// <summary>
	/// Gadget slots of the chosen role before a round: shows what each slot holds, equips a gadget
	/// dropped on a slot, empties a slot that is cleared, and reports the role ready. The Director
	/// sets thiefMode before the screen is shown.
	/// </summary>
	public class EquipScreen : StoreScreen
	{
		public static bool thiefMode;

		public InventorySlot[] _slots;

		private static List<InventoryItem> equipped
		{
			get
			{
				PlayerProfile pp = PlayerProfile.instance;
				return thiefMode ? pp._equippedThiefGadgets : pp._equippedSniperGadgets;
			}
		}

		/// <summary>
		/// Slot i shows the role's gadget slot i; a used-up gadget shows as empty.
		/// </summary>
		protected override void UpdateContents()
		{
			List<InventoryItem> items = equipped;
			for (int i = 0; i < _slots.Length; ++i)
			{
				InventorySlot slot = _slots[i];
				slot._slotIndex = i;
				slot.OnDropReceived = OnDropReceived;
				slot.OnClearSlot = OnClearSlot;

				InventoryItem item = i < items.Count ? items[i] : null;
				if (null != item && 0 < item.amount)
				{
					slot.SetContent(item);
				}
				else
				{
					slot.SetEmpty();
				}
			}
		}

		private bool OnDropReceived(DragSlot slot, DragableProduct dp)
		{
			if (!slot.CanAccept(dp.commodity))
			{
				return false;
			}

			// The profile shows the choice at once and puts the old gadget back if the server
			// refuses it, so the slots are shown again both now and on the answer.
			PlayerProfile pp = PlayerProfile.instance;
			PlayerProfile.SetGadgetCallback onSet = (string error) => UpdateContents();
			if (thiefMode)
			{
				pp.SetThiefGadget(slot._slotIndex, dp.commodity.productID, onSet);
			}
			else
			{
				pp.SetSniperGadget(slot._slotIndex, dp.commodity.productID, onSet);
			}

			UpdateContents();
			return true;
		}

		private void OnClearSlot(InventorySlot slot)
		{
			PlayerProfile pp = PlayerProfile.instance;
			if (thiefMode)
			{
				pp.ClearThiefGadget(slot._slotIndex);
			}
			else
			{
				pp.ClearSniperGadget(slot._slotIndex);
			}

			slot.SetEmpty();
		}

		public void OnReady()
		{
			eventListener.OnEvent(thiefMode ? Noteable.ThiefReady : Noteable.SniperReady);
		}

		protected override void ResetDismissedComponents()
		{
			OnDismissed();
		}
	}
}
