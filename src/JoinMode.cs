/// <summary>
/// Explicit byte values 0 to 3, so each member keeps its number if members are reordered or added.
/// CreateIfNotExists and JoinOrRejoin both end up with a room even when none existed. RejoinOnly
/// never creates one; it returns an error for a full or closed room, and only works when a userID
/// is set.
/// </summary>
public enum JoinMode : byte
{
    /// <summary>
    /// This mode means "don't set the join mode", so the server uses it's own configuration setting.
    /// </summary>
    Default = 0,

    /// <summary>This mode is for the master server to find a game server (room) for a custom room. It will create the room.</summary>
    /// <remarks>
    /// Used on the Master Server, when creating a custom room.
    /// If the room already exists, the master server's response will contain the game server address.
    /// The client will then connect to the game server and join the room (using the regular join workflow).
    /// No matter if the room exists already or not, this is the preferred way to get the game server address from the master server.
    /// </remarks>
    CreateIfNotExists = 1,

    /// <summary>Used on the Master Server, to find a game server (room) for a custom room.</summary>
    /// <remarks>
    /// Used on the Master Server to find an existing room ("join or rejoin").
    /// If the room already exists, the master server's response will contain the game server address, client will 
    /// then connect to the game server and join the room (using the regular join workflow).
    /// If the room does not exist, it also creates the room which is a special feature of the join mode JoinOrRejoin.
    /// Use this (on the master server) only if there's no inital "create" and if all players should re-connect after a downtime.
    /// </remarks>
    JoinOrRejoin = 2,

    /// <summary>Used on the Master Server, to find a game server (room), which was used with the same userID - but not if room is full or closed.</summary>
    /// <remarks>
    /// Used on the Master Server, to find a game server for a rejoin.
    /// If the room already exists, the master server's response will contain the game server address, client will 
    /// then connect to the game server and join the room (using the regular join workflow)
    /// A room that is full will not be returned, instead an error will be returned.
    /// A room that is closed will not be returned, instead an error will be returned.
    /// The client MUST set a userID. This is also used to find the server+room.
    /// For the rejoin to find an account, the account needs to stay active (On the game server the expiration time gets extended 
    /// while the account is active).
    /// </remarks>
    RejoinOnly = 3
}
