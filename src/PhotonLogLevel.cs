/// <summary>
/// Ordered from least to most output; ErrorsOnly is 0, the default.
/// </summary>
public enum PhotonLogLevel
{
  /// <summary>Show only errors. Minimal output. Note: Some might be "runtime errors" which you have to expect.</summary>
  ErrorsOnly,
  /// <summary>Logs some (most important) informational messages.</summary>
  Informational,
  /// <summary>Logs most messages, useful for debugging purposes. Not recommended for release versions.</summary>
  Full
}
