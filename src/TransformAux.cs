using UnityEngine;

public static class TransformAux
{
    /// <summary>
    /// Parents t under parent and puts it at the parent's origin and orientation; the local scale
    /// is left as it is.
    /// </summary>
    public static void SnapToParent(this Transform t, Transform parent)
    {
        t.parent = parent;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
    }
}
