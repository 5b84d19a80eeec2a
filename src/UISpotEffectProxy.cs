/*
 * Forwards Cue or CueWithName to each UISpotEffectOnCue in its array, skipping null entries, so
 * one UI event can sound several effects.
 */
using UnityEngine;
using Brameren;

public class UISpotEffectProxy : MonoBehaviour
{
    public UISpotEffectOnCue[] spotEffects;

    public void CueByProxy()
    {
        for (int i = 0; i < spotEffects.Length; ++i)
        {
            if (spotEffects[i] != null)
            {
                spotEffects[i].Cue();
            }
        }
    }

    public void CueWithNameByProxy(string name)
    {
        for (int i = 0; i < spotEffects.Length; ++i)
        {
            if (spotEffects[i] != null)
            {
                spotEffects[i].CueWithName(name);
            }
        }
    }
}
