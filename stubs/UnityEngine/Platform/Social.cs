// Stand-in for the Unity engine's social API (Social and UnityEngine.SocialPlatforms). The active platform
// is the local one (nothing sets another); its user is never signed in here: authenticating reports
// failure.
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

		public static ISocialPlatform Active { get; } = new LocalPlatform();

		public static ILocalUser localUser
		{
			get { return Active.localUser; }
		}
	}
}
