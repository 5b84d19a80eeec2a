/*
 * Describes a disguise gadget with a DisguiseFlags value from "custom 1" plus money drip and
 * adrenaline gain multipliers from "custom 2" and "custom 3". Both multipliers default to 1.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DisguiseGadgetData : GadgetData {
    /// <summary>
    /// Flags live in a plain field rather than in the slot store, and default to no flags set.
    /// </summary>
    public          DisguiseFlags   flags;
    private         int             _slotDisguiseMoneyDripMultiplier;
    private         int             _slotAdrenalineGainMultiplier;
    public float disguiseMoneyDripMultiplier { 
        get { return GetFloat(_slotDisguiseMoneyDripMultiplier); }
    }
    public float adrenalineGainMultiplier { 
        get { return GetFloat(_slotAdrenalineGainMultiplier); }
    }

    public DisguiseGadgetData(Dictionary<string, object> values) : base(values) { }

    /// <summary>
    /// Two slots, one for each multiplier added in Update.
    /// </summary>
    protected override int GetSlotRequirement() { return 2 + base.GetSlotRequirement(); }

    public override void Update(Dictionary<string, object> values) {
        base.Update(values);
        GadgetDataFactory.SetEnum(values, "custom 1", out flags, (DisguiseFlags)0);
        
        _slotDisguiseMoneyDripMultiplier = _data.Add(1f);
        _slotAdrenalineGainMultiplier    = _data.Add(1f);
        
        ReadFloatData(values, "custom 2", _slotDisguiseMoneyDripMultiplier, 1f);
        ReadFloatData(values, "custom 3", _slotAdrenalineGainMultiplier, 1f);
    }
}
