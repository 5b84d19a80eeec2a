/*
 * Serializable bus settings: a mixer group plus spatial blend and a distance range.
 */
using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public struct AudioBus
{
    public AudioMixerGroup group;
    public float spatialBlend, minDistance, maxDistance;
}
