/*
 * Gadget definition tied to a rifle mod named in "custom 1". The mod is looked up lazily and
 * supplies the bonus accuracy token in the description.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SniperGadgetData : GadgetData {
    public          string      modName;
    private         RifleMod    _mod;

    /// <summary>
    /// The base constructor has already run Update, so modName is set after all slots are read.
    /// Update itself does not read it.
    /// </summary>
    public SniperGadgetData(Dictionary<string, object> values) : base(values) {
        GadgetDataFactory.Set(values, "custom 1", out modName);
    }

    /// <summary>
    /// Looks up the mod on first access and caches it. While the lookup returns null, it is retried
    /// on each access.
    /// </summary>
    public RifleMod             mod { get { if(!string.IsNullOrEmpty(modName) && _mod == null) _mod = Constants.FindRifleMod(modName); return _mod; } }
    protected override string   ProcessDescription() { 
        string textProc = base.ProcessDescription();
        if(textProc.IndexOf("[riflemod:bonusaccuracy]") >= 0 && mod != null)
            textProc = textProc.Replace("[riflemod:bonusaccuracy]", mod.bonusAccuracy.ToString());
        return textProc;
    }
}
