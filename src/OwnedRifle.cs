using System;
using Brameren;
using UnityEngine;

/// <summary>
/// OwnedRifle provides upgradable rifle and assotiated operation to user.
/// </summary>
[Serializable]
public class OwnedRifle
{
	#region Constructor
	public OwnedRifle(InventoryItem inv)
	{
		inventoryItem = inv;
		// Rebuilds the rifle's mod list from the inventory at construction, so the stats always
		// match the installed mods.
		CleanRifle();
	}
	#endregion
	
	#region Properties
	public InventoryItem inventoryItem {
		get; private set;
	}

	public UpgradableRifle rifle
	{
		get { return inventoryItem.commodity as UpgradableRifle; }
	}

	public int numMods {
		get { return inventoryItem.maxMods; }
	}
	#endregion
	
	#region Mod Handling
	/// <summary>
	/// Gets a specific mod by index.
	/// </summary>
	/// <returns>The mod.</returns>
	/// <param name="index">Index.</param>
	public RifleMod GetMod(int index) {
		return inventoryItem.GetMod<RifleMod>(index);
	}

	/// <summary>
	/// Reset stats then install non-empty mods.
	/// </summary>
	public void CleanRifle()
	{
		// Clearing first drops any transient mods as well as the permanent ones.
		rifle.ClearMods();
		for (int i = 0; i < numMods; ++i) {
			RifleMod mod = GetMod(i);
			// Empty mod slots return null and are skipped.
			if (mod != null) {
				rifle.AddMod(mod);
			}
		}
		rifle.UpdateStats();
	}
	#endregion
}
