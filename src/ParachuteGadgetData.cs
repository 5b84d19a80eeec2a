/*
 * Describes a parachute gadget with a launch count (default 2), a between-covers flag and a fall
 * speed multiplier. The multiplier is read through ReadRange with bounds 0.1 and 10 and a default
 * of 1.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ParachuteGadgetData : GadgetData {
    private     int     _slotNumLaunched;
    private     int     _slotBetweenCovers;
    private     int     _slotFallSpeedMul;
    public      int     numLaunched { get { return GetInt(_slotNumLaunched); } }
    /// <summary>
    /// Stored as 0 or 1 by ReadBoolData, and any non-zero value reads as true.
    /// </summary>
    public      bool    betweenCovers { get { return 0 != GetInt(_slotBetweenCovers); } }
    public      float   fallSpeedMul { get { return GetFloat(_slotFallSpeedMul); } }
    

    public ParachuteGadgetData(Dictionary<string, object> values) : base(values) {}
    protected override string   ProcessDescription() { 
        // The description's {0} receives the launch count.
        return string.Format(base.ProcessDescription(), numLaunched);
    }
    /// <summary>
    /// Three slots, matching the three Adds in Update.
    /// </summary>
    protected override int  GetSlotRequirement() { return 3 + base.GetSlotRequirement(); }
    public override void Update(Dictionary<string, object> values) {
        base                .Update(values);
        _slotNumLaunched    = _data.Add(2);
        _slotBetweenCovers  = _data.Add(0);
        _slotFallSpeedMul   = _data.Add(1f);
        ReadIntData         (values,    "custom 1",     _slotNumLaunched, 2);
        ReadBoolData        (values,    "custom 2",     _slotBetweenCovers);
        ReadRange           (values,    "custom 3",     0.1f, 10f, _slotFallSpeedMul, 1f);
    }
}
