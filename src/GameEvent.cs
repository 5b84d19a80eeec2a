/// <summary>
/// Game event codes counting up from Wait at 0 to Signal at 6.
/// </summary>
public enum GameEvent
{
    Wait = 0,
    Intro,
    IntroOver,
    Play,
    Ping,
    Pong,
    Signal
}
