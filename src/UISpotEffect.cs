/*
 * Uses the same OnEnable-plus-Start gate as SpotEffect, but cues a UI effect; startMask stays set,
 * so each re-enable cues again.
 */
using UnityEngine;
using Brameren;

public class UISpotEffect : UISpotEffectOnCue
{
    protected byte startMask;

    protected void OnEnable()
    {
        if ((startMask |= 1) == (byte)3)
        {
            OnLateEnable();
        }
    }

    protected void Start()
    {
        if ((startMask |= 2) == (byte)3)
        {
            OnLateEnable();
        }
    }

    protected void OnLateEnable()
    {
        Cue();
    }
}
