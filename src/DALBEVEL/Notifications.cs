using UnityEngine;
using System.Collections.Generic;
using System;
namespace DALBEVEL
{
    public class Notifications : MonoBehaviour
    {
        // Prefab of the notification to show on screen
        public NotificationPanel AchievementUnlockedPrefab;
        // Queue of notifications to show
        Queue<NotificationData> Queue;
        public Action<NotificationData> OnNotificationShown;

        NotificationPanel GetPrefab(NotificationTypes type)
        {
            switch (type)
            {
                // ChallengeComplete reuses the achievement prefab. Any other type gives null.
                case NotificationTypes.AchievementUnlocked:
                    return AchievementUnlockedPrefab;
                case NotificationTypes.ChallengeComplete:
                    return AchievementUnlockedPrefab;
            }

            return null;
        }

        public void AddNotificationToQueue(NotificationData data)
        {
        }

        public void ShowNotification(int maxToShow = 1)
        {
        }

        void OnNotificationHidden(NotificationPanel notification)
        {
            // Unhook before destroying, then move on to the next queued notification.
            notification.OnHidden -= OnNotificationHidden;
            Destroy(notification.gameObject);
            ShowNotification();
        }
    }
} // namespace FE
