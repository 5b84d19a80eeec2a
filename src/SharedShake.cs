/*
 * Shakes this object's local position around its rest point. The strength comes from a static
 * amplitude shared by every instance, and only instances whose shakeTag matches the static
 * filterTag respond. Each instance eases its own amp toward that amplitude. It records its rest
 * position when shaking starts and restores it when amp reaches zero.
 */
using UnityEngine;
using Brameren;

/**
* Shakes an object.
*/
class SharedShake : MonoBehaviour
{
    // store a filter tag for objects to compare with.
    public static string filterTag = string.Empty;
    public static float amplitude = 0f;
    /// <summary>
    /// Shared by all instances and passed by reference when picking each shake's phase offsets.
    /// </summary>
    private static int seed = 73289;

    public float multiplier = 1f;
    public string shakeTag = string.Empty;

    private Vector3 originalPos;
    private float amp;
    private float saltX, saltY;
    private bool shaking = false;
    private bool blocked = false;

    public void Cancel()
    {
        shaking = false;
        // This also zeroes the shared amplitude, so it stops every instance's shake, not just this
        // one.
        amp = amplitude = 0;
        transform.localPosition = originalPos;
    }

    public void BlockShaking()
    {
        blocked = true;
        // Records the rest position before Cancel, so Cancel restores the object to where it is
        // now.
        originalPos = transform.localPosition;
        Cancel();
    }

    public void ResumeShaking()
    {
        blocked = false;
    }

    protected void Update()
    {
        if (blocked || shakeTag != filterTag)
        {
            return;
        }

        // Eases toward the shared target. For example, at 60 fps the factor is 0.25, so amp covers
        // a quarter of the remaining gap each frame.
        amp = Mathf.Lerp(amp, amplitude, Time.deltaTime * 15);

        // The lerp only approaches zero, so near-zero values are snapped to zero to let the shake
        // end.
        if (Mathf.Approximately(0f, amp))
        {
            amp = 0;
        }

        if (amp > 0)
        {
            if (!shaking)
            {
                originalPos = transform.localPosition;
                saltX = PRandom.PlusMinusOne(ref seed, 0);
                saltY = PRandom.PlusMinusOne(ref seed, 0);
                shaking = true;
            }

            float t = Time.timeSinceLevelLoad;
            Vector3 localPosition = transform.localPosition;
            // Separate phase offsets stop instances from moving in step. Each axis moves at most
            // amp times multiplier from the rest position.
            float a = t + saltX;
            float xOffset = Mathf.Sin(a * 80);
            float b = t + saltY;
            float yOffset = Mathf.Cos(b * 80);
            localPosition.x = originalPos.x + xOffset * amp * multiplier;
            localPosition.y = originalPos.y + yOffset * amp * multiplier;
            transform.localPosition = localPosition;
        }
        else if (shaking)
        {
            shaking = false;
            transform.localPosition = originalPos;
        }
    }

}
