/*
 * Serializable record pairing an audio source and a target transform with a volume and an int
 * cookie.
 */
using UnityEngine;

[System.Serializable]
public struct AudioState
{
    public AudioSource source;
    public Transform target;
    public float volume;
    public int cookie;
}
