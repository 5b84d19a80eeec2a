/// <summary>
/// Pickup actions: exit, enter, and the pickup itself, numbered 0 to 2.
/// </summary>
public enum PickupAction {
  Exit,
  Enter,
  Pickup
}
