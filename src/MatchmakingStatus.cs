/// <summary>
/// Indicates current status in managing the players into a match.
/// </summary>
public enum MatchmakingStatus {
    /// <summary>
    /// Default status. Indicates no matchmaking action is in place. Maybe we're not on the title screen yet.
    /// </summary>
    Inactive,

    /// <summary>
    /// We're in the process of requesting the current match to be destroyed and revert to title screen.
    /// </summary>
    CancellingMatch,

    /// <summary>
    /// We're in the process of requesting the server fire up a brand new match with ourselves as host. game
    /// </summary>
    InitiatingMatch,

    /// <summary>
    /// We're post-request, post-join, just waiting for the request to come back positive or negative.
    /// </summary>
    WaitingForMatch,
    
    /// <summary>
    /// We have received an advertisement that a match exists and we need to join it.
    /// </summary> 
    Joining,

    /// <summary>
    /// We are waiting for the other players in the match to join. Timeout or disband on fail.
    /// </summary>
    WaitingForJoin,

    /// <summary>
    /// We have joined the match (as a client) OR the match was always hosted by this device 
    /// and we are waiting for the minimum number of players (based on game configuration).
    /// </summary>
    WaitingForPlayers,

    /// <summary>
    /// The room is ready to go. Maybe only joiners remain at this point. Everyone ready but maybe not in game yet.
    /// We have possibly seen an Impact level spawn but we don't have to wait on that to unlock title.
    /// </summary>
    Ready,
    CreatingOrJoiningRoom = WaitingForJoin // from here on a room is being created or joined
}
