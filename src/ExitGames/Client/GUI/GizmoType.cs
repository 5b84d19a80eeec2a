/*
 * Four gizmo shapes: sphere and cube, each in wire or solid form.
 */
using UnityEngine;

namespace ExitGames.Client.GUI
{
  public enum GizmoType
  {
    WireSphere,
    Sphere,
    WireCube,
    Cube,
  }
}
