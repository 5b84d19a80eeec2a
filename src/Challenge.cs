/*
 * Plain record for a challenge: a stat, a target value, a rewards map, a message and a timeframe.
 */
using System.Collections.Generic;
using UnityEngine;

public struct Challenge
{
    public int ID;
    public string stat;
    public float value;
    public Dictionary<string, object> rewards;
    public string message;
    public string timeframe;
}
