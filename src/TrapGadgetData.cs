/*
 * Extends the sniper gadget definition with an extra modifier (default 1) and the name of a
 * placement object. The name defaults to "defaultTrapPlacement", and WarmUp loads and caches that
 * object.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class TrapGadgetData : SniperGadgetData {
    public          string      trapPlacementObjectName;
    private         GameObject  _trapPlacementObject;
    private         int         _slotExtraModifier;
    public          float       extraModifier           { get { return GetFloat(_slotExtraModifier); } }
    /// <summary>
    /// Stays null until WarmUp has run.
    /// </summary>
    public          GameObject  trapPlacementObject     { get { return _trapPlacementObject; } }

    public TrapGadgetData(Dictionary<string, object> values) : base(values) {}
    /// <summary>
    /// One slot, for the extra modifier.
    /// </summary>
    protected override int  GetSlotRequirement() { return 1 + base.GetSlotRequirement(); }
    public override void Update(Dictionary<string, object> values) {
        base                        .Update(values);
        _slotExtraModifier          = _data.Add(1f);
        ReadFloatData               (values, "custom 2", _slotExtraModifier, 1f);
        // The name is kept as a plain field rather than in the slot store.
        GadgetDataFactory.Set       (values, "custom 3", out trapPlacementObjectName, "defaultTrapPlacement");
    }
    public override void WarmUp() {
        base                        .WarmUp();
        if(!string.IsNullOrEmpty(trapPlacementObjectName)) _trapPlacementObject = GameController.instance.GetCachedAsset(trapPlacementObjectName);
    }
}
