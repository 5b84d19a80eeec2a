/// <summary>
/// Game phases in order, from Ready (0) through Quit (6).
/// </summary>
public enum GameState
{
    Ready = 0,
    Wait,
    Intro,
    Play,
    Over,
    Raze,
    Quit
}
