/*
 * Receives decoded chat for one channel and queues it for display. ChatView subscribes through
 * Core.instance.Switchboard and decodes each received message with ChatHelper.Decode. It keeps at
 * most MAX_TEXT lines in textQueue for a subclass such as ChatiMessageStyle to drain. ChatText
 * records each line along with whether the local player sent it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALBEVEL
{
    public struct ChatText
    {
        public bool isYou;
        public string message;

        public ChatText(bool isYou, string message)
        {
            this.isYou = isYou;
            this.message = message;
        }
    }

    public class ChatView : MonoBehaviour
    {
        const int MAX_TEXT = 100;
        /// <summary>
        /// Static, so all ChatView instances share one channel, and joining from one instance
        /// unsubscribes another's.
        /// </summary>
        internal static IChatChannel _chatChannel;
        public int messagesFromHistory;
        protected readonly Queue<ChatText> textQueue = new Queue<ChatText>(MAX_TEXT);

        public void LeaveChat()
        {
            if (_chatChannel != null)
            {
                _chatChannel.Unsubscribe();
                _chatChannel = null;
            }
        }

        public virtual void Clear()
        {
            
        }

        public void JoinChat(string channel)
        {
            // Only one channel is held at a time; switching unsubscribes the old one first, and the
            // channel already held is kept while it is subscribed or joining.
            if (_chatChannel != null && channel == _chatChannel.Channel && (_chatChannel.Subscribed || _chatChannel.Joining))
                return;
            if (_chatChannel != null)
            {
                _chatChannel.Unsubscribe();
                _chatChannel = null;
            }

            var board = Core.instance.Switchboard;
            if (board != null)
                _chatChannel = board.Subscribe(channel, OnChatJoined, OnChatReceived, messagesFromHistory);
        }

        void OnChatJoined(IChatChannel channel)
        {
            UnityEngine.Debug.LogFormat("OnChatJoined: {0}", channel.Channel);
        }

        void OnChatReceived(ChatUser[] users, object[] messages)
        {
            var count = users.Length;
            var start = 0;
            // Only the newest MAX_TEXT messages of a batch are decoded, so a batch of 130 starts
            // at index 30.
            if (count > MAX_TEXT)
                start = count - MAX_TEXT;
            for(int i = start; i < count; ++i)
            {
                var rawMessage = ChatHelper.Decode(users[i], messages[i]);

                // Lines that decode to null or empty, such as unrecognised categories, are
                // dropped.
                if (!string.IsNullOrEmpty(rawMessage))
                    PostText(rawMessage, false, users[i]);
            }
        }

        public void PostMessage(object message)
        {
            // Skipped when the channel cannot chat; ChatChannel.Publish also drops the message
            // until the channel is subscribed.
            if (_chatChannel != null && _chatChannel.CanChat)
            {
                _chatChannel.Publish(message);
            }
        }

        public void PostText(string text, bool resetQueue, ChatUser user)
        {
            if (resetQueue)
                textQueue.Clear();
            
            // When full, the oldest line is dropped first so the count stays at MAX_TEXT. isYou
            // compares the sender id with the local publicID, the same id the switchboard connects
            // with.
            if (textQueue.Count == MAX_TEXT)
                textQueue.Dequeue();
            
            textQueue.Enqueue(new ChatText(user.userID == PlayerProfile.instance.publicID, text));
        }
    }
}
