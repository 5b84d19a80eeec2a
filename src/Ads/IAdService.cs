/*
 * Declares an ad service contract and the values it passes around: TryCreateAd answers through a
 * callback taking the ad type, the tag and a bool, ShowRewardedAd takes a tag, and state changes
 * reach the AdCallback in OnRewardedAdState as an AdState with a tag.
 */
using System;

namespace Ads
{
  public delegate void AdCallback(AdState state, string tag);

  public enum AdState{
    Show,
    Hide,
    Failed,
    RewardResultComplete,
    RewardResultIncomplete
  }

  public enum AdType{
    Interstitial,
    Rewarded
  }

  public static class Tags{
    public const string BagsAndRifles = "ad_bagsNguns_rewarded";
    public const string Bags = "ad_bags_rewarded";
    public const string Rifles = "ad_guns_rewarded";
    public const string ThiefEOR = "ad_thief_eor_rewarded";
    public const string SniperEOR = "ad_sniper_eor_rewarded";
    public const string FreeGold = "ad_freeGold_rewarded";
    public const string PressPlay = "ad_vault_play_interstitial";
  }

  public interface IAdService
  {
    void TryCreateAd(AdType type, string adTag, Action<AdType, string, bool> callback);
    void ShowRewardedAd(string tag);
    AdCallback OnRewardedAdState {get;set;}
  }
}
