// Stand-in for the Google Play services Java API as the Play Games plugin binds it
// (Com.Google.Android.Gms): the types that the project's Result and Stats interfaces name.
// There is no Android runtime here; nothing reads them or hands one out, so they carry no members.
namespace Com.Google.Android.Gms.Common.Api
{
	public class Status
	{
	}

	public class GoogleApiClient
	{
	}

	public class PendingResult<R>
	{
	}
}

namespace Com.Google.Android.Gms.Games.Stats
{
	public class PlayerStats
	{
	}

	public class Stats_LoadPlayerStatsResultObject
	{
	}
}
