using System.Collections.Generic;

public static class PlayerPublicProfileExtensions
{
  /// <summary>
  /// Copies every incoming profile into this cache. A profile already cached under the same
  /// player id is replaced; profiles not in incoming are kept.
  /// </summary>
  public static void Merge(this Dictionary<int, PlayerPublicProfile> profiles, Dictionary<int, PlayerPublicProfile> incoming)
  {
    foreach (var kvp in incoming)
    {
      profiles[kvp.Key] = kvp.Value;
    }
  }
}
