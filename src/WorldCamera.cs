using UnityEngine;

/// <summary>
/// A fixed view over the level that the thief camera uses while this object is active.
/// </summary>
public class WorldCamera : MonoBehaviour
{
    public float cameraFOV = 60f;

    public Vector3 cameraPosition { get { return transform.position; } }

    public Quaternion cameraRotation { get { return transform.rotation; } }

    protected void OnEnable()
    {
        ThiefCamera.worldCamera = this;
    }

    protected void OnDisable()
    {
        if (ThiefCamera.worldCamera == this)
        {
            ThiefCamera.worldCamera = null;
        }
    }
}
