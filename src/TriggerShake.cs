using UnityEngine;

/// <summary>
/// Starts and stops the shared shake for the objects tagged with a given shake tag.
/// </summary>
public class TriggerShake : MonoBehaviour
{
    public float amplitude = 5f;

    public void StartShakeTag(string tag)
    {
        SharedShake.filterTag = tag;
        SharedShake.amplitude = amplitude;
    }

    public void StopShake()
    {
        SharedShake.amplitude = 0f;
    }
}
