// Stand-in for the Google Play Games plugin's data types that the project's interfaces and
// delegates name (players' stats, events, nearby endpoints, turn-based matches, invitations, the
// native platform configuration). Nothing here reads them or hands one out, so they carry no members.
namespace GooglePlayGames.BasicApi
{
	public enum ResponseStatus
	{
	}

	public class PlayerStats
	{
	}
}

namespace GooglePlayGames.BasicApi.Events
{
	public interface IEvent
	{
	}
}

namespace GooglePlayGames.BasicApi.Nearby
{
	public struct EndpointDetails
	{
	}
}

namespace GooglePlayGames.BasicApi.Multiplayer
{
	public class TurnBasedMatch
	{
	}

	public class Invitation
	{
	}
}

namespace GooglePlayGames.Native.PInvoke
{
	public class PlatformConfiguration
	{
	}
}
