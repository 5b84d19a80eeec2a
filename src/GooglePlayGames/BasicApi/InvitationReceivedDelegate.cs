/*
 * Callback for a received Invitation plus a flag for auto-accepting it.
 */
using GooglePlayGames.BasicApi.Multiplayer;

namespace GooglePlayGames.BasicApi
{
  public delegate void InvitationReceivedDelegate(Invitation invitation, bool shouldAutoAccept);
}
