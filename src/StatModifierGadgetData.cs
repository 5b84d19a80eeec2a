using Brameren;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Describes a gadget that changes a stat by a modifier (default 1), with a group flag and an extra
/// value read from "custom 1" to "custom 3".
/// </summary>
[System.Serializable]
public class StatModifierGadgetData : GadgetData {
    private         int     _slotModifier;
    private         int     _slotGroup;
    private         int     _slotExtra;

    public      float       modifier    { get { return GetFloat(_slotModifier); } }
    public      bool        group       { get { return 0 != GetInt(_slotGroup); } }

    public float extra { 
        get { return GetFloat(_slotExtra); }
    }

    public StatModifierGadgetData(Dictionary<string, object> values) : base(values) {  }
    /// <summary>
    /// Tries three tokens in order and replaces only the first one found; "[statmod:mod&amp;]" with
    /// a modifier of 1.25 gives 25 percent. With no token, the text is used as a format string: {0}
    /// is the modifier, {1} it times 100 and {2} (1 - modifier) times 100, so 0.75 gives 0.75, 75
    /// and 25.
    /// </summary>
    protected override string   ProcessDescription() { 
        string str = base.ProcessDescription();
        if(str.IndexOf("[statmod:mod]") >= 0) str = str.Replace("[statmod:mod]", modifier.ToString());
        else if(str.IndexOf("[statmod:mod%]") >= 0) str = str.Replace("[statmod:mod%]", modifier.ToString("P0"));
        else if(str.IndexOf("[statmod:mod&]") >= 0) str = str.Replace("[statmod:mod&]", (modifier - 1f).ToString("P0"));
        else str = string.Format(str, modifier, modifier * 100f, (1 - modifier) * 100f);
        return str;
    }
    /// <summary>
    /// Three slots, matching the three Adds in Update.
    /// </summary>
    protected override int  GetSlotRequirement() { return 3 + base.GetSlotRequirement(); }
    public override void    Update(Dictionary<string, object> values) {
        base                    .Update(values);
        _slotModifier           = _data.Add(1f);
        _slotGroup              = _data.Add(0);
        _slotExtra              = _data.Add(0f);
        ReadFloatData           (values, "custom 1", _slotModifier, 1f);
        ReadBoolData            (values, "custom 2", _slotGroup, false);
        ReadFloatData           (values, "custom 3", _slotExtra, 0f);
    }
}
