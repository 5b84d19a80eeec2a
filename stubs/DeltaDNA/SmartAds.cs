// Stand-in for the DeltaDNA SmartAds SDK (DeltaDNAAds: DDNASmartAds, RewardedAd): there is no ad
// network here. Registering for ads fails, no rewarded ad is ever available and no engagement yields
// an ad, so there is never one to show.
using System;
using DeltaDNA;

// The callers subscribe to these events; with no ad network, some are never raised.
#pragma warning disable 0067

namespace DeltaDNAAds
{
	public class DDNASmartAds : Singleton<DDNASmartAds>
	{
		const string NoAdNetwork = "No ad network is available";

		public event Action OnDidRegisterForInterstitialAds;
		public event Action<string> OnDidFailToRegisterForInterstitialAds;
		public event Action OnDidRegisterForRewardedAds;
		public event Action<string> OnDidFailToRegisterForRewardedAds;

		public void RegisterForAds()
		{
			if (null != OnDidFailToRegisterForInterstitialAds)
			{
				OnDidFailToRegisterForInterstitialAds(NoAdNetwork);
			}
			if (null != OnDidFailToRegisterForRewardedAds)
			{
				OnDidFailToRegisterForRewardedAds(NoAdNetwork);
			}
		}

		public bool IsRewardedAdAvailable()
		{
			return false;
		}
	}

	public class RewardedAd
	{
		public event Action OnRewardedAdOpened;
		public event Action<string> OnRewardedAdFailedToOpen;
		public event Action<bool> OnRewardedAdClosed;

		RewardedAd()
		{
		}

		// An ad comes only from an engagement that brought one, and no engagement does here.
		public static RewardedAd Create(Engagement engagement)
		{
			return null;
		}

		public void Show()
		{
		}
	}
}
