/*
 * Chooses whether reads may use the cache or must go to network.
 */
namespace GooglePlayGames.BasicApi
{
  public enum DataSource
  {
    ReadCacheOrNetwork,
    ReadNetworkOnly
  }
}
