/// <summary>
/// Stored as a short: Jammer is 0 and Laser is 1.
/// </summary>
public enum GamePlayState : short
{
    Jammer,
    Laser
}
