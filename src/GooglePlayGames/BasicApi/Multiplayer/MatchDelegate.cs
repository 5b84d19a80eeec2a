/*
 * Callback for a TurnBasedMatch plus a flag for auto-launching it.
 */
namespace GooglePlayGames.BasicApi.Multiplayer
{
  public delegate void MatchDelegate(TurnBasedMatch match, bool shouldAutoLaunch);
}
