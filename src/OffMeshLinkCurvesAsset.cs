/*
 * Asset holding one curve data set per off-mesh link kind. GetTypeForArea maps a navigation area
 * number to a link type, and GetData returns the field for that type.
 */
using UnityEngine;

public class OffMeshLinkCurvesAsset : ScriptableObject
{
    /// <summary>
    /// Fields are matched to types only through the switch in GetData, so a new field also needs a
    /// case there.
    /// </summary>
    public OffMeshLinkCurvesData drop2m;
    public OffMeshLinkCurvesData scramble2m;
    public OffMeshLinkCurvesData vault1m;
    public OffMeshLinkCurvesData zipline;
    public OffMeshLinkCurvesData jumpAcross;
    public OffMeshLinkCurvesData SpringJump;
    public OffMeshLinkCurvesData Jump2m;
    public OffMeshLinkCurvesData ExitLevelDive;

    public static OffMeshLinkCurvesType GetTypeForArea(int area)
    {
        // Areas 2 to 9 each map to one type; note that 4 is Zipline and 5 is Vault1m. Every other
        // area, 0 and 1 included, gives Auto.
        switch (area)
        {
            case 2: return OffMeshLinkCurvesType.Drop2m;
            case 3: return OffMeshLinkCurvesType.Scramble2m;
            case 4: return OffMeshLinkCurvesType.Zipline;
            case 5: return OffMeshLinkCurvesType.Vault1m;
            case 6: return OffMeshLinkCurvesType.JumpAcross;
            case 7: return OffMeshLinkCurvesType.SpringJump;
            case 8: return OffMeshLinkCurvesType.Jump2m;
            case 9: return OffMeshLinkCurvesType.ExitLevelDive;

            default: return OffMeshLinkCurvesType.Auto;
        }
    }

    public bool GetData(OffMeshLinkCurvesType type, out OffMeshLinkCurvesData data)
    {
        // Auto, or any type without a case, returns false with data left at its default value, so
        // check the result before using data.
        switch (type)
        {
            case OffMeshLinkCurvesType.Drop2m:        data = drop2m;        return true;
            case OffMeshLinkCurvesType.Scramble2m:    data = scramble2m;    return true;
            case OffMeshLinkCurvesType.Zipline:       data = zipline;       return true;
            case OffMeshLinkCurvesType.Vault1m:       data = vault1m;       return true;
            case OffMeshLinkCurvesType.JumpAcross:    data = jumpAcross;    return true;
            case OffMeshLinkCurvesType.SpringJump:    data = SpringJump;    return true;
            case OffMeshLinkCurvesType.Jump2m:        data = Jump2m;        return true;
            case OffMeshLinkCurvesType.ExitLevelDive: data = ExitLevelDive; return true;
        }
        data = default(OffMeshLinkCurvesData);
        return false;
    }
}
