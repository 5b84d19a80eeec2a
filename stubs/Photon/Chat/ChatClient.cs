// Stand-in for Photon Chat's ExitGames.Client.Photon.Chat.ChatClient, without a chat server: it
// connects at once on this machine, and a message published on a subscribed channel comes back to
// the local listener. As with Photon, the listener hears of everything in Service(), in order.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon.Chat
{
	public class ChatClient
	{
		readonly IChatClientListener listener;
		readonly Queue<Action> incoming = new Queue<Action>();
		readonly HashSet<string> subscribed = new HashSet<string>();
		// What was said on each channel (sender, message), for a later subscriber's history.
		readonly Dictionary<string, List<KeyValuePair<string, object>>> history = new Dictionary<string, List<KeyValuePair<string, object>>>();
		ChatState state = ChatState.Uninitialized;
		string userId;

		public ChatClient(IChatClientListener listener, ConnectionProtocol protocol)
		{
			this.listener = listener;
		}

		public bool CanChat
		{
			get { return state == ChatState.ConnectedToFrontEnd; }
		}

		/// <summary>Connects as authValues.UserId; the listener hears OnChatStateChange and OnConnected in the next Service().</summary>
		public bool Connect(string appId, string appVersion, AuthenticationValues authValues)
		{
			if (state == ChatState.ConnectingToFrontEnd || state == ChatState.ConnectedToFrontEnd)
				return false;
			userId = authValues.UserId;
			state = ChatState.ConnectingToFrontEnd;
			incoming.Enqueue(() =>
			{
				if (state != ChatState.ConnectingToFrontEnd)
					return;
				state = ChatState.ConnectedToFrontEnd;
				listener.OnChatStateChange(state);
				listener.OnConnected();
			});
			return true;
		}

		/// <summary>Delivers to the listener what has come in since the last call.</summary>
		public void Service()
		{
			for (int n = incoming.Count; n > 0; n--)
				incoming.Dequeue()();
		}

		public void Disconnect()
		{
			if (state == ChatState.Uninitialized || state == ChatState.Disconnected)
				return;
			state = ChatState.Disconnected;
			subscribed.Clear();
			incoming.Enqueue(() =>
			{
				listener.OnChatStateChange(ChatState.Disconnected);
				listener.OnDisconnected();
			});
		}

		/// <summary>
		/// Subscribes to the channels: OnSubscribed, then up to messagesFromHistory earlier messages
		/// of each (-1 for all of them).
		/// </summary>
		public bool Subscribe(string[] channels, int messagesFromHistory)
		{
			if (!CanChat)
				return false;
			foreach (var channel in channels)
				subscribed.Add(channel);
			incoming.Enqueue(() =>
			{
				var results = new bool[channels.Length];
				for (int i = 0; i < results.Length; i++)
					results[i] = true;
				listener.OnSubscribed(channels, results);

				if (messagesFromHistory == 0)
					return;
				foreach (var channel in channels)
				{
					List<KeyValuePair<string, object>> said;
					if (!history.TryGetValue(channel, out said) || said.Count == 0)
						continue;
					int first = messagesFromHistory < 0 ? 0 : Math.Max(0, said.Count - messagesFromHistory);
					var senders = new string[said.Count - first];
					var messages = new object[said.Count - first];
					for (int i = first; i < said.Count; i++)
					{
						senders[i - first] = said[i].Key;
						messages[i - first] = said[i].Value;
					}
					listener.OnGetMessages(channel, senders, messages);
				}
			});
			return true;
		}

		public bool Unsubscribe(string[] channels)
		{
			if (!CanChat)
				return false;
			foreach (var channel in channels)
				subscribed.Remove(channel);
			incoming.Enqueue(() => listener.OnUnsubscribed(channels));
			return true;
		}

		/// <summary>Sends a message to a subscribed channel; its subscribers, this listener among them, get it.</summary>
		public bool PublishMessage(string channelName, object message)
		{
			if (!CanChat || !subscribed.Contains(channelName))
				return false;
			List<KeyValuePair<string, object>> said;
			if (!history.TryGetValue(channelName, out said))
				history[channelName] = said = new List<KeyValuePair<string, object>>();
			said.Add(new KeyValuePair<string, object>(userId, message));
			var sender = userId;
			incoming.Enqueue(() =>
			{
				if (subscribed.Contains(channelName))
					listener.OnGetMessages(channelName, new[] { sender }, new[] { message });
			});
			return true;
		}
	}
}
