using System;

/// <summary>
/// Defines the cloud regions supported by Photon Cloud. Used in CloudRegion property of PhotonPeer.
/// </summary>
/// <remarks>
/// You can use these like flags as well (common enums don't have flag-attributes per se).
/// </remarks>
[Flags]
public enum CloudRegionFlag
{
    /// <summary>European cloud region (Amsterdam).</summary>
    eu = 1 << 0,
 
    /// <summary>US East cloud region (Virginia).</summary>
    us = 1 << 1,
 
    /// <summary>Asian cloud region (Singapore).</summary>
    asia = 1 << 2,
 
    /// <summary>Japanese cloud region (Tokyo).</summary>
    jp = 1 << 3,
 
    /// <summary>Australian cloud region (Melbourne).</summary>
    au = 1 << 4,
 
    /// <summary>US West cloud region (San Jose).</summary>
    usw = 1 << 5,
 
    /// <summary>South American cloud region (Sao Paulo).</summary>
    sa = 1 << 6,
 
    /// <summary>Canadian cloud region (Montreal).</summary>
    cae = 1 << 7,
}
