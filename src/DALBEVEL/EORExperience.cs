/*
 * Animates the end-of-round experience bar from a round's starting XP to its final XP, raising the
 * level label and firing level-up effects as each threshold is crossed. InitialiseXP shows the
 * starting level. ShowXP loads the round data, works out the per-frame step and the stat gains for
 * the next level, and sets ready. From then on Update drives UpdateExperienceBar every frame until
 * done. Level thresholds come from Constants.PlayerLevels, read with the level as the index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class EORExperience : MonoBehaviour
	{
		private const int full_bar = 338;
		private const int empty_bar = 10;
		public Text currentLevelText;
		public Image experienceBar;
		public GameObject bubbleContent;
		public Text xpGainedText;
		public GameObject statIncreaseContainer;
		public Text healthIncrease;
		public Text staminaIncrease;
		public Text adrenalineIncrease;
		public float XPRollTime = 2.4f;
		public Animator MainAnimator;

		private int StartLevel;

		private float step = 1f;

		public Animator LevelUpAnimator;

		public UISpotEffectOnCue LevelUpSpot;

		public string LevelUpCue;

		private long NextLevelUpXP;

		private long NextLevelAfterXP;

		private long CurrentLevelXP;

		private long StartValue;

		private long CurrentValue;

		private float rollValue;

		private long EndValue;

		private bool maxLevel;

		private bool _requireXPDigits;

		private bool ready;

		private bool done = false;

		public RoundResolution roundResolution;

		protected void Start()
		{
			xpGainedText.text = string.Empty;
			currentLevelText.text = string.Empty;
		}

		private static string GetText(string key)
		{
			return TextBible.instance.GetText("eor_text", key);
		}

		public bool InitialiseXP(RoundResolution.RoundData roundData)
		{
			done = false;
			List<Constants.PlayerLevel> playerLevels = Constants.PlayerLevels;
			Constants.PlayerLevel playerLevel = playerLevels[playerLevels.Count - 1];
			// True unless the starting XP has reached the last level's threshold. The caller gets
			// it as the return value, and UpdateExperienceBar shows the gained-XP count only when
			// it is set.
			_requireXPDigits = roundData.initialXp < playerLevel.xp;
			string text = string.Empty;
			xpGainedText.text = text;
			StartValue = roundData.initialXp;
			StartLevel = Constants.ComputePlayerLevel(StartValue);
			SetLevelTexts(StartLevel);
			return _requireXPDigits;
		}

		public void ShowXP(RoundResolution.RoundData roundData)
		{
			Debug.Log(" Start XP counter! ");
			done = false;
			statIncreaseContainer.gameObject.SetActive(false);
			xpGainedText.gameObject.SetActive(true);
			List<Constants.PlayerLevel> playerLevels = Constants.PlayerLevels;
			StartValue = roundData.initialXp;
			EndValue = StartValue + roundData.xpChange;
			CurrentValue = StartValue;
			rollValue = StartValue;
			StartLevel = Constants.ComputePlayerLevel(StartValue);
			// levels[StartLevel].xp is the floor of the current level and the zero point of the
			// bar.
			CurrentLevelXP = playerLevels[StartLevel].xp;
			SetNextLevelXPs(StartLevel);
			string text = GetText("stat_increase_fmt");
			float staminaForPlayerLevel = Constants.GetStaminaForPlayerLevel(StartLevel);
			float staminaForPlayerLevel2 = Constants.GetStaminaForPlayerLevel(StartLevel + 1);
			// Each stat text shows the gain from StartLevel to the next level, formatted with the
			// localized stat_increase_fmt.
			staminaIncrease.text = string.Format(text, staminaForPlayerLevel2 - staminaForPlayerLevel);
			float healthForPlayerLevel = Constants.GetHealthForPlayerLevel(StartLevel);
			float healthForPlayerLevel2 = Constants.GetHealthForPlayerLevel(StartLevel + 1);
			healthIncrease.text = string.Format(text, healthForPlayerLevel2 - healthForPlayerLevel);
			float maxAdrenalineForPlayerLevel = Constants.GetMaxAdrenalineForPlayerLevel(StartLevel);
			float maxAdrenalineForPlayerLevel2 = Constants.GetMaxAdrenalineForPlayerLevel(StartLevel + 1);
			adrenalineIncrease.text = string.Format(text, maxAdrenalineForPlayerLevel2 - maxAdrenalineForPlayerLevel);
			SetLevelTexts(StartLevel);
			// Scaled so the roll takes XPRollTime seconds: UpdateExperienceBar adds
			// step*deltaTime*100, which is (End-Start)/XPRollTime per second. A 480 XP gain with
			// 2.4s gives a step of 2, or 200 XP per second.
			step = (float)(EndValue - StartValue) / (XPRollTime * 100f);
			ready = true;
		}

		private void SetNextLevelXPs(int level)
		{
			List<Constants.PlayerLevel> playerLevels = Constants.PlayerLevels;
			// Max level is reached when index level+1 does not exist. With 10 levels, level 8
			// reads levels[9] and level 9 counts as max. The NextLevelAfterXP index is clamped to
			// the last entry, so level 8 reads levels[9] for both.
			maxLevel = playerLevels.Count < level + 2;
			if (!maxLevel)
			{
				NextLevelUpXP = playerLevels[level + 1].xp;
				int index = Mathf.Min(playerLevels.Count - 1, level + 2);
				NextLevelAfterXP = playerLevels[index].xp;
			}
		}

		public void ShowLevelUp()
		{
			Debug.Log("Show level up");
			MainAnimator.SetBool("leveledUp", true);
			LevelUpAnimator.SetBool("leveledUp", true);
			if (!string.IsNullOrEmpty(LevelUpCue))
			{
				LevelUpSpot.CueWithName(LevelUpCue);
			}
			if (roundResolution != null)
			{
				roundResolution.TeaseUnlockedCommodities();
			}
		}



		public void Update()
		{
			if (ready && !done)
			{
				UpdateExperienceBar();
			}
		}

		private void SetLevelTexts(int currLevel)
		{
			// Shows at least two digits: 7 becomes "07", 12 stays "12".
			currentLevelText.text = currLevel.ToString().PadLeft(2, '0');
		}

		public void UpdateExperienceBar()
		{
			// Clamped to EndValue so the roll stops exactly at the final XP.
			rollValue = Mathf.Min(EndValue, rollValue + step * Time.deltaTime * 100f);
			CurrentValue = (long)rollValue;
			// At most one level-up is handled per frame. The level is recomputed from CurrentValue
			// and the thresholds are reloaded for it.
			if (CurrentValue >= NextLevelUpXP && !maxLevel)
			{
				SetLevelTexts(StartLevel + 1);
				StartLevel = Constants.ComputePlayerLevel(CurrentValue);
				CurrentLevelXP = NextLevelUpXP;
				NextLevelUpXP = NextLevelAfterXP;
				SetNextLevelXPs(StartLevel);
				ShowLevelUp();
			}
			// Once set, done stays set and Update stops calling this method, but this frame still
			// draws the bar.
			done |= (CurrentValue >= EndValue || maxLevel);
			// Fraction of the current level filled: a floor of 100, next level at 300 and a value
			// of 200 give 0.5, a width of 169.
			float num = (float)(CurrentValue - CurrentLevelXP) / (float)(NextLevelUpXP - CurrentLevelXP);
			float num2 = 338f * num;
			// At max level the bar is drawn full and the text is replaced by the localized
			// max_level string.
			if (maxLevel)
			{
				num2 = 338f;
				xpGainedText.text = GetText("max_level");
			}
			else if (_requireXPDigits)
			{
				xpGainedText.text = string.Format(GetText("xp_gain_fmt"), CurrentValue - StartValue);
			}
			experienceBar.rectTransform.sizeDelta = new Vector2(num2, 30f);
		}
	}
}
