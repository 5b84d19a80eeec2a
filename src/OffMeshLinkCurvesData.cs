/*
 * A serializable pair of animation curves for speed and height on a link.
 */
using UnityEngine;

[System.Serializable]
public struct OffMeshLinkCurvesData
{
  public AnimationCurve speed;

  public AnimationCurve height;
}
