/*
 * Describes an EMP gadget with a radius and an effect duration, each read into its own slot with a
 * default of 1. The radius is filled into the description text.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EMPGadgetData : GadgetData {
    private         int     _slotRadius;
    private         int     _slotEffectDuration;

    public      float       radius           { get { return GetFloat(_slotRadius); } }
    public      float       effectDuration   { get { return GetFloat(_slotEffectDuration); } }       

    public EMPGadgetData(Dictionary<string, object> values) : base(values) {  }
    protected override string   ProcessDescription() { 
        string str = base.ProcessDescription();
        // The radius token is replaced after the base class has handled its own tokens. The effect
        // duration has no token here.
        if(str.IndexOf("[emp:radius]") >= 0) str = str.Replace("[emp:radius]", radius.ToString());
        return str;
    }
    /// <summary>
    /// Two slots, for radius and effect duration, matching the two Adds in Update.
    /// </summary>
    protected override int  GetSlotRequirement() { return 2 + base.GetSlotRequirement(); }
    public override void    Update(Dictionary<string, object> values) {
        base                    .Update(values);
        _slotRadius             = _data.Add(1f);
        _slotEffectDuration     = _data.Add(1f);
        ReadFloatData           (values, "custom 1", _slotRadius, 1f);
        ReadFloatData           (values, "custom 2", _slotEffectDuration, 1f);
    }
}
