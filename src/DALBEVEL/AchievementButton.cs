using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	/// <summary>
	/// One entry of the achievements list: the achievement's title and progress, and whether its
	/// reward waits to be claimed. A click hands the button to the screen's callback.
	/// </summary>
	public class AchievementButton : MonoBehaviour
	{
		/// <summary>
		/// Collectable while the profile holds the achievement's reward message; Completed once the
		/// profile lists it as completed and no reward waits; InProgress otherwise.
		/// </summary>
		public enum AchievementState
		{
			InProgress,
			Collectable,
			Completed
		}

		public Button _button;
		public Text _title;
		public Text _progress;
		public Image _progressFill;
		public GameObject _selected;
		public GameObject _collectable;
		public GameObject _completed;

		private Action<AchievementButton> _onClick;
		private bool _isSelected;

		public Constants.Achievement Goal { get; private set; }
		public AchievementState State { get; private set; }
		public AchievementMessage AchievementMsg { get; private set; }

		public bool isSelected
		{
			get { return _isSelected; }
			set
			{
				_isSelected = value;
				_selected.SetActive(value);
			}
		}

		protected void Awake()
		{
			_button.onClick.AddListener(OnClick);
		}

		public void Init(Constants.Achievement goal, Action<AchievementButton> onClick)
		{
			Goal = goal;
			_onClick = onClick;
			UpdateGoal();
		}

		/// <summary>
		/// Reads the goal's state and progress from the profile again, for example after its reward
		/// was claimed.
		/// </summary>
		public void UpdateGoal()
		{
			AchievementMessage message;
			State = StateOf(Goal, out message);
			AchievementMsg = message;

			float pct = 0f;
			string progress = string.Empty;
			int current = Achievements.GetCurrentStatValue(Goal);
			if (0 < Goal.value)
			{
				progress = Constants.FormatProgress(Goal.progressFormat, Goal.comparator, current, Goal.value, out pct);
			}

			if (AchievementState.InProgress != State)
			{
				pct = 1f;
			}

			_title.text = Goal.description;
			_progress.text = progress;
			_progressFill.fillAmount = pct;
			_collectable.SetActive(AchievementState.Collectable == State);
			_completed.SetActive(AchievementState.Completed == State);
		}

		/// <summary>
		/// The achievement's state as the profile has it, with its reward message while one waits
		/// (else null).
		/// </summary>
		public static AchievementState StateOf(Constants.Achievement goal, out AchievementMessage message)
		{
			PlayerProfile pp = PlayerProfile.instance;

			message = null;
			if (null != pp.AchievementMessages)
			{
				foreach (KeyValuePair<int, AchievementMessage> kvp in pp.AchievementMessages)
				{
					if (kvp.Value.AchievementID == goal.id)
					{
						message = kvp.Value;
						break;
					}
				}
			}

			if (null != message)
			{
				return AchievementState.Collectable;
			}
			if (null != pp.CompletedAchievements && pp.CompletedAchievements.ContainsKey(goal.id))
			{
				return AchievementState.Completed;
			}
			return AchievementState.InProgress;
		}

		private void OnClick()
		{
			if (null != _onClick)
			{
				_onClick(this);
			}
		}
	}
}
