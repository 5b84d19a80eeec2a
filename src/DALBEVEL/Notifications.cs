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
            if (null == Queue)
            {
                Queue = new Queue<NotificationData>();
            }
            Queue.Enqueue(data);
        }

        /// <summary>
        /// Takes notifications off the queue until maxToShow panels are up. Each one is reported
        /// to OnNotificationShown (the chat ticker); only the types with a prefab get a panel, so
        /// the others pass straight through. Hiding a panel shows the next one.
        /// </summary>
        public void ShowNotification(int maxToShow = 1)
        {
            int shown = 0;
            while (shown < maxToShow && null != Queue && 0 < Queue.Count)
            {
                NotificationData data = Queue.Dequeue();
                NotificationPanel prefab = GetPrefab(data.Type);
                if (null != prefab)
                {
                    NotificationPanel panel = Instantiate(prefab);
                    panel.transform.SetParent(transform, false);
                    panel.Init(data);
                    panel.OnHidden += OnNotificationHidden;
                    ++shown;
                }
                if (null != OnNotificationShown)
                {
                    OnNotificationShown(data);
                }
            }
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
