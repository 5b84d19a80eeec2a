/*
 * Shows the newest chatBufferLines messages in a fixed pool of chat bubbles, scrolling by one line
 * per frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class ChatiMessageStyle : ChatView
    {
        public ChatText[] chatBuffer;

        public int chatBufferLines = 6;
        public ChatBubble[] bubblePool;

        public override void Clear()
        {
            // Resizes the buffer to chatBufferLines and blanks every line. bubblePool needs at
            // least that many bubbles, and blank lines hide their bubble.
            if (chatBuffer == null || chatBuffer.Length != chatBufferLines)
                chatBuffer = new ChatText[chatBufferLines];

            for (int i = 0; i < chatBuffer.Length; ++i)
            {
                chatBuffer[i].message = string.Empty;
                chatBuffer[i].isYou = false;
                UpdateBubble(bubblePool[i], chatBuffer[i]);
            }
        }
        
        void Update ()
        {
            if (this.textQueue.Count > 0)
            {
                var onlyMessage = this.textQueue.Dequeue();
                for (int i = 0; i < this.chatBufferLines; ++i)
                {
                    if (i < this.chatBuffer.Length - 1)
                    {
                        ref ChatText text = ref this.chatBuffer[i];
                        text = this.chatBuffer[i + 1];
                    }
                    else
                        this.chatBuffer[i] = onlyMessage;
                    this.UpdateBubble(bubblePool[i], this.chatBuffer[i]);
                }
            }
        }

        void UpdateBubble(ChatBubble bubble, ChatText text)
        {
            bubble.gameObject.SetActive(!string.IsNullOrEmpty(text.message));
            bubble.Setup(text, string.Empty);
        }
    }
}
