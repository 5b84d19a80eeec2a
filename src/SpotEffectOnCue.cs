/*
 * Plays a foley asset when cued, after a randomized delay and a chance roll, through the game
 * controller's AudioController, either on the dub bus, attached to this transform, or at its
 * position. Some layers cap how many effects play at once across every instance: a static table
 * counts the slots in use, PlayFoley takes one, and the slot is given back when OnDisable stops a
 * held loop or when ReleaseLayerWhenDone sees a one-shot end. cookie holds only a looping sound's
 * handle; oneShots counts one-shots still playing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Brameren;

public class SpotEffectOnCue : GameAgent
{
    [Tooltip("The name of the cue to call (in code) when this effect should play, must be empty to play when activated")]
    public string cueName;
    public FoleyAsset foley;
    [Tooltip("The initial delay before the effect is played")]
    [Range(0, 10)] public float delay;
    [Range(0, 10)] public float delayVariation;
    public SpotEffectLayer layer;
    [Range(0, 1)] [Tooltip("How likely it is that the effect is played")] public float chance = 1;
    public SpotEffectPriority priority = SpotEffectPriority.Normal;
    [Tooltip("If the effect should be attached (only needed for non-static objects)")]
    public bool attached, dub;

    /// <summary>
    /// -1 means no looping sound is held.
    /// </summary>
    protected int cookie;
    // Layer slots held by one-shots that are still playing.
    int oneShots;

    /// <summary>
    /// Shared by every instance: Birds allows three at once, and Radio and Truck one each. A layer
    /// other than None that is missing here reads as max 0, so it never plays.
    /// </summary>
    private static readonly Dictionary<SpotEffectLayer, SpotEffectLayerInfo> layers = new Dictionary<SpotEffectLayer, SpotEffectLayerInfo>()
    {
        { SpotEffectLayer.Birds, (byte)3 },
        { SpotEffectLayer.Radio, (byte)1 },
        { SpotEffectLayer.Truck, (byte)1 }
    };

    protected void Awake()
    {
        // Starts with no held sound, so OnDisable stops nothing before the first play.
        cookie = -1;
    }

    protected void OnDisable()
    {
        // Only a held loop is stopped here and its slot returned; one-shot slots are handled by
        // the loop below.
        if (cookie != -1)
        {
            var gc = gameController;
            if ((gc != null) && (gc.audio != null))
            {
                gc.audio.Stop(cookie);
            }

            ReleaseLayer();
        }
        cookie = -1;
        // Deactivation stops the coroutines that would give the one-shots' slots back.
        for (; oneShots > 0; --oneShots)
            ReleaseLayer();
    }

    void ReleaseLayer()
    {
        if (layer != SpotEffectLayer.None)
        {
            SpotEffectLayerInfo i;
            // A missing entry reads as count 0 and max 0.
            layers.TryGetValue(layer, out i);
            --i;
            layers[layer] = i;
        }
    }

    // A one-shot's cookie goes stale when its sound ends; its layer slot is given back then,
    // unless OnDisable gave it back first.
    IEnumerator ReleaseLayerWhenDone(AudioController ac, int oneShot)
    {
        ++oneShots;
        // Polls once per frame until the controller no longer returns a source for the handle.
        while (ac.GetSource(oneShot) != null)
        {
            yield return null;
        }
        if (oneShots > 0)
        {
            --oneShots;
            ReleaseLayer();
        }
    }

    public void Cue()
    {
        CueWithName(null);
    }

    public void CueWithName(string name)
    {
        // An empty cueName answers every cue, including Cue's null; otherwise only an exact name
        // match plays.
        if (string.IsNullOrEmpty(cueName) || (cueName == name))
        {
            float cueDelay = delayVariation * PRandom.PlusMinusOne(ref FoleyAsset.seed) + delay;

            if (cueDelay <= 0)
            {
                PlayFoley();
            }
            else
            {
                // Invoke finds PlayFoley by its name string, so renaming the method breaks delayed
                // cues.
                Invoke("PlayFoley", cueDelay);
            }
        }
    }

    protected void PlayFoley()
    {
        // The chance roll uses the game controller's seed, not FoleyAsset.seed.
        if (PRandom.ZeroToOne(ref gameController.gameSeed) <= chance)
        {
            if (layer != SpotEffectLayer.None)
            {
                SpotEffectLayerInfo i;
                layers.TryGetValue(layer, out i);
                // Postfix ++ tests the count before the increment, so with Birds' max of 3 the
                // counts 0, 1 and 2 pass and a fourth concurrent cue returns; the raised count is
                // stored only when the test passes.
                if (!i++)
                {
                    return;
                }
                layers[layer] = i;
            }

            // Maps High to 127, Normal to 128 and Low to 129.
            int prio = priority == SpotEffectPriority.High ? 127 : (priority == SpotEffectPriority.Low ? 129 : 128);

            AudioController ac = gameController.audio;

            if (dub)
            {
                // dub plays on the dub bus at the origin, ignoring attached.
                cookie = ac.PlayAt(ac.dubBus, foley, Vector3.zero, prio, 1);
            }
            else if (attached && !gameObject.isStatic)
            {
                // attached is honoured only for objects not marked static.
                cookie = ac.PlayOn(ac.foleyBus, foley, transform, prio, 1);
            }
            else
            {
                cookie = ac.PlayAt(ac.foleyBus, foley, transform.position, prio, 1);
            }

            // A one-shot hands its handle to the coroutine that frees the slot when the sound
            // ends, so cookie keeps only loops for OnDisable to stop.
            if ((cookie != -1) && !ac.GetSource(cookie).loop)
            {
                StartCoroutine(ReleaseLayerWhenDone(ac, cookie));
                cookie = -1;
            }
        }
    }
}
