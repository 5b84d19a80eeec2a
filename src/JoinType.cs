/// <summary>
/// Members have no explicit values, so they are numbered in declaration order: CreateRoom is 0 and
/// JoinOrCreateRoom is 3.
/// </summary>
internal enum JoinType
{
    /// <summary>The game server should create the room first, then join it. Errors if room exists.</summary>
    CreateRoom,
    /// <summary>The game server should join the specified room.</summary>
    /// <remarks>Join can only succeed if the room exists already, so no extra checks are done.</remarks>
    JoinRoom,
    /// <summary>The game server should find any open, visible room with room properties that match a filter.</summary>
    /// <remarks>Server will assign a room based on given room properties, so the client can join directly.</remarks>
    JoinRandomRoom,
    /// <summary>The game server should find or create the specified room (e.g. used by Turnbased Games).</summary>
    JoinOrCreateRoom
}
