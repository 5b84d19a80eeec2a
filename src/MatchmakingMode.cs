/// <summary>
/// Explicit byte values 0 to 2. FillRoom packs players into the oldest rooms. SerialMatching
/// spreads players out first. RandomMatching lowers the chance of clients creating rooms at the
/// same time, but leaves room sizes uneven.
/// </summary>
public enum MatchmakingMode : byte
{
    /// <summary>
    /// Mode to fill up rooms (oldest first) to get people together. 
    /// </summary>
    /// <remarks>
    /// Fill mode was in use before rooms had properties to join them for example by "skill" 
    /// and it's still a good idea to put groups of buddies or friends together.
    /// </remarks>
    FillRoom = 0,

    /// <summary>
    /// Mode to distribute players at first, then fill the remaining open rooms.
    /// </summary>
    /// <remarks>
    /// Under the assumption that players will never actually open a room and leave it open, this option 
    /// first distributes players.
    /// This usually spreads out players and as soon as rooms are closed or full, the server will use the 
    /// remaining open ones to fill up yet empty spaces.
    /// The way this works is likely to be more consistent and more predictable.
    /// </remarks>
    SerialMatching = 1,

    /// <summary>
    /// Mode to distribute players to random rooms. Idea is to minimize immediate conflicts in room creation.
    /// </summary>
    /// <remarks>
    /// Under the assumption that players find a room to play in casually, it's not always important to fill 
    /// up rooms as much as possible.
    /// This option sorts available rooms randomly and picks the first. While random, it means that rooms 
    /// that are suitable get our players, no matter if they are kind of empty or full already.
    /// With this option, players should get into less immediate conflicts, trying to create a room at the 
    /// same time.
    /// </remarks>
    RandomMatching = 2
}
