using ExitGames.Client.Photon.Chat;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DALBEVEL
{
    public class ChatSwitchboard : MonoBehaviour, IChatClientListener
    {
        const string AppID = "YOUR_PHOTON_CHAT_APP_ID";
        const string Version = "0.0";
        readonly Dictionary<string, ChatChannel> _channels = new Dictionary<string, ChatChannel>();

        ChatClient _client;
        ChatState _state;

        bool _connectionDesired;
        bool _attemptingReconnect;

        /// <summary>
        /// The on state changed.
        /// </summary>
        public Action<ChatState, ChatSwitchboard> onStateChanged;

        /// <summary>
        /// Is it possible to chat.
        /// </summary>
        public bool CanChat
        {
            get { return _client.CanChat; }
        }

        public bool Connected { get; private set; }

        #region Unity

        void Awake()
        {
            _client = new ChatClient(this, ExitGames.Client.Photon.ConnectionProtocol.Udp);
        }

        void Start()
        {
            AttemptConnect();
        }

        public void AttemptConnect()
        {
            Application.runInBackground = true;
            if (PlayerProfile.initialized && PlayerProfile.instance.nickChosen)
            {
                Connect();
            }
            else
            {
                StartCoroutine(WaitToConnect());
            }
        }

        public void ResetConnection()
        {
            foreach (var subscriber in _channels.Values)
                subscriber.Subscribed = false;
            Disconnect();
            Connect();
        }

        void Update()
        {
            UpdateIOS();
            _client.Service();
        }

        void OnDestroy()
        {
            Disconnect();
        }

        void OnApplicationQuit()
        {
            Disconnect();
        }

        IEnumerator WaitToConnect()
        {
            while (!PlayerProfile.initialized)
            {
                yield return null;
            }
            var pp = PlayerProfile.instance;
            while (!pp.nickChosen)
            {
                yield return null;
            }
            Connect();
        }

        #endregion
        #region Internal API

        public static string MakeUniqueName(PlayerProfile pp)
        {
            return pp.publicID;
        }

        public static ChatUser MakeChatUser(string uniqueName)
        {
            ChatUser user = default(ChatUser);
            user.userID = uniqueName;
            return user;
        }

        void Connect()
        {
            _connectionDesired = true;
            var uniqueName = MakeUniqueName(PlayerProfile.instance);
            _client.Connect(AppID, Version, new AuthenticationValues(uniqueName));
        }

        void Disconnect()
        {
            _connectionDesired = false;
            _client.Disconnect();
            _channels.Clear();
        }

        #endregion
        #region iOS Compensation

#if UNITY_IOS
        void UpdateIOS()
        {
            if (_connectionDesired && !_attemptingReconnect)
            {
                var state = _state;
                if (ChatState.Disconnected == state)
                {
                    _attemptingReconnect = true;
                }
            }
        }
#else
        void UpdateIOS()
        {

        }
#endif
        #endregion

        public IChatChannel Subscribe(string channel, Action<IChatChannel> onJoined, Action<ChatUser[], object[]> onReceive, int messagesFromHistory = 0)
        {
            ChatChannel subscriber;
            if (!_channels.TryGetValue(channel, out subscriber))
            {
                subscriber = new ChatChannel(channel, this, onJoined, onReceive);
                subscriber.Joining = true;
                if (CanChat)
                {
                    if (!_client.Subscribe(new [] { channel }, messagesFromHistory))
                    {
                        subscriber = null;
                    }
                    else
                    {
                        _channels.Add(channel, subscriber);
                    }
                }
                else
                {
                    // Queue subscription until ready.
                    StartCoroutine(SubscribeWhenReady(subscriber, messagesFromHistory));
                }
            }
            else
            {
                subscriber.OnJoined += onJoined;
                subscriber.OnReceive += onReceive;
            }
            return subscriber;
        }

        public void Publish(IChatChannel channel, object message)
        {
            _client.PublishMessage(channel.Channel, message);
        }

        public void Unsubscribe(IChatChannel channel)
        {
            if (_channels.ContainsKey(channel.Channel))
            {
                if (channel != _channels[channel.Channel])
                {
                    Brameren.Debug.LogErrorf("Multiple subscribers to {0}", channel.Channel);
                }
                _channels.Remove(channel.Channel);
                if (_client.CanChat)
                {
                    _client.Unsubscribe(new [] { channel.Channel });
                }
            }
        }

        #region IChatClientListener implementation

        IEnumerator SubscribeWhenReady(ChatChannel subscriber, int messagesFromHistory)
        {
            _channels.Add(subscriber.Channel, subscriber);
            while (!CanChat)
            {
                yield return null;
            }
            if (!_client.Subscribe(new [] { subscriber.Channel }, messagesFromHistory))
            {
                _channels.Remove(subscriber.Channel);
                subscriber.Joining = false;
                }
            }

        public void DebugReturn(ExitGames.Client.Photon.DebugLevel level, string message)
        {
            switch (level)
            {
                case ExitGames.Client.Photon.DebugLevel.ERROR:
                    Brameren.Debug.LogError(message);
                    break;
            }
        }

        public void OnDisconnected()
        {
            Connected = false;
        }

        public void OnConnected()
        {
            Connected = true;
        }

        public void OnChatStateChange(ChatState state)
        {
            _state = state;
            if (state == ChatState.Disconnected)
                _attemptingReconnect = false;
            
            if (null != onStateChanged)
                onStateChanged(state, this);
        }

        public void OnGetMessages(string channelName, string[] senders, object[] messages)
        {
            var count = senders.Length;
            var users = new ChatUser[senders.Length];
            for(int i = 0; i < count; ++i)
            {
                ref ChatUser user = ref users[i];
                user = MakeChatUser(senders[i]);
            }

            {
                ChatChannel subscriber;
                if (_channels.TryGetValue(channelName, out subscriber))
                {
                    subscriber.Receive(users, messages);
                }
            }
        }

        public void OnPrivateMessage(string sender, object message, string channelName)
        {
            // Not in this game.
        }

        // Called when ChatClient is finished with a Subscription-request.
        public void OnSubscribed(string[] channels, bool[] results)
        {
            for (int i = 0, n = channels.Length; i < n; ++i)
            {
                ChatChannel subscriber;
                if (_channels.TryGetValue(channels[i], out subscriber))
                {
                    subscriber.Subscribed = true;
                    subscriber.Joining = false;
                    subscriber.Join();
                }
            }
        }

        public void OnUnsubscribed(string[] channels)
        {
            for(int i = 0, n = channels.Length; i < n; ++i)
            {
                if (_channels.ContainsKey(channels[i]))
                {
                    _channels.Remove(channels[i]);
                }
            }
        }

        public void OnStatusUpdate(string user, int status, bool gotMessage, object message)
        {
            // uninplemented : we don't use this for chat.
        }

        #endregion
        #region IChatChannel

        class ChatChannel : IChatChannel
        {
            readonly ChatSwitchboard _board;

            public ChatChannel(string channel, ChatSwitchboard client, Action<IChatChannel> onJoined, Action<ChatUser[], object[]> onReceive)
            {
                _board = client;
                Channel = channel;
                OnJoined = onJoined;
                OnReceive = onReceive;
            }

            #region IChatChannel implementation

            public string Channel { get; private set; }

            public bool Subscribed { get; set; }

            public bool Joining { get; set; }

            public bool CanChat
            {
                get { return _board.CanChat; }
            }

            public Action<IChatChannel> OnJoined { get; set; }

            public Action<ChatUser[], object[]> OnReceive { get; set; }

            public void Publish(object message)
            {
                if (Subscribed)
                {
                    _board.Publish(this, message);
                }
            }

            public void Unsubscribe()
            {
                Subscribed = false;
                _board.Unsubscribe(this);
            }

            public void Join()
            {
                if (null != OnJoined)
                {
                    OnJoined(this);
                }
            }

            public void Receive(ChatUser[] senders, object[] messages)
            {
                if (null != OnReceive && Subscribed)
                {
                    OnReceive(senders, messages);
                }
            }

            #endregion
        }

        #endregion
    }
}
