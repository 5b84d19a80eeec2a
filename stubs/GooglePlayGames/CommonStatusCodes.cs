// Stand-in for the Google Play Games plugin's CommonStatusCodes (GooglePlayGames.BasicApi): how a
// call to the service ended.
namespace GooglePlayGames.BasicApi
{
	public enum CommonStatusCodes
	{
		Success,
		SignInRequired
	}
}
