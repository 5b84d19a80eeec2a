// Stand-in for the Google Play Games plugin's PlayGamesPlatform (GooglePlayGames): no Play Games
// service or Google account is here, so the player is never signed in. A server auth code is never
// handed out and the saved-game client answers every call with an authentication error.
using System;
using GooglePlayGames.BasicApi;
using GooglePlayGames.BasicApi.SavedGame;

namespace GooglePlayGames
{
	public class PlayGamesPlatform
	{
		public static PlayGamesPlatform Instance { get; } = new PlayGamesPlatform();

		// Sign-in itself goes through the engine's Social API; with nobody to sign in, there is nothing
		// to set up.
		public static void InitializeInstance(PlayGamesClientConfiguration configuration)
		{
		}

		public static void Activate()
		{
		}

		public ISavedGameClient SavedGame { get; } = new SignedOutSavedGameClient();

		// An auth code needs a signed-in player.
		public void GetServerAuthCode(Action<CommonStatusCodes, string> callback)
		{
			callback(CommonStatusCodes.SignInRequired, null);
		}
	}
}
