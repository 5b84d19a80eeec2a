// Stand-in for the Google Play Games plugin's PlayGamesClientConfiguration and its Builder
// (GooglePlayGames.BasicApi): the options the platform is started with. Nobody signs in here, so no
// option changes anything and none is kept.
namespace GooglePlayGames.BasicApi
{
	public class PlayGamesClientConfiguration
	{
		PlayGamesClientConfiguration()
		{
		}

		public class Builder
		{
			public Builder EnableSavedGames()
			{
				return this;
			}

			public PlayGamesClientConfiguration Build()
			{
				return new PlayGamesClientConfiguration();
			}
		}
	}
}
