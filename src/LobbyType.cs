/// <summary>
/// Value 1 is unassigned. Give any new member an explicit number so that 0, 2 and 3 keep their
/// meaning.
/// </summary>
public enum LobbyType : byte
{
    /// <summary>Use this for matchmaking if you do not need an SQL filter. Room-lists will be sent as array (not a Hashtable).</summary>
    Default = 0,
    /// <summary>This lobby type lists rooms like Default but uses a SQL-like string as filter. Class JoinRandomRoom.</summary>
    /// <remarks>This type requires a new/updated server.</remarks>
    SqlLobby = 2,
    /// <summary>This lobby type is invisible and only useful when matching with JoinRandomRoom and no additional filters.</summary>
    /// <remarks>
    /// All Rooms are findable via an "invisible" lobby. As such, this type is not for creating lobbies, instead it's an
    /// easy setting for join-random-room matchmaking (without filters) only.
    /// In AsyncRandomLobby as lobby type the listing of rooms (room-list) is never sent to a client.
    /// This keeps loads lower, outsources the jrr-matchmaking into direct op calls to the Master Servers.
    /// </remarks>
    AsyncRandomLobby = 3
}
