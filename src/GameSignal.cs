/// <summary>
/// Byte-backed signal kinds, ten values from Sniper (0) to GamePlayState (9).
/// </summary>
public enum GameSignal : byte
{
    Sniper,
    SniperTrap,
    ThiefTrap,
    Disguise,
    Chute,
    Pickup,
    Scripted,
    Emote,
    Thief,
    GamePlayState
}
