/*
 * Fills rank season UI rows: leaderboard entries, per-rank reward tiles and an elite promo panel.
 * Leaderboard entries show a player's rank, name, guild and score and highlight the local player.
 * Reward tiles show exactly one of cash, gold or product content; product icons load
 * asynchronously and land on one of three images picked from the product type. The elite panel
 * downloads its promo image and hides it until the download yields a texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Experimental.Director;


namespace DALBEVEL
{
	public class RankSeasonLeaderboardEntry : MonoBehaviour
	{
		public Image            background;
		public Image            mask;
		public Text             position;
		public Text             playerName;
		public Text             guild;
		public Text             customers;
		public MaskLoader       maskLoader;

		public Color            otherColor = Color.black;
		public Color            myColor = Color.blue;
		
		/// <summary>
		/// Players with Level 0 get no mask and are shown as "UNKNOWN". The row is tinted myColor
		/// when its PlayerID text equals the local profile's publicID.
		/// </summary>
		public void Configure(PlayerPublicProfile user, int score, int rank)
		{
            gameObject.SetActive(true);
            if (user.Level != 0)
            {
                maskLoader.Init("mask_"+user.MaskID);
            }
            else
            {
                user.Nickname = "UNKNOWN";
            }

			playerName.text      = user.Nickname;
			position.text        = rank.ToString();
            guild.text           = user.ClanName;
            customers.text       = Constants.FormatCurrency(score);

			background.color = user.PlayerID.ToString() != PlayerProfile.instance.publicID ? otherColor : myColor;
		}
		
		public void Disable()
		{
			gameObject.SetActive(false);
		}
	}

    public class RankSeasonReward : MonoBehaviour
    {
        public Text   displayRank;
        public Text   displayRank2;
        public GameObject cashReward;
        public Text   cashRewardAmount;
        public GameObject goldReward;
        public Text   goldRewardAmount;
        public GameObject productReward;
        public Image  productRewardGeneralImage;
        public Image  productRewardMaskImage;
        public Image  productRewardBagRifleImage;

        public Text   productRewardAmount;
        public GameObject earnedRank;
        public GameObject unearnedRank;
        public GameObject earnedBG;
        public GameObject unearnedBG;

        public Text   itemName;
        public Image  quality;

        public GameObject qualityBonus;
        public Image  qualityBonusImage;
        public Animator qualityBonusAnimation;

        public Sprite bronzeQuality;
        public Sprite silverQuality;
        public Sprite goldQuality;
        public Sprite platinumQuality;

        public Color bronzeColor = Color.white;
        public Color silverColor = Color.white;
        public Color goldColor = Color.white;
        public Color platinumColor = Color.white;

        private Constants.ProductType _productType;
        
        private static string GetText(string key)
        {
            return TextBible.instance.GetText("general_text", key);
        }

        /// <summary>
        /// Writes the same formatted rank to both labels and switches the earned and unearned
        /// variants of the badge and background together.
        /// </summary>
        private void ConfigureCommon(int rank, bool earned)
        {
            displayRank2.text = displayRank.text = string.Format(GetText("RANK_SHORTEST"), rank);

            earnedRank.SetActive(earned);
            unearnedRank.SetActive(!earned);

            earnedBG.SetActive(earned);
            unearnedBG.SetActive(!earned);
        }

        /// <summary>
        /// Each Configure variant activates one reward group and deactivates the other two, so a
        /// reused tile never shows two rewards.
        /// </summary>
        public void ConfigureCashReward(int rank, int amount, bool earned)
        {
            ConfigureCommon(rank, earned);
            cashReward.SetActive(true);
            goldReward.SetActive(false);
            productReward.SetActive(false);
            _productType = Constants.ProductType.Cash;
            cashRewardAmount.text = Constants.FormatCurrency(amount);
        }

        public void ConfigureGoldReward(int rank, int amount, bool earned)
        {
            ConfigureCommon(rank, earned);
            cashReward.SetActive(false);
            goldReward.SetActive(true);
            productReward.SetActive(false);
            _productType = Constants.ProductType.Gold;
            goldRewardAmount.text = Constants.FormatCurrency(amount);
        }

        public void ConfigureProductReward(int rank, Constants.Commodity commodity, int amount, bool earned)
        {
            ConfigureCommon(rank, earned);
            // A null commodity is treated as Misc, so its icon goes to the general image.
            this._productType = commodity == null ? Constants.ProductType.Misc : commodity.productType;
            cashReward.SetActive(false);
            goldReward.SetActive(false);
            productReward.SetActive(true);
            // A count label appears only for more than one item, e.g. 3 gives "x3".
            productRewardAmount.text = amount <= 1 ? string.Empty : string.Format("x{0}", amount);

            // All three images are hidden until OnSpriteLoaded shows the one matching
            // _productType.
            productRewardGeneralImage.gameObject.SetActive(false);
            productRewardMaskImage.gameObject.SetActive(false);
            productRewardBagRifleImage.gameObject.SetActive(false);
            itemName.text = commodity == null ? string.Empty : commodity.humanReadableID;
            
            // _productType is set above before this call, because the callback reads it to choose
            // the target image.
            Core.instance.LoadSprite(commodity == null ? null : commodity.icon, OnSpriteLoaded);
            
            quality.enabled = false;
            qualityBonus.SetActive(false);

            // Mask rewards also get a quality badge, a bonus tint that matches the quality, and a
            // bonus marker shown only when dodgeAdrenaline is positive.
            if (commodity != null && commodity.productType == Constants.ProductType.Mask)
            {
                Constants.ThiefMask mask = commodity as Constants.ThiefMask;
                quality.enabled = true;
                switch (mask.quality)
                {
                case Constants.CommodityQuality.Bronze:
                    quality.sprite = bronzeQuality;
                    qualityBonusImage.color = bronzeColor;
                    break;
                case Constants.CommodityQuality.Silver:
                    quality.sprite = silverQuality;
                    qualityBonusImage.color = silverColor;
                    break;
                case Constants.CommodityQuality.Gold:
                    quality.sprite = goldQuality;
                    qualityBonusImage.color = goldColor;
                    break;
                case Constants.CommodityQuality.Platinum:
                    quality.sprite = platinumQuality;
                    qualityBonusImage.color = platinumColor;
                    break;
                }

                qualityBonus.SetActive(mask.dodgeAdrenaline > 0);
                // Starts the bonus animation at a random point between 0 and 10 seconds.
                qualityBonusAnimation.SetTime(UnityEngine.Random.Range(0f, 10f));
            }
        }

        /// <summary>
        /// Masks use the mask image and bags and rifles share one image; every other type uses the
        /// general image.
        /// </summary>
        private void OnSpriteLoaded(string spriteName, Sprite sprite)
        {
            Image image = productRewardGeneralImage;
            switch (_productType)
            {
            case Constants.ProductType.Mask:
                image = productRewardMaskImage;
                break;
            case Constants.ProductType.Bag:
            case Constants.ProductType.Rifle:
                image = productRewardBagRifleImage;
                break;
            }

            image.sprite = sprite;
            image.gameObject.SetActive(true);
        }
    }

    public class RankSeasonRewardElite : MonoBehaviour
    {
        public Image promo;
        public Text  info;

        private static string GetText(string key)
        {
            return TextBible.instance.GetText("rank_season_rewards_text", key);
        }

        /// <summary>
        /// The promo key serves both as the file name under "seasons/" and as the text key for the
        /// info label.
        /// </summary>
        public void Configure(string promo)
        {
            StartCoroutine(LoadImageFromUrl(BuildVersion.GetCloudFrontPath("seasons/" + promo)));
            info.text = GetText(promo);
        }

        /// <summary>
        /// The image stays hidden while loading and stays hidden if no texture comes back. The
        /// sprite pivots at the bottom-left with 100 pixels per unit.
        /// </summary>
        IEnumerator LoadImageFromUrl(string url)
        {
            promo.gameObject.SetActive(false);
            Texture2D tex = null;
            WWW www = new WWW(url);
            yield return www;
            tex = www.texture;
            if (tex == null)
            {
                yield break;
            }
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.0f, 0.0f), 100.0f);
            promo.sprite = s;
            promo.preserveAspect = true;
            promo.gameObject.SetActive(true);
        }
    }
}
