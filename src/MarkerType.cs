/// <summary>
/// Level markers: sniper and thief spawns, cover, spline points and off-mesh links.
/// </summary>
public enum MarkerType {
  SniperSpawn,
  ThiefSpawn,
  CoverPoint,
  SplinePoint,
  OffMeshLink
}
