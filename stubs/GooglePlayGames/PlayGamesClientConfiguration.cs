// Stand-in for the Google Play Games plugin's PlayGamesClientConfiguration and its Builder
// (GooglePlayGames.BasicApi): the options the platform is started with.
namespace GooglePlayGames.BasicApi
{
	public class PlayGamesClientConfiguration
	{
		internal readonly bool savedGamesEnabled;

		PlayGamesClientConfiguration(Builder builder)
		{
			savedGamesEnabled = builder.savedGamesEnabled;
		}

		public class Builder
		{
			internal bool savedGamesEnabled;

			public Builder EnableSavedGames()
			{
				savedGamesEnabled = true;
				return this;
			}

			public PlayGamesClientConfiguration Build()
			{
				return new PlayGamesClientConfiguration(this);
			}
		}
	}
}
