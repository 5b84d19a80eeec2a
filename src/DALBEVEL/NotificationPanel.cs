/*
 * Shows one notification with a title, a message and an optional icon, and counts its own display
 * time each frame. Once the elapsed time reaches the duration from the data, it raises OnHidden
 * and leaves its owner to take it down.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace DALBEVEL
{
    public class NotificationPanel : MonoBehaviour
    {
        public NotificationTypes Type;
        public Text Title;
        public Text Message;
        public Image Icon;
        public float TimeToShowSeconds;
        float TimeShown = 0f;
        public Action<NotificationPanel> OnHidden;

        public void Init(NotificationData data)
        {
            Title.text = data.Title;
            Message.text = data.Message;
            // Without an icon in the data, the Image keeps whatever sprite it already has.
            if (data.Icon)
                Icon.sprite = data.Icon;
            TimeToShowSeconds = data.TimeToShowSeconds;
            // Resetting the counter lets a reused panel start its countdown afresh.
            TimeShown = 0f;
        }

        // Update is called once per frame
        void Update()
        {
            TimeShown += Time.deltaTime;
            // The panel takes itself down once its time is up.
            if (TimeShown >= TimeToShowSeconds)
                Hide();
        }

        public void Hide()
        {
            if (OnHidden != null)
                OnHidden(this);
        }
    }
} // namespace FE
