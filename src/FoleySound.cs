/*
 * Foley asset that holds several audio clips and picks one per call through a weighted random
 * drawer. Base volume and pitch get a random variation added, and playback is passed, together
 * with this sound, to the AudioController.
 */
using System;
using UnityEngine;
using Brameren;

public class FoleySound : FoleyAsset
{
    public AudioClip[] audioClips;
    public bool loop;
    [Range(0, 1000)] public float minDistance = 4;
    [Range(0, 1000)] public float maxDistance = 400;
    [Range(0, 1)] public float volume = 1;
    [Range(0, 1)] public float volumeVariation = 0.05f;
    [Range(0, 5)] public float pitch = 1;
    [Range(0, 1)] public float pitchVariation = 0.05f;

    /// <summary>
    /// Not serialized, so after a load it is null and the next GetRandomAudioClip rebuilds it.
    /// </summary>
    [NonSerialized] public WeightedDecayRandom random;

    public override float GetVolume()
    {
        return volumeVariation * PRandom.PlusMinusOne(ref FoleyAsset.seed) + volume;
    }

    public float GetPitch()
    {
        return pitchVariation * PRandom.PlusMinusOne(ref FoleyAsset.seed) + pitch;
    }

    public AudioClip GetRandomAudioClip()
    {
        // Rebuilds the drawer when it is missing or its weight count no longer matches the clip
        // count, so Draw's index stays inside audioClips. For example, adding a fourth clip to
        // three resets the weights to the defaults for four.
        if ((this.random == null) || (this.random.weights.Length != audioClips.Length))
        {
            this.random = new WeightedDecayRandom();
            this.random.SetDefaultWeights(audioClips.Length);
        }
        return audioClips[this.random.Draw()];
    }

    public override int PlayAt(AudioController ac, AudioBus bus, Vector3 p, int prio, float volume)
    {
        return ac.PlayAt(bus, this, p, prio, volume);
    }

    public override int PlayOn(AudioController ac, AudioBus bus, Transform x, int prio, float volume)
    {
        return ac.PlayOn(bus, this, x, prio, volume);
    }
}
