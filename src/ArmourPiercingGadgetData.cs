/*
 * Adds an armour pierce multiplier to the ammo gadget, read from "custom 3" with a default of 1.
 * The description substitutes it in one of three formats.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ArmourPiercingGadgetData : AmmoGadgetData{
    private         int         _slotArmourPierceMultiplier;
    public          float       armourPierceMultiplier { get { return GetFloat(_slotArmourPierceMultiplier); } }

    public          ArmourPiercingGadgetData(Dictionary<string, object> values) : base(values) {}    
    /// <summary>
    /// Only the first placeholder variant found is replaced. With a multiplier of 1.5,
    /// "[dumdum:mul]" becomes 1.5, "[dumdum:mul%]" becomes 150 percent and "[dumdum:mul&amp;]"
    /// becomes 50 percent, the part above 1.
    /// </summary>
    protected override string   ProcessDescription() {
        string text = base.ProcessDescription();
        if(text.IndexOf("[dumdum:mul]") >= 0)
            text = text.Replace("[dumdum:mul]", armourPierceMultiplier.ToString());
        else if(text.IndexOf("[dumdum:mul%]") >= 0)
            text = text.Replace("[dumdum:mul%]", armourPierceMultiplier.ToString("P0"));
        else if(text.IndexOf("[dumdum:mul&]") >= 0)
            text = text.Replace("[dumdum:mul&]", (armourPierceMultiplier - 1f).ToString("P0"));
        return text;
    }

    /// <summary>
    /// Counts one slot on top of the ammo chain's requirement, matching the single Add in Update.
    /// </summary>
    protected override int      GetSlotRequirement() { return 1 + base.GetSlotRequirement(); }
    public override void        Update(Dictionary<string, object> values) {
        base                    .Update(values);
        _slotArmourPierceMultiplier = _data.Add(1f);
        ReadFloatData           (values, "custom 3", _slotArmourPierceMultiplier, 1f);
    }
}
