/*
 * Modal that lists the whole daily reward rotation. Show opens it with only an Ok button, keeps an
 * optional closure callback and rebuilds one DailyRewardPanel per rotation day. OnClosed marks the
 * reward seen, hides the dialog and runs the callback.
 */
using UnityEngine;

namespace DALBEVEL {
    public class DailyRewardsPopup : ModalDialog {
        public DailyRewardPanel DailyRewardPanelPrefab;
        public GameObject DaysLayout;

        private System.Action _onClosure;

        public void Show(ModalType type, string title, string m, System.Action onClosure = null) {

            ModalParams p = new ModalParams();
            p.Type = type;
            p.Title = title;
            p.Features = ModalFeature.Ok;
            Show(p);

            _onClosure = onClosure;

            Init();
        }

        public void OnClosed() {

            // Mark the reward as 'seen' so we can advance the Days and calculate rewards
            PlayerProfile.instance.DailyRewardSeen();

            // Disable the dialog, it shouldn't be visible anymore.
            gameObject.SetActive(false);

            if(null != _onClosure) {
                _onClosure();
                // Cleared after the call so a later close does not run it again.
                _onClosure = null;
            }
        }

        public void Init() {
            if (null == DailyRewardPanelPrefab) {
                Debug.LogError("DailyRewardsPanelPrefab is null!");
                return;
            }

            var DailyReward = PlayerProfile.instance.DailyReward;

            // Destroy existing displays
            foreach (Transform child in DaysLayout.transform) {
                Destroy(child.gameObject);
            }

            // Day indices run from 0 to RotationTotalLength - 1, and each panel fills itself from
            // its own index.
            for (int i = 0; i < DailyReward.RotationTotalLength; ++i) {
                DailyRewardPanel rewardPanel = Instantiate(DailyRewardPanelPrefab);
                rewardPanel.transform.SetParent(DaysLayout.transform, false);

                rewardPanel.Init(i);
            }
        }
    }
}
