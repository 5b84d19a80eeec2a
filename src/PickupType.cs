/// <summary>
/// This defines whether the pickup is a Money Bag or a Football
/// </summary>

public enum PickupType {
  /// <summary>
  /// Money is 0, so an unset pickup type reads as Money.
  /// </summary>
  Money,
  Football
}
