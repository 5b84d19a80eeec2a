/*
 * Builds the cell for one day of the daily reward rotation. Init clears the container and labels
 * the cell. When the day equals LastRewardedDay it is labelled as today and tinted green;
 * otherwise it shows its one-based number. It then adds one RewardPanel per reward listed for that
 * day, greyed for days before the last rewarded day. It does nothing without a profile and daily
 * reward data.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALBEVEL {
    public class DailyRewardPanel : MonoBehaviour {
        public GameObject RewardContainer;
        public RewardPanel RewardPanelPrefab;
        public UnityEngine.UI.Text DayText;

        private static string GetText(string key) {
            return TextBible.instance.GetText("general_text", key);
        }

        public void Init(int day) {
            if (PlayerProfile.instance == null || PlayerProfile.instance.DailyReward == null)
                return;

            PlayerProfile p = PlayerProfile.instance;
            List<Reward> RewardList;
            // A day missing from RotationRewards leaves RewardList null, so no reward panels are
            // added.
            p.DailyReward.RotationRewards.TryGetValue(day, out RewardList);
            int ChildCount = RewardContainer.transform.childCount;

            while (0 < ChildCount--) {
                Transform child = RewardContainer.transform.GetChild(ChildCount);
                Destroy(child.gameObject);
            }

            int LastRewardedDay = p.DailyReward.LastRewardedDay;

            if (LastRewardedDay == day) {
                DayText.text = GetText("DAILY_REWARD_TODAY");
                GetComponent<UnityEngine.UI.Image>().color = Color.green;
            }
            else {
                string fmt = GetText("DAILY_REWARD_FMT_DAY");
                // Day is zero-based, so day 0 reads as day 1.
                DayText.text = string.Format(fmt, day + 1);
            }

            int count = (RewardList != null ? RewardList.Count : 0);
            for (int i = 0; i < count; i++) {

                RewardPanel rewardPanel = Instantiate(RewardPanelPrefab);

                if (day < LastRewardedDay) {
                    rewardPanel.GetComponent<UnityEngine.UI.Image>().color = Color.gray;
                }

                Reward reward = RewardList[i];
                rewardPanel.transform.SetParent(RewardContainer.transform, false);
                rewardPanel.Setup(reward.ProductID, reward.Amount);
            }
        }
    }
}
