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
		static PlayGamesPlatform instance;

		readonly PlayGamesClientConfiguration configuration;
		readonly ISavedGameClient savedGameClient = new SignedOutSavedGameClient();

		PlayGamesPlatform(PlayGamesClientConfiguration configuration)
		{
			this.configuration = configuration;
		}

		public static PlayGamesPlatform Instance
		{
			get
			{
				Activate();
				return instance;
			}
		}

		public static void InitializeInstance(PlayGamesClientConfiguration configuration)
		{
			instance = new PlayGamesPlatform(configuration);
		}

		// Makes the platform ready for use, with the default configuration unless one was given;
		// sign-in itself goes through the engine's Social API.
		public static void Activate()
		{
			if (null == instance)
			{
				instance = new PlayGamesPlatform(new PlayGamesClientConfiguration.Builder().Build());
			}
		}

		// Saved games can only be used when the configuration enabled them.
		public ISavedGameClient SavedGame
		{
			get
			{
				if (!configuration.savedGamesEnabled)
				{
					throw new InvalidOperationException("Saved games were not enabled in the PlayGamesClientConfiguration");
				}
				return savedGameClient;
			}
		}

		// An auth code needs a signed-in player.
		public void GetServerAuthCode(Action<CommonStatusCodes, string> callback)
		{
			callback(CommonStatusCodes.SignInRequired, null);
		}
	}
}
