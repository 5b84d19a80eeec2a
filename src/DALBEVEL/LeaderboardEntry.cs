/*
 * Fills one leaderboard row for either a player or a clan. Both overloads set the position, name,
 * tag and background colour, which differs for the viewer's own entry. They show only the score
 * block that matches the NumberType. Player rows load a mask image and an elite marker; clan rows
 * hide both. Generic scores also light the clan effort icon.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class LeaderboardEntry : MonoBehaviour 
	{
		public enum NumberType
		{
			Generic,
			Cash,
			Customers,
			Thieves,
		};

		public Image background;

		public Image playerMask;

		public Text position;
		public Text entryName;
		public Text extraTag;
		public GameObject elite;
		
		public Text genericScore;
		public GameObject generic;

		public Text cashScore;
		public GameObject cash;

		public Text customerScore;
		public GameObject customers;

		public Text thievesScore;
		public GameObject thieves;

		public MaskLoader maskLoader;

		public GameObject[] effortIcon;

		public Color normalColor = Color.black;
		public Color meColor = Color.yellow;

		public void Init(int position, int score, NumberType nType, PlayerPublicProfile user, bool me)
		{
			// The mask asset name is "mask_" followed by the player's mask ID.
			maskLoader.Init("mask_" + user.MaskID.ToString());

			playerMask.gameObject.SetActive(true);

			entryName.text = user.Nickname;
			elite.SetActive(user.IsElite);
			this.position.text = position.ToString();
			
			extraTag.text = user.ClanName;
			background.color = me ? meColor : normalColor;
			
			// Exactly one of the four score blocks stays active, matching nType.
			generic.SetActive(nType == NumberType.Generic);
			cash.SetActive(nType == NumberType.Cash);
			customers.SetActive(nType == NumberType.Customers);
			thieves.SetActive(nType == NumberType.Thieves);

			switch(nType)
			{
				case NumberType.Generic:
					genericScore.text = score.ToString();
					SetupGenericIcon();
					break;
					
				case NumberType.Cash:
					cashScore.text = score.ToString();
					break;
					
				case NumberType.Customers:
					customerScore.text = score.ToString();
					break;
					
				case NumberType.Thieves:
					thievesScore.text = score.ToString();
					break;
			}
		}

		/// <summary>
		/// Used for clan rows: the mask and elite marker are always hidden, and the clan tag is
		/// shown in place of a player's clan name.
		/// </summary>
		public void Init(int position, string guild, int score, NumberType nType, ClanPublicProfile clan, bool me)
		{
			playerMask.gameObject.SetActive(false);

			entryName.text = clan.Name;
			elite.SetActive(false);
			this.position.text = position.ToString();
			
			extraTag.text = clan.Tag;
			background.color = me ? meColor : normalColor;
			
			generic.SetActive(nType == NumberType.Generic);
			cash.SetActive(nType == NumberType.Cash);
			customers.SetActive(nType == NumberType.Customers);
			thieves.SetActive(nType == NumberType.Thieves);

			switch(nType)
			{
			case NumberType.Generic:
				genericScore.text = score.ToString();
				SetupGenericIcon();
				break;
				
			case NumberType.Cash:
				cashScore.text = score.ToString();
				break;
				
			case NumberType.Customers:
				customerScore.text = score.ToString();
				break;
				
			case NumberType.Thieves:
				thievesScore.text = score.ToString();
				break;
			}
		}

		/// <summary>
		/// Turns on only the effort icon whose index matches the global clan effort setting. An
		/// index outside the array leaves every icon hidden.
		/// </summary>
		private void SetupGenericIcon()
		{
			if (effortIcon != null)
			{
				string effort = PlayerProfile.instance.currentClanEffortGlobal;
				int blah = PlayerProfile.convertEffortToIndex(effort);
				for (int i = 0; i < effortIcon.Length; ++i)
				{
					if (effortIcon != null)
					{
						effortIcon[i].SetActive(blah == i);
					}
					
				}
			} 
		}
	}
}
