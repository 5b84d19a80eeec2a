/*
 * Serializable settings for one cue of a foley sound: a distance range, base volume, pitch and
 * delay with a variation for each, plus loop, mute and solo flags. Each getter adds variation
 * times a PlusMinusOne draw to its base value.
 */
using System;
using UnityEngine;
using Brameren;

[Serializable]
public class FoleyCue
{
    public FoleySound foley;
    [Range(0, 1000)] public float minDistance;
    [Range(0, 1000)] public float maxDistance;
    [Range(0, 1)] public float volumeVariation;
    [Range(0, 1)] public float pitchVariation;
    [Range(0, 10)] public float delay;
    [Range(0, 1)] public float delayVariation;
    [Range(0, 1)] public float volume = 1;
    [Range(0, 5)] public float pitch = 1;

    public bool loop, mute, solo;

    public float GetVolume()
    {
        // The result is not clamped, so it can leave the inspector Range, and each draw shares
        // FoleyAsset.seed by ref with every other foley draw.
        return volumeVariation * PRandom.PlusMinusOne(ref FoleyAsset.seed) + volume;
    }

    public float GetPitch()
    {
        return pitchVariation * PRandom.PlusMinusOne(ref FoleyAsset.seed) + pitch;
    }

    public float GetDelay()
    {
        return delayVariation * PRandom.PlusMinusOne(ref FoleyAsset.seed) + delay;
    }
}
