/// <summary>
/// Detailed connection (low level) state. This is different from the status, because it also tracks the establishing 
/// of the connection to the final server (after connecting to the NameServer).
/// </summary>
public enum ConnectionState 
{
    /// <summary>
    /// Disconnected is zero, so a fresh state field starts out disconnected.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    InitializingApplication
}
