/*
 * Describes a gadget whose use yields one of several prizes. "custom 1" is a comma-separated list
 * of prize ids and "custom 2" the matching integer weights, which GadgetSlot rolls against.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SurpriseGadgetData : GadgetData {
    public      List<string>    prizes              = new List<string>();
    public      List<int>       probabilities       = new List<int>();

    /// <summary>
    /// Both keys must hold strings, and int.Parse throws on a non-numeric weight. A count mismatch
    /// between prizes and weights is only logged.
    /// </summary>
    public SurpriseGadgetData(Dictionary<string, object> values) : base(values) { 
        string[] split = (values["custom 1"] as string).Split(',');
        for(int i = 0; i < split.Length; i++)
            prizes.Add(split[i]);
        split = (values["custom 2"] as string).Split(',');
        for(int i = 0; i < split.Length; i++) 
            probabilities.Add(int.Parse(split[i]));
        if(prizes.Count != probabilities.Count) Brameren.Debug.LogError("ERROR PARSING SURPRISE GADGETS!");
    }
}
