using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	/// <summary>
	/// The reward button on a mask collection page. It offers the collection's achievement reward
	/// while the profile holds its reward message, and shows the achievement as completed once the
	/// reward is claimed. A click hands the button to the page's callback, which claims RewardMessage.
	/// </summary>
	public class MaskAchievementButton : MonoBehaviour
	{
		public Button _button;
		public GameObject _collectable;
		public GameObject _completed;

		private Constants.MaskCollection _collection;
		private Action<MaskAchievementButton> _onClick;

		public AchievementMessage RewardMessage { get; private set; }

		protected void Awake()
		{
			_button.onClick.AddListener(OnClick);
		}

		public void Configure(Constants.MaskCollection collection, Action<MaskAchievementButton> onClick)
		{
			_collection = collection;
			_onClick = onClick;
			UpdateAchievementStatus();
		}

		/// <summary>
		/// Reads the collection's achievement state from the profile again, for example after its
		/// reward was claimed. A collection without an achievement hides the button.
		/// </summary>
		public void UpdateAchievementStatus()
		{
			Constants.Achievement achievement = _collection.achievement;
			gameObject.SetActive(null != achievement);
			RewardMessage = null;
			if (null == achievement)
			{
				return;
			}

			AchievementMessage message;
			AchievementButton.AchievementState state = AchievementButton.StateOf(achievement, out message);
			RewardMessage = message;
			bool collectable = AchievementButton.AchievementState.Collectable == state;
			_button.interactable = collectable;
			_collectable.SetActive(collectable);
			_completed.SetActive(AchievementButton.AchievementState.Completed == state);
		}

		private void OnClick()
		{
			// Only a reward that waits to be claimed is handed on.
			if (null != RewardMessage && null != _onClick)
			{
				_onClick(this);
			}
		}
	}
}
