/// <summary>
/// Marks a player as AI, Human or You, with values 0 to 2.
/// </summary>
public enum GamePlayerWho
{
    AI,
    Human,
    You
}
