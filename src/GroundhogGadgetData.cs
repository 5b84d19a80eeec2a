/*
 * Describes a gadget with a speed value (default 1) and a stamina drain (default 3). The speed is
 * formatted into the description as a scaled number.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class GroundhogGadgetData : GadgetData {
    private         int     _slotSpeed;
    private         int     _slotStaminaDrain;
    public          float   speed           { get { return GetFloat(_slotSpeed); } }
    public          float   staminaDrain    { get { return GetFloat(_slotStaminaDrain); } }

    public          GroundhogGadgetData(Dictionary<string, object> values) : base(values) {}
    /// <summary>
    /// The description is used as a composite format string whose {0} receives speed times 100, so
    /// a speed of 1.5 shows as 150.
    /// </summary>
    protected override string   ProcessDescription() { return string.Format(base.ProcessDescription(), speed * 100f); }
    /// <summary>
    /// Two slots, for speed and stamina drain.
    /// </summary>
    protected override int      GetSlotRequirement() { return 2 + base.GetSlotRequirement(); }
    public override void        Update(Dictionary<string, object> values) {
        base                    .Update(values);
        _slotSpeed              = _data.Add(1f);
        _slotStaminaDrain       = _data.Add(3f);
        ReadFloatData           (values, "custom 1", _slotSpeed, 1f);
        ReadFloatData           (values, "custom 2", _slotStaminaDrain, 3f);
    }
}
