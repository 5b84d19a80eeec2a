/*
 * A music request holds a scheduled time and a length as doubles, a name, an AudioSource, a track,
 * a waveform, a tag and an intro or outro cue.
 */
using UnityEngine;

public enum MusicCue {
  Intro,
  Outro
}

public struct MusicRequest {

  public double schedTime;
  public double length;

  public string name;

  public AudioSource source;

  public MusicTrack track;
  public MusicWaveform waveform;
  public MusicTag tag;
  public MusicCue cue;

}
