// Stand-in for Photon's ExitGames.Client.Photon.ConnectionProtocol: the transport a client would
// connect with. Nothing is connected over it here.
namespace ExitGames.Client.Photon
{
	public enum ConnectionProtocol : byte
	{
		Udp = 0
	}
}
