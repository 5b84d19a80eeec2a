// Stand-in for the Facebook SDK's FB entry point (Facebook.Unity): there is no Facebook app or
// account here, so the player is never signed in. Init completes, a login ends as cancelled (no
// access token) and every Graph API call answers with a "not signed in" error.
namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod
	{
		GET
	}

	public static class FB
	{
		const string NotSignedIn = "Not signed in to Facebook";

		public static bool IsInitialized { get; private set; }

		public static bool IsLoggedIn
		{
			get { return null != AccessToken.CurrentAccessToken; }
		}

		public static void Init(InitDelegate onInitComplete)
		{
			IsInitialized = true;
			onInitComplete();
		}

		// Reports an app start to Facebook's analytics; there is nothing to report to here.
		public static void ActivateApp()
		{
		}

		// The login dialog cannot be shown, so it ends as if the user cancelled it: no error and no
		// access token.
		public static void LogInWithReadPermissions(System.Collections.Generic.IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			callback(new CancelledLoginResult());
		}

		// Nobody is signed in, so there is nothing to sign out of.
		public static void LogOut()
		{
		}

		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback)
		{
			callback(new NotSignedInGraphResult());
		}

		class CancelledLoginResult : ILoginResult
		{
			public string Error
			{
				get { return null; }
			}
		}

		class NotSignedInGraphResult : IGraphResult
		{
			public string Error
			{
				get { return NotSignedIn; }
			}

			public string RawResult
			{
				get { return null; }
			}

			public UnityEngine.Texture2D Texture
			{
				get { return null; }
			}
		}
	}
}
