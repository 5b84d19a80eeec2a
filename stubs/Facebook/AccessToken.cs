// Stand-in for the Facebook SDK's AccessToken (Facebook.Unity): the token of the signed-in user.
// Nobody signs in here, so CurrentAccessToken stays null.
namespace Facebook.Unity
{
	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get; }

		public string TokenString { get; }

		public string UserId { get; }
	}
}
