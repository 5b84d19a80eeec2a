/*
 * Plays named foley cues that fade between a minimum and a maximum volume. CueIn starts or keeps
 * the matching cue and sets it to fade in while every other cue fades out; CueOut sets one cue, or
 * all of them with "*", to fade out. Update moves each live cue's volume toward its target every
 * frame and stops it at zero. Sounds come from AudioController.FindOrLoad and are attached to this
 * transform or played on the dub bus; as in SpotEffect, autoPlay cues in once both OnEnable and
 * Start have run.
 */
using System;
using UnityEngine;
using Brameren;

public class SpotEffectWithFade : GameAgent
{
    [Serializable]
    public struct CueData
    {
        public string name;
        public FoleyAsset foley;
        [Range(0, 1)] public float minVolume;
        [Range(0, 1)] public float maxVolume;
        [Range(0, 60)] public float fadeInTime;
        [Range(0, 60)] public float fadeOutTime;

        /// <summary>
        /// cookie is -1 when no sound is held; mulVolume is the foley's randomized volume taken at
        /// cue-in; fadeIn picks maxVolume and fadeInTime over minVolume and fadeOutTime.
        /// </summary>
        internal int cookie;
        internal float mulVolume;
        internal bool fadeIn;
    }

    public CueData[] cues;
    public SpotEffectPriority priority = SpotEffectPriority.Normal;
    public bool dub, autoPlay;

    private AudioController audio;
    /// <summary>
    /// Cleared on disable, so the next enable, or a PlayFoley while disabled, reloads the
    /// controller and resets every handle to -1.
    /// </summary>
    private bool inited;

    protected byte startMask;

    protected void OnEnable()
    {
        if (!inited)
        {
            audio = AudioController.FindOrLoad();
            for (int i = 0, num = cues.Length; i < num; ++i)
            {
                cues[i].cookie = -1;
            }
            inited = true;
        }

        // startMask is never cleared, so each re-enable after Start runs autoPlay again.
        if ((startMask |= 1) == (byte)3)
        {
            OnLateEnable();
        }
    }

    protected void Start()
    {
        if ((startMask |= 2) == 3)
        {
            OnLateEnable();
        }
    }

    protected void OnLateEnable()
    {
        if (autoPlay)
        {
            CueIn();
        }
    }

    protected void OnDisable()
    {
        for (int i = 0, num = cues.Length; i < num; ++i)
        {
            if (cues[i].cookie >= 0)
            {
                if (audio != null)
                {
                    audio.Stop(cues[i].cookie);
                }
                cues[i].cookie = -1;
            }
        }
        inited = false;
    }

    public float CueIn()
    {
        return CueInWithName(null);
    }

    public float CueInWithName(string name)
    {
        float time = 0f;

        for (int i = 0, num = cues.Length; i < num; ++i)
        {
            // A null name matches cues whose name is the empty string; if several cues match, the
            // last one's fade-in time is returned.
            if (cues[i].name == (name ?? string.Empty))
            {
                time = PlayFoley(i);
            }
            else
            {
                // Non-matching cues are not stopped; Update fades them down to minVolume.
                cues[i].fadeIn = false;
            }
        }

        return time;
    }

    public float CueOut()
    {
        return CueOutWithName(null);
    }

    public float CueOutWithName(string name)
    {
        float time = 0f;

        if ((name != null) && (name == "*"))
        {
            for (int i = 0, num = cues.Length; i < num; ++i)
            {
                cues[i].fadeIn = false;
                // "*" fades out every cue and returns the longest fade-out time, for example 5
                // from times of 2 and 5.
                time = Mathf.Max(time, cues[i].fadeOutTime);
            }
        }
        else
        {
            for (int i = 0, num = cues.Length; i < num; ++i)
            {
                // Only the first cue with that name changes; 0 is returned when none matches.
                if (cues[i].name == (name ?? string.Empty))
                {
                    cues[i].fadeIn = false;
                    return cues[i].fadeOutTime;
                }
            }
        }

        return time;
    }

    protected float PlayFoley(int index)
    {
        if (!inited)
        {
            // Calling OnEnable here also sets startMask bit 1, which runs autoPlay if Start has
            // already run.
            OnEnable();
        }

        // A cue already playing is not restarted; only its fade direction and mulVolume are
        // renewed.
        if (cues[index].cookie == -1)
        {
            int prio = priority == SpotEffectPriority.High ? 127 : (priority == SpotEffectPriority.Low ? 129 : 128);
            if (dub)
            {
                // New sounds start at minVolume and fade up from there.
                cues[index].cookie = audio.PlayAt(audio.dubBus, cues[index].foley, Vector3.zero, prio, cues[index].minVolume);
            }
            else
            {
                cues[index].cookie = audio.PlayOn(audio.foleyBus, cues[index].foley, transform, prio, cues[index].minVolume);
            }
        }

        // A new random draw on each cue-in, which scales both fade targets.
        cues[index].mulVolume = cues[index].foley.GetVolume();
        cues[index].fadeIn = true;

        return cues[index].fadeInTime;
    }

    protected void Update()
    {
        for (int i = 0, num = cues.Length; i < num; ++i)
        {
            int cookie = cues[i].cookie;
            if (cookie == -1)
            {
                continue;
            }

            AudioSource src = audio.GetSource(cookie);
            // The controller can end the sound by itself; a missing source frees the handle.
            if (src == null)
            {
                cues[i].cookie = -1;
                continue;
            }

            float volume = audio.GetVolume(cookie);
            float fadeVolume = cues[i].fadeIn ? cues[i].maxVolume : cues[i].minVolume;
            float fadeTime = cues[i].fadeIn ? cues[i].fadeInTime : cues[i].fadeOutTime;

            // Each frame closes deltaTime/fadeTime of the remaining gap, for example about 0.8%
            // per frame at 60 fps with fadeTime 2. A fadeTime of 0 gives an infinite factor, which
            // Mathf.Lerp clamps to 1, so the volume jumps to the target.
            volume = Mathf.Lerp(volume, fadeVolume * cues[i].mulVolume, Time.deltaTime * (1f / fadeTime));

            audio.SetVolume(cookie, volume);
            // The stop is reached only with a target of zero, which needs a minVolume of 0.
            if (volume <= 0)
            {
                audio.Stop(cookie);
                cues[i].cookie = -1;
            }
        }
    }
}
