/*
 * End-of-round portrait of one player showing name, clan and up to three gacha token counts by
 * quality. It registers with TextBible for its lifetime so that UpdateText can re-localize the
 * clan title when the text changes. player must be set before Initialise. Show hides all token
 * displays, and ShowGacha then turns on only those with an entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class EORPortrait : MonoBehaviour, ITextBibleChangeAware
	{
		public Image _portrait;

		public Text _name;

		public Text _clan;

		public Image _bronzeGachaToken;

		public Text _bronzeGachaCount;

		public Image _silverGachaToken;

		public Text _silverGachaCount;

		public Image _goldGachaToken;

		public Text _goldGachaCount;

		public GamePlayer player { get; set; }

		public int index = 0;

		protected void Awake()
		{
			TextBible instance = TextBible.instance;
			if (instance != null)
			{
				instance.RegisterLookup(this);
			}
		}

		protected void OnDestroy()
		{
			TextBible instance = TextBible.instance;
			if (instance != null)
			{
				instance.UnregisterLookup(this);
			}
		}

		public virtual void Initialise()
		{
			_name.text = player.persona.name;
			_clan.text = player.persona.clanName;
			UpdateTitle();
		}

		private void UpdateTitle()
		{
			string clanName = player.persona.clanName;
			// With no clan name, the localized UNDEFINED_TITLE_STYLING text is shown instead.
			if (string.IsNullOrEmpty(clanName))
			{
				_clan.text = TextBible.instance.GetText("general_text", "UNDEFINED_TITLE_STYLING");
				return;
			}
			_clan.text = clanName;
		}

		public void UpdateText()
		{
			UpdateTitle();
		}

		private void ToggleGachaDisplay(Image icon, Text text, bool show)
		{
			icon.gameObject.SetActive(show);
			text.gameObject.SetActive(show);
		}

		public void Show()
		{
			ToggleGachaDisplay(_bronzeGachaToken, _bronzeGachaCount, false);
			ToggleGachaDisplay(_silverGachaToken, _silverGachaCount, false);
			ToggleGachaDisplay(_goldGachaToken, _goldGachaCount, false);
		}

		public void Hide()
		{
		}

		/// <summary>
		/// A null dictionary leaves the displays as they are. Qualities other than the three below
		/// are skipped, and a later entry of the same quality overwrites the count of an earlier
		/// one.
		/// </summary>
		public void ShowGacha(Dictionary<Constants.Commodity, int> tokens)
		{
			if (null == tokens)
				return;
			foreach (KeyValuePair<Constants.Commodity, int> item in tokens)
			{
				switch (item.Key.quality)
				{
				case Constants.CommodityQuality.Bronze:
					_bronzeGachaCount.text = item.Value.ToString();
					ToggleGachaDisplay(_bronzeGachaToken, _bronzeGachaCount, true);
					break;
				case Constants.CommodityQuality.Silver:
					_silverGachaCount.text = item.Value.ToString();
					ToggleGachaDisplay(_silverGachaToken, _silverGachaCount, true);
					break;
				case Constants.CommodityQuality.Gold:
					_goldGachaCount.text = item.Value.ToString();
					ToggleGachaDisplay(_goldGachaToken, _goldGachaCount, true);
					break;
				}
			}
		}
	}
}
