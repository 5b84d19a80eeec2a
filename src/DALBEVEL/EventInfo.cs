/*
 * Shows the current event's title, reward descriptions and leaderboard when the screen is invoked.
 * While the screen is up, it keeps them in step with the Director's event start and end notices.
 * When no event is current, or one ends, the title is replaced with an ended message.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace DALBEVEL {
	public class EventInfo : UiScreen {
		[System.Serializable]
		public struct RewardInfo {
			public Text text;
		}
		
		public Text eventTitle;
		public EventLeaderboard eventLeaderboard;
		public RewardInfo[] eventRewards;
		
		Constants.EventDef _event;

		bool InitUI() {
			if (Constants.GetCurrentEvent(out _event) == false)
				return false;
			TextBible tb = TextBible.instance;
			eventTitle.text = tb.GetText(_event.text, "e_title");
			List<Constants.EventRewardDef> rewards = Constants.eventRewards;
			// Rewards with this event's tag and a nonzero topx fill the reward slots in list
			// order. Once every slot is used the rest are dropped, and slots beyond the matches
			// keep their old text.
			for (int i = 0, j = rewards.Count, k = 0; i < j; ++i) {
				Constants.EventRewardDef reward = rewards[i];
				if (reward.tag == _event.tag && reward.topx != 0) {
					if (k >= eventRewards.Length)
						break;
					eventRewards[k++].text.text = tb.GetText(_event.text, reward.text);
				}
			}
			PlayerProfile.instance.SetCurrentEvent(_event.id);
			return true;
		}
		
		void BlockUI() {
			eventTitle.text = TextBible.instance.GetText("general_text", "EVENT_ENDED");
		}

		protected override void PerformInvoke() {
			if (!InitUI()) {
				BlockUI();
			}
			Director.instance.onNoteable += OnNoteableEvent;
			eventLeaderboard.Show();
			OnInvoked();
		}
		
		protected override void PerformDismiss() {
			Director.instance.onNoteable -= OnNoteableEvent;
			OnDismissed();
		}
		
		protected override void ResetDismissedComponents() {
		}
		
		void OnNoteableEvent(Noteable e) {
			switch (e) {
			case Noteable.EventActive:
				if (!InitUI()) {
					BlockUI();
				}
				break;
			case Noteable.EventInactive:
				BlockUI();
				break;
			}
		}
	}
}
