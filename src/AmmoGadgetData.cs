/*
 * Extends the sniper gadget definition with one recoil value. The value is read from "custom 2"
 * with a default of 0.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AmmoGadgetData : SniperGadgetData {
    private         int     _slotRecoil;
    public          float   recoil { get { return GetFloat(_slotRecoil); } }

    public AmmoGadgetData(Dictionary<string, object> values) : base(values) {  }
    protected override int  GetSlotRequirement() { return 1 + base.GetSlotRequirement(); }
    public override void    Update(Dictionary<string, object> values) {
        base                .Update(values);
        // The slot is added after base.Update, so its index follows every base slot.
        // GetSlotRequirement counts it with the extra 1.
        _slotRecoil         = _data.Add(0);
        ReadFloatData       (values, "custom 2", _slotRecoil, 0f);
    }
}
