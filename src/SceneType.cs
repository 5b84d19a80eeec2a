/// <summary>
/// Three scene kinds: splash, main and HUD, valued 0 to 2.
/// </summary>
public enum SceneType {
  Splash,
  Main,
  HUD
}
