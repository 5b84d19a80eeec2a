using UnityEngine;

/// <summary>
/// Puts a blob shadow of its size type under target while enabled.
/// </summary>
public class BlobShadow : MonoBehaviour
{
    public BlobShadowType type;
    public Transform target;

    protected void OnEnable()
    {
        if (target == null)
        {
            target = transform;
        }
        BlobShadowManager.Add(this);
    }

    protected void OnDisable()
    {
        BlobShadowManager.Remove(this);
    }
}
