/// <summary>
/// Explicit values 0 to 2; a field left unset reads as Fixed.
/// </summary>
public enum OwnershipOption
{
  /// <summary>Ownership can't be transfered to another player but can be taken away by the master client.</summary>
  Fixed = 0,
  /// <summary>Ownership can be transfered to another player with PhotonView.TransferOwnership or taken over because the other player left the room.</summary>
  Takeover = 1,
  /// <summary>Ownership can be requested or taken away by the master client.</summary>
  Request = 2
}
