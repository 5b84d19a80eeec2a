/*
 * Shows one chat line on the right when the local player sent it and on the left otherwise,
 * activating only that side and setting only its text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class ChatBubble : MonoBehaviour
    {
        public Text LeftMessage;
        public Text RightMessage;

        public GameObject LeftSide;
        public GameObject RightSide;

        public void Setup(ChatText message, string username)
        {
            this.LeftSide.SetActive(!message.isYou);
            this.RightSide.SetActive(message.isYou);
            if (!message.isYou)
            {
                LeftMessage.text = message.message;
            }
            else
            {
                RightMessage.text = message.message;
            }
        }
    }
}
