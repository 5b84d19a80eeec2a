/// <summary>
/// Indicates the current network connection state.
/// </summary>
public enum NetworkConnectionState {
    /// <summary>
    /// Default value.
    /// </summary>
    Disconnected,
    /// <summary>
    /// The step between Disconnected and Connected, while a connection attempt is under way.
    /// </summary>
    Connecting,
    /// <summary>
    /// Indicates network is available but the application is not yet ready to play/host.
    /// </summary>
    Connected,
    /// <summary>
    /// Indicates the network is available, the application is ready to play/host. we do 
    /// not make a distinction between hosts and joiners here.
    /// </summary>
    ConnectedAndReady
}

/// <summary>
/// Takes no parameters, so handlers must read the new state themselves.
/// </summary>
public delegate void NetworkConnectionStateChange ();
