/// <summary>
/// Defines the synchronization options of a PhotonView component.
/// </summary>
public enum ViewSynchronization
{
  /// <summary>Turns off all synchronization.</summary>
  Off,

  /// <summary>Network updates will only be sent when the observed data actually changed (using hashes), 
  /// it also does a dead reckoning to smooth away lag effects</summary>
  ReliableDeltaCompressed,

  /// <summary>No "Hashing" gets used to check if anything changed (only for prototyping as this could cause many messages!). 
  /// Instead updates are sent by a fixed frequency configured in Photon Cloud Dashboard. Your cloud provides info on how 
  /// many messages are allowed per second.</summary>
  Unreliable,

  /// <summary>When observed data changes an update is sent. This can cause many messages being sent when the data 
  /// changes often.</summary>
  UnreliableOnChange
}
