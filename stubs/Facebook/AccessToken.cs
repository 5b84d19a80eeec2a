// Stand-in for the Facebook SDK's AccessToken (Facebook.Unity): the token of the signed-in user.
// Nobody signs in here, so CurrentAccessToken stays null.
namespace Facebook.Unity
{
	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get; internal set; }

		public string TokenString { get; private set; }

		public string UserId { get; private set; }
	}
}
