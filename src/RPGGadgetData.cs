/*
 * Describes a gadget with a flight speed, an effect duration and a movement scale, read from
 * "custom 1" to "custom 3" with a default of 1 each. The effect duration is filled into the
 * description.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class RPGGadgetData : GadgetData {
    private         int     _slotFlightSpeed;
    private         int     _slotEffectDuration;
    private         int     _slotMovementScale;

    public      float       flightSpeed     { get { return GetFloat(_slotFlightSpeed); } }
    public      float       effectDuration  { get { return GetFloat(_slotEffectDuration); } }       
    public      float       movementScale   { get { return GetFloat(_slotMovementScale); } }

    public RPGGadgetData(Dictionary<string, object> values) : base(values) {  }
    protected override string   ProcessDescription() { 
        string str = base.ProcessDescription();
        // The effect duration token is replaced after the base class has handled its own tokens.
        if(str.IndexOf("[rpg:fxdur]") >= 0) str = str.Replace("[rpg:fxdur]", effectDuration.ToString());
        return str;
    }
    protected override int  GetSlotRequirement() { return 2 + base.GetSlotRequirement(); }
    /// <summary>
    /// Slots are added for flight speed, effect duration and movement scale after the base slots.
    /// Their indices are reassigned on every Update because BeginUpdate clears the store.
    /// </summary>
    public override void    Update(Dictionary<string, object> values) {
        base                    .Update(values);
        _slotFlightSpeed        = _data.Add(1f);
        _slotEffectDuration     = _data.Add(1f);
        _slotMovementScale      = _data.Add(1f);
        ReadFloatData           (values, "custom 1", _slotFlightSpeed, 1f);
        ReadFloatData           (values, "custom 2", _slotEffectDuration, 1f);
        ReadFloatData           (values, "custom 3", _slotMovementScale, 1f);
    }
}
