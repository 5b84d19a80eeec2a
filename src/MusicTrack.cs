/*
 * ScriptableObject holding a track's intro, loop and outro waveforms and its volume, and choosing
 * the waveform for a cue.
 */
using System;
using UnityEngine;
using Brameren;

public class MusicTrack : ScriptableObject
{
    public MusicWaveform intro;
    public MusicWaveform loop;
    public MusicWaveform outro;
    [Range(0, 2)] public float volume = 1;

    public MusicWaveform GetWaveformForCue(MusicCue cue)
    {
        switch (cue)
        {
            case MusicCue.Intro:
                // A track without an intro clip starts directly on its loop.
                return intro.clip != null ? intro : loop;
            case MusicCue.Outro:
                return outro;
            default:
                // Any other cue gets an empty waveform, which callers reject because its clip is
                // null.
                return default(MusicWaveform);
        }
    }
}
