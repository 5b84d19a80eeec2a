// Stand-in for the Unity engine's social API (Social and UnityEngine.SocialPlatforms). The active platform
// is the local one until a platform is set (as Google Play Games' Activate does); the local user is never
// signed in here: authenticating reports failure.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
	public interface ILocalUser
	{
		void Authenticate(Action<bool> callback);

		bool authenticated { get; }

		string userName { get; }
	}

	public interface ISocialPlatform
	{
		ILocalUser localUser { get; }
	}
}

namespace UnityEngine
{
	public static class Social
	{
		sealed class LocalUser : ILocalUser
		{
			public void Authenticate(Action<bool> callback)
			{
				if (callback != null)
					callback(false);
			}

			public bool authenticated
			{
				get { return false; }
			}

			public string userName
			{
				get { return string.Empty; }
			}
		}

		sealed class LocalPlatform : ISocialPlatform
		{
			readonly LocalUser _user = new LocalUser();

			public ILocalUser localUser
			{
				get { return _user; }
			}
		}

		static ISocialPlatform s_Active;

		public static ISocialPlatform Active
		{
			get { return s_Active ?? (s_Active = new LocalPlatform()); }
			set { s_Active = value; }
		}

		public static ILocalUser localUser
		{
			get { return Active.localUser; }
		}
	}
}
