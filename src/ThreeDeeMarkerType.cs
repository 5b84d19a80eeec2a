/// <summary>
/// Indicates whether or not a ThiefSpawnScript is a full coin or half coin spawn.
/// </summary>
public enum ThreeDeeMarkerType {
    /// <summary>
    /// Implicit values in declaration order, Full 0 to Destination 6.
    /// </summary>
    Full,
    Half,
    DestructibleFull,
    DestructibleHalf,
    Exit,
    Action,
    Destination
}
