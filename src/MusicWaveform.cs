/*
 * A serializable audio clip paired with an int segment count.
 */
using UnityEngine;

[System.Serializable]
public struct MusicWaveform {

  public AudioClip clip;
  public int segments;

}
