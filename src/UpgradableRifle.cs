/*
 * Holds one rifle's definition and its current, mod-adjusted stats. Load stores identity fields
 * directly and puts each numeric base stat in a new _data slot, keeping the slot's index in the
 * matching _slot field. It then appends nine current-stat slots and resets them to base. Changes
 * to the mod list only set dirty; every current-stat getter calls UpdateStats, which rebuilds the
 * stats from base through each active mod in list order. Permanent mods sit at the front of
 * activeMods and transient mods at the tail.
 */
using System.Collections.Generic;
using Brameren;
using UnityEngine;

/// <summary>
/// UpgradableRifle models a rifle that can be upgraded with mods and provides access to stats
/// to make effective use of those mods.
/// </summary>
public class UpgradableRifle : Constants.Commodity, Constants.ConstantsDef
{
	#region Implementing CommodityDef
	private string _productID;
	public override string productID {
		get { return _productID; }
	}
	private bool _available;
	public override bool available {
		get { return _available; }
	}
	public override string humanReadableID {
		get {
			return TextBible.instance.GetText("rifles_bags_mods_name_text", _productID);
		}
	}
	public override Constants.ProductType productType {
		get { return Constants.ProductType.Rifle; }
	}
	public override Constants.CommodityQuality quality {
		get { return Constants.CommodityQuality.Bronze; }
	}
	private int _minRank;
	public override int minRank {
		get { return _minRank; }
	}
	private string _icon;
	public override string icon {
		get { return _icon; }
	}
	public override string description {
		get {
			return TextBible.instance.GetText("rifles_bags_mods_description_text", _productID);
		}
	}
	#endregion
	
	#region Private Slots
	private int _slotBaseDamage;
	private int _slotBaseAccuracy;
	private int _slotBaseAmmoClip;
	private int _slotBaseReloadTime;
	private int _slotBaseReloadDrift;
	private int _slotBaseRecoil;
	private int _slotBaseZoom;
	
	private int _slotBaseNumMods;
	private int _slotBaseFireRate;
	private int _slotMaxNumMods;
	private int _slotTier;
	
	private int _slotDamage;
	private int _slotAccuracy;
	private int _slotAmmoClip;
	private int _slotReloadTime;
	private int _slotReloadDrift;
	private int _slotRecoil;
	private int _slotZoom;
	private int _slotUseLaser;
	private int _slotFireRate;
	#endregion	

	/// <summary>
	/// Load adds up to eleven base slots and always nine current-stat slots, twenty in all when
	/// every base key is present.
	/// </summary>
	private readonly ObscureData _data = new ObscureData(20);

	#region Present Stats
	/// <summary>
	/// Reading any current stat first calls UpdateStats, so pending mod changes show up here; the
	/// private setters write the slot directly.
	/// </summary>
	public int damage {
		get {
			UpdateStats();
			return _data.GetInt(_slotDamage);
		}
		private set {
			_data.Update(_slotDamage, value);
		}
	}

	public float accuracy {
		get {
			UpdateStats();
			return _data.GetFloat(_slotAccuracy);
		}
		private set {
			_data.Update(_slotAccuracy, value);
		}
	}

	public byte ammoClip {
		get {
			UpdateStats();
			return (byte)_data.GetInt(_slotAmmoClip);
		}
		private set {
			_data.Update(_slotAmmoClip, (int)value);
		}
	}

	public float reloadTime {
		get {
			UpdateStats();
			return _data.GetFloat(_slotReloadTime);
		}
		private set {
			_data.Update(_slotReloadTime, value);
		}
	}

	public float reloadDrift {
		get {
			UpdateStats();
			return _data.GetFloat(_slotReloadDrift);
		}
		private set {
			_data.Update(_slotReloadDrift, value);
		}
	}

	public float recoil {
		get {
			UpdateStats();
			return _data.GetFloat(_slotRecoil);
		}
		private set {
			_data.Update(_slotRecoil, value);
		}
	}

	public float zoom {
		get {
			UpdateStats();
			return _data.GetFloat(_slotZoom);
		}
		private set {
			_data.Update(_slotZoom, value);
		}
	}

	public bool useLaser {
		get {
			UpdateStats();
			return 0 != _data.GetInt(_slotUseLaser);
		}
		private set {
			_data.Update(_slotUseLaser, value ? 1 : 0);
		}
	}

	public float fireRate {
		get {
			UpdateStats();
			return _data.GetFloat(_slotFireRate);
		}
		private set {
			_data.Update(_slotFireRate, value);
		}
	}
	#endregion

	#region Rifle parameters
	/// <summary>
	/// Base parameters read their slots without calling UpdateStats, because mods never change
	/// them.
	/// </summary>
	public byte tier {
		get { return (byte)_data.GetInt(_slotTier); }
	}

	public int baseNumMods {
		get { return _data.GetInt(_slotBaseNumMods); }
	}

	public int maxNumMods {
		get { return _data.GetInt(_slotMaxNumMods); }
	}

	public int baseDamage {
		get { return _data.GetInt(_slotBaseDamage); }
	}

	public float baseAccuracy {
		get { return _data.GetFloat(_slotBaseAccuracy); }
	}

	public byte baseAmmoClip {
		get { return (byte)_data.GetInt(_slotBaseAmmoClip); }
	}

	public float baseReloadTime {
		get { return _data.GetFloat(_slotBaseReloadTime); }
	}

	public float baseReloadDrift {
		get { return _data.GetFloat(_slotBaseReloadDrift); }
	}

	public float baseRecoil {
		get { return _data.GetFloat(_slotBaseRecoil); }
	}

	public float baseZoom {
		get { return _data.GetFloat(_slotBaseZoom); }
	}
	
	public float baseFireRate {
		get { return _data.GetFloat(_slotBaseFireRate); }
	}
	#endregion

    #region Initializer
    public void Load(ParseCsv csv)
    {
        // Clearing first lets Load run again on the same instance without leftover slots; each
        // slot index comes from the order of the Add calls.
        _data.Clear();
        csv.ReadAll(x =>
        {
            switch (x)
            {
                case "disabled":
                    csv.Skip();
                    break;

                case "pid":
                    csv.Read(ref _productID);
                    break;

                case "icon":
                    csv.Read(ref _icon);
                    break;

                case "available":
                    csv.Read(ref _available);
                    break;

                case "min rank":
                    csv.Read(ref _minRank);
                    break;



                case "base damage":
                    _slotBaseDamage = ObscureDataHelper.ReadIntSlot(_data, csv);
                    break;

                case "base accuracy":
                    _slotBaseAccuracy = ObscureDataHelper.ReadFloatSlot(_data, csv);
                    break;

                case "base clip size":
                    _slotBaseAmmoClip = ObscureDataHelper.ReadIntSlot(_data, csv);
                    break;

                case "base reload time":
                    _slotBaseReloadTime = ObscureDataHelper.ReadFloatSlot(_data, csv);
                    break;

                case "base reload drift":
                    _slotBaseReloadDrift = ObscureDataHelper.ReadFloatSlot(_data, csv);
                    break;

                case "base recoil":
                    _slotBaseRecoil = ObscureDataHelper.ReadFloatSlot(_data, csv);
                    break;

                case "base zoom":
                    _slotBaseZoom = ObscureDataHelper.ReadFloatSlot(_data, csv);
                    break;

                case "base num mods":
                    _slotBaseNumMods = ObscureDataHelper.ReadIntSlot(_data, csv);
                    break;

                case "base fire rate":
                    _slotBaseFireRate = ObscureDataHelper.ReadFloatSlot(_data, csv);
                    break;

                case "max num mods":
                    _slotMaxNumMods = ObscureDataHelper.ReadIntSlot(_data, csv);
                    break;

                case "tier":
                    _slotTier = ObscureDataHelper.ReadIntSlot(_data, csv);
                    break;

                // Unknown keys are logged and skipped, so the remaining keys still load.
                default:
                    Brameren.Debug.LogErrorf("Unknown csv: {0}", x);
                    csv.Skip();
                    break;
            }
        });

        // Current-stat slots are appended after all base slots and hold zero until ResetStats
        // copies the base values in.
        _slotDamage = _data.Add(0);
        _slotAccuracy = _data.Add(0);
        _slotAmmoClip = _data.Add(0);
        _slotReloadTime = _data.Add(0);
        _slotReloadDrift = _data.Add(0);
        _slotRecoil = _data.Add(0);
        _slotZoom = _data.Add(0);
        _slotUseLaser = _data.Add(0);
        _slotFireRate = _data.Add(0);

        ResetStats();
        // Setting dirty makes the first stat read apply any mods already added.
        dirty = true;
    }

    public UpgradableRifle Clone()
    {
        // MemberwiseClone is shallow: the copy refers to the same _data object and activeMods
        // list, and only value fields such as dirty and the slot indices are copied.
        return (UpgradableRifle)this.MemberwiseClone();
    }
	#endregion
	
	#region Stats Management
	/// <summary>
	/// True whenever the mod list has changed since the last rebuild; UpdateStats clears it.
	/// </summary>
	private bool dirty = true;
	
	private void ResetStats()
	{
		damage = baseDamage;
		accuracy = baseAccuracy;
		ammoClip = baseAmmoClip;
		reloadTime = baseReloadTime;
		reloadDrift = baseReloadDrift;
		recoil = baseRecoil;
		zoom = baseZoom;
		fireRate = baseFireRate;
		useLaser = false;
	}
	
	public void UpdateStats()
	{
		// The loop reads _data directly rather than the properties, because each property getter
		// calls UpdateStats and would re-enter it while dirty is still true.
		if (dirty) {
			ResetStats();

			for (int i = 0; i < activeMods.Count; i++) {
				RifleMod mod = activeMods [i];
				// Damage is multiplied per mod and truncated at each step: base 100 with mods of
				// 1.5 then 2 gives 150, then 300, capped at 40950000.
				damage = Mathf.Min((int)(_data.GetInt(_slotDamage) * mod.damageMultiplier), 40950000);
				// Accuracy and clip size add per mod and are clamped; the clip stays within 0-255
				// so it fits a byte.
				accuracy = Mathf.Clamp(_data.GetFloat(_slotAccuracy) + mod.bonusAccuracy, 0f, Constants.maxRifleAccuracy);
				ammoClip = (byte)Mathf.Clamp(_data.GetInt(_slotAmmoClip) + mod.bonusClipSize, 0, 255);
				// Reload time and zoom change per mod without clamping.
				reloadTime = _data.GetFloat(_slotReloadTime) * mod.reloadTimeMultiplier;
				
				// stabilityMultiplier scales both recoil and reload drift, each clamped to 0-255.
				recoil = Mathf.Clamp(_data.GetFloat(_slotRecoil) * mod.stabilityMultiplier, 0f, 255f);
				reloadDrift = Mathf.Clamp(_data.GetFloat(_slotReloadDrift) * mod.stabilityMultiplier, 0f, 255f);
				zoom = _data.GetFloat(_slotZoom) + mod.zoomMod;
                fireRate = Mathf.Clamp(_data.GetFloat(_slotFireRate) * mod.fireRateMultiplier, 0f, 255f);
				// Once any mod turns useLaser on, it stays on for the rest of the loop.
				useLaser = mod.useLaser || 0 != _data.GetInt(_slotUseLaser);
			}
			
			dirty = false;
		}
	}
	#endregion

	#region Mod Management
	/// <summary>
	/// Invariant: the last numTransientMods entries are transient mods, and everything before them
	/// is permanent.
	/// </summary>
	private List<RifleMod> activeMods = new List<RifleMod>(8);
	private int numTransientMods;

	/// <summary>
	/// Inserting at index 0 keeps the transient tail intact.
	/// </summary>
	public void AddMod(RifleMod mod)
	{
		activeMods.Insert(0, mod);
		dirty = true;
	}
	
	public void RemoveMod(RifleMod mod)
	{
		// Only the first matching entry is removed. Example: with 5 mods of which 2 are transient,
		// indices 3 and 4 form the tail, so removing index 3 lowers the count to 1. Dirty is set
		// even when nothing was found.
		int index = activeMods.IndexOf(mod);
		if (index >= 0) {
			if (index >= activeMods.Count - numTransientMods) {
				numTransientMods--;
			}
			activeMods.RemoveAt(index);
		}
		dirty = true;
	}

	public void AddTransientMod(RifleMod mod)
	{
		// Appending keeps transient mods at the tail, where ClearTransientMods expects them.
		activeMods.Add(mod);
		numTransientMods++;
		dirty = true;
	}

	public void ClearTransientMods()
	{
		if (numTransientMods > 0) {
			// Example: with 5 mods of which 2 are transient, this removes indices 3 and 4 and
			// leaves the three permanent mods.
			activeMods.RemoveRange(activeMods.Count - numTransientMods, numTransientMods);
			numTransientMods = 0;
			dirty = true;
		}
	}

	public void ClearMods()
	{
		// The list and the transient count reset together, so the tail invariant holds.
		activeMods.Clear();
		numTransientMods = 0;
		dirty = true;
	}
	#endregion
}
