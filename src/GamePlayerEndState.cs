/// <summary>
/// Ways a player's game can end, starting with None at 0.
/// </summary>
public enum GamePlayerEndState
{
    None,
    Arrested,
    Killed,
    Escaped,
    Headshot,
    FledBySelf,
    FledBySniper,
}
