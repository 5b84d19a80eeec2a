/*
 * Fills a persona's card in the van with name, clan, rank, level, three gadget panels and a mask
 * icon. A missing clan falls back to localized text, and the rank row is hidden while tutorial
 * gates remain. The mask icon loads asynchronously through the core and arrives in OnMaskLoaded.
 */
using UnityEngine;
using UnityEngine.UI;


using DALBEVEL;
using Tutorial;

namespace DALBEVEL {
	public class MMVanCard : MonoBehaviour {
		public Text _name;
		public Text _clan;
		public Text _rank;
		public Text _level;
		public Image _mask;
		public GameObject _rankObject;

		public RewardPanel GadgetOne;
		public RewardPanel GadgetTwo;
		public RewardPanel GadgetThree;

		public void Setup(MatchPersona persona) {
			_name.text = persona.name;
			if (!string.IsNullOrEmpty(persona.clanName)) {
				_clan.text = persona.clanName;
			} else {
				_clan.text = TextBible.instance.GetText("general_text", "UNDEFINED_TITLE_STYLING");
			}
			if (TutorialManager.instance && !TutorialManager.instance.AreAllGatesCleared()) {
				_rankObject.SetActive(false);
			}
			// The shown rank counts down from the number of ranks: with 20 ranks and persona.rank
			// 5, the card shows 15.
			_rank.text = string.Format(TextBible.instance.GetText("general_text", "RANK_SHORTEST"), Constants.PlayerRanks.Count - persona.rank);
			_level.text = string.Format(TextBible.instance.GetText("general_text", "LEVEL_SHORTEST"), persona.level);

			GadgetOne.Setup(persona.gadgetID0, 0);
			GadgetTwo.Setup(persona.gadgetID1, 0);
			GadgetThree.Setup(persona.gadgetID2, 0);

			Constants.ThiefMask mask = Constants.FindMask(persona.maskID);
			if (null != mask) {
				Core.instance.LoadSprite(mask.icon, OnMaskLoaded);
			} else {
				// With an unknown mask ID the image keeps its previous sprite.
				Brameren.Debug.LogErrorf("Could not find mask '{0}'", persona.maskID);
			}
		}

		void OnMaskLoaded(string mask, Sprite s) {
			if (null != _mask) {
				_mask.sprite = s;
			} else {
				Brameren.Debug.LogErrorf("{0} is missing a mask reference", this.name);
			}
		}
	}
}
