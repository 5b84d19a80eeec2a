/// <summary>
/// This enum defines the layers used by the SpotController to contain different types of Spot Effects.
/// </summary>

public enum SpotEffectLayer {
  /// <summary>
  /// None is 0, so a layer left unset is None.
  /// </summary>
  None,

  Birds,
  Radio,
  Truck
}
