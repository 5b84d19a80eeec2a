/// <summary>
/// Side for leaving cover: Left is 0 and Right is 1.
/// </summary>
public enum CoverExitSide
{
    Left,
    Right,
}
