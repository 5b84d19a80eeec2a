// Stand-in for Photon's ExitGames.Client.Photon.OperationResponse: a server's answer to an
// operation (IPunCallbacks.OnWebRpcResponse). No server answers here.
namespace ExitGames.Client.Photon
{
	public class OperationResponse
	{
	}
}
