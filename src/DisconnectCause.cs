/// <summary>
/// Enumeration of causes for disconnects (used in LoadBalancingClient.DisconnectedCause).
/// </summary>
/// <remarks>
/// Read the individual descriptions to find out what to do about this type of disconnect.
/// </remarks>
public enum DisconnectCause
{
    // misc errors
 
    /// <summary>Connection could not be established at all.</summary>
    ExceptionOnConnect = 1023,
 
    /// <summary>The server disconnected this client due to timing out (missing acknowledgement from the client).</summary>
    DisconnectByServerTimeout = 1041,
 
    /// <summary>The server disconnected this client because its user limit was reached.</summary>
    DisconnectByServerUserLimit = 1042,
 
    /// <summary>The server disconnected this client due to server logic.</summary>
    DisconnectByServerLogic = 1043,
 
    /// <summary>Some exception caused the connection to close.</summary>
    Exception = 1026,
 
 
 
    // custom authentication errors (and those from this client's view)
 
    /// <summary>The authentication of the client failed.</summary>
    InvalidAuthentication = 32767,
 
    /// <summary>The maximum number of concurrent users was reached.</summary>
    MaxCcuReached = 32757,

    /// <summary>The region is not valid for this application.</summary>
    InvalidRegion = 32756,

    /// <summary>A security exception prevented the connection.</summary>
    SecurityExceptionOnConnect = 1022,
 
    /// <summary>The client timed out. This value is for information only and won't be received by the client itself: Clients can locally detect a timeout (and they don't need to be told that they did time out).</summary>
    DisconnectByClientTimeout = 1040,
 
    /// <summary>An exception occurred while receiving data.</summary>
    InternalReceiveException = 1039,
 
    /// <summary>The authentication ticket has expired.</summary>
    AuthenticationTicketExpired = 32753,  
}
