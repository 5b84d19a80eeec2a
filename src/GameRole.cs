/// <summary>
/// Byte-backed role: None (0), Sniper (1) or Thief (2).
/// </summary>
public enum GameRole : byte
{
    None = 0,
    Sniper,
    Thief,
}
