// Stand-in for Photon Chat's ExitGames.Client.Photon.Chat.AuthenticationValues: who a ChatClient
// connects as.
namespace ExitGames.Client.Photon.Chat
{
	public class AuthenticationValues
	{
		public AuthenticationValues(string userId)
		{
			UserId = userId;
		}

		/// <summary>The name the user's messages are sent under.</summary>
		public string UserId { get; }
	}
}
