/*
 * Creates platform configurations and per-player token clients, and fetches player stats from a
 * native client pointer into a callback.
 */
using System;
using GooglePlayGames.BasicApi;

namespace GooglePlayGames
{
  internal interface IClientImpl
  {
    GooglePlayGames.Native.PInvoke.PlatformConfiguration CreatePlatformConfiguration();

    TokenClient CreateTokenClient(string playerId, bool reset);

    void GetPlayerStats(IntPtr apiClientPtr, Action<CommonStatusCodes, PlayerStats> callback);
  }
}
