using System;
using Brameren;
using UnityEngine;

/// <summary>
/// OwnedBag gives the user a bag from the inventory together with the mods attached to it.
/// </summary>
[Serializable]
public class OwnedBag
{
	#region Constructor
	public OwnedBag(InventoryItem inv)
	{
		inventoryItem = inv;
	}
	#endregion

	#region Properties
	public InventoryItem inventoryItem {
		get; private set;
	}

	public UpgradableBag bag
	{
		get { return inventoryItem.commodity as UpgradableBag; }
	}

	public int numMods {
		get { return inventoryItem.maxMods; }
	}
	#endregion

	#region Mod Handling
	/// <summary>
	/// Gets a specific mod by index; an empty slot gives null.
	/// </summary>
	public BagMod GetMod(int index) {
		return inventoryItem.GetMod<BagMod>(index);
	}

	/// <summary>
	/// Writes the bag's base stats into b, then applies each non-empty mod in slot order.
	/// </summary>
	public void ApplyValuesToBag(ref Bag b)
	{
		bag.CalculateBagStats(ref b);
		for (int i = 0; i < numMods; ++i) {
			BagMod mod = GetMod(i);
			if (mod != null) {
				mod.ApplyModToBag(ref b);
			}
		}
	}
	#endregion
}
