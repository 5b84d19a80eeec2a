/// <summary>
/// The low 16 bits name the state (Jammer is 0 and Laser is 1); bits 16 and up carry its argument,
/// so ThiefCloak is Jammer switched on.
/// </summary>
public enum GamePlayState
{
    Jammer,
    Laser,
    ThiefCloak = Jammer | 0x10000
}
