// Stand-in for Photon's ExitGames.Client.Photon.DebugLevel: how serious a message reported to a
// listener's DebugReturn is.
namespace ExitGames.Client.Photon
{
	public enum DebugLevel : byte
	{
		ERROR = 1
	}
}
