// Stand-in for Photon PUN's RaiseEventOptions: who gets an event sent with PhotonNetwork.RaiseEvent.
public class RaiseEventOptions
{
	/// <summary>The group that gets the event; ignored when TargetActors is set.</summary>
	public ReceiverGroup Receivers;

	/// <summary>Room cache use; a room here never has a later joiner, so it changes nothing.</summary>
	public EventCaching CachingOption;

	/// <summary>Player IDs that get the event.</summary>
	public int[] TargetActors;
}
