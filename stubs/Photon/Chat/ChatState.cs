// Stand-in for Photon Chat's ExitGames.Client.Photon.Chat.ChatState: where a ChatClient's
// connection stands.
namespace ExitGames.Client.Photon.Chat
{
	public enum ChatState
	{
		Uninitialized,
		ConnectingToFrontEnd,
		ConnectedToFrontEnd,
		Disconnected
	}
}
