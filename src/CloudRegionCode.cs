/// <summary>
/// Defines the cloud regions supported by Photon Cloud. Used in CloudRegion property of PhotonPeer.
/// </summary>
/// <remarks>
/// You can use these like flags as well (CloudRegionFlag).
/// </remarks>
public enum CloudRegionCode
{
    /// <summary>European cloud region (Amsterdam).</summary>
    eu = 0,
 
    /// <summary>US East cloud region (Virginia).</summary>
    us = 1,
 
    /// <summary>Asian cloud region (Singapore).</summary>
    asia = 2,
 
    /// <summary>Japanese cloud region (Tokyo).</summary>
    jp = 3,
 
    /// <summary>Australian cloud region (Melbourne).</summary>
    au = 5,
 
    /// <summary>US West cloud region (San Jose).</summary>
    usw = 6,
 
    /// <summary>South American cloud region (Sao Paulo).</summary>
    sa = 7,
 
    /// <summary>Canadian cloud region (Montreal).</summary>
    cae = 8,

    /// <summary>No region selected.</summary>
    none = 4
}
