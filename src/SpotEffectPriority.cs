/// <summary>
/// This enum defines the priority of Spot Effects being passed to the SpotController.
/// </summary>

public enum SpotEffectPriority {
  /// <summary>
  /// High is 0, so a lower number means a higher priority and an unset value reads as High.
  /// </summary>
  High,
  Normal,
  Low
}
