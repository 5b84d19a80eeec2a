/// <summary>
/// Represent lease request states.
/// </summary>
public enum LeaseStatus {
    /// <summary>
    /// Default state. Typically means you :
    /// are currently in the process of trying to obtain a bag lease"
    /// are returning your lease
    /// </summary>
    None = 0,

    /// <summary>
    /// waiting for response from server
    /// </summary>
    Pending = 1,

    /// <summary>
    /// you should have been contacted via observer listening for networked bag lease scheduled events
    /// I'm not doing this classically because leases can simply time out instead of being explicitly granted.
    /// </summary>
    Granted = 2,

    /// <summary>
    /// no bag available for lease. Return to title.
    /// </summary>
    Denied = 3
}
