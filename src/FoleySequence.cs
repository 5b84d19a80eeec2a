/*
 * Foley asset built from an array of cues. It reports the mean of each cue's randomized volume and
 * passes playback, together with itself, to the AudioController.
 */
using UnityEngine;
using Brameren;

public class FoleySequence : FoleyAsset
{
    public FoleyCue[] cues;

    public override float GetVolume()
    {
        int num = cues.Length;
        float volume = 0f;
        for (int i = 0; i < num; ++i)
        {
            volume += cues[i].GetVolume();
        }
        // With an empty cues array this divides 0 by 0 and returns NaN.
        volume /= (float)num;
        return volume;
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
