/// <summary>
/// Used to define the target players of an event sent in a room with PhotonNetwork.RaiseEvent.
/// </summary>
public enum ReceiverGroup : byte
{
  /// <summary>Default value (not sent). Anything else is also sent to the others.</summary>
  Others = 0,
  /// <summary>Everyone gets the event, including the sender.</summary>
  All,
  /// <summary>The Master Client gets this event (note: in some cases this can be a temporary occurrence).</summary>
  MasterClient
}
