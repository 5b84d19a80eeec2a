/// <summary>
/// None is 0, so an unset tag means no music tag.
/// </summary>
public enum MusicTag {
  None,
  Menus,
  Store,
  Prologue, // sting paired with Menus
  Epilogue, // sting paired with Menus
  Highscore, // sting paired with Menus
  GameOver, // sting paired with Menus
  Credits,
  Splash,
  Start,
  Menus2,
  Prologue2,
  Vangame, // the lobby van, thief side
  Vansniper // the lobby van, sniper side
}
