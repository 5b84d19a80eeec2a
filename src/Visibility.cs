using UnityEngine;

/// <summary>
/// Tracks whether the renderer on this object is seen by any camera, from the engine's
/// became-visible and became-invisible calls.
/// </summary>
public class Visibility : MonoBehaviour
{
    public bool isVisible { get; private set; }

    protected void OnBecameVisible()
    {
        isVisible = true;
    }

    protected void OnBecameInvisible()
    {
        isVisible = false;
    }
}
