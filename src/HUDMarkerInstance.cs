/*
 * Serializable link between a UI rect and a world transform, with settings for offset, clamping to
 * the view, and distance-based offset scaling.
 */
using System;
using UnityEngine;

[System.Serializable]
public struct HUDMarkerInstance
{
    public RectTransform twoDeeObject;
    public Transform threeDeeObject;
    public Vector3 offset;
    public bool clampToView;
    public float clampMargin;
    public bool scaleOffset;
    public float minDistSqr, maxDistSqr;
    public float minOffset, maxOffset;
}
