/// <summary>
/// Auto is 0, so fields left at their default select it.
/// </summary>
public enum OffMeshLinkCurvesType
{
  Auto, // Alter based on link height.
  Drop2m,
  Scramble2m,
  Vault1m,
  Zipline,
  JumpAcross,
  SpringJump,
  Jump2m,
  ExitLevelDive,
  CURVED_TYPE_NONE = Auto,
  CURVED_TYPE_ZIPLINE = Zipline
}
