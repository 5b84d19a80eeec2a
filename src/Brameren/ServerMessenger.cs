using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

using UnityEngine;

namespace Brameren
{
	public partial class ServerMessenger : MonoBehaviour
	{
		public delegate void StatusCallback ();
		public delegate void MaintenanceCallback (bool on);
		public delegate void ReplyCallback (string error, List<ParseNode> payload);
		public delegate void PushMessageCallback (string id, List<ParseNode> payload);

		const long RECONNECT_INTERVAL = 5000;
		const long PING_INTERVAL = 45000;

		public event StatusCallback onConnect = () => {};
		public event StatusCallback onDisconnect = () => {};
		public event MaintenanceCallback onMaintenance = (bool on) => {};
		public event StatusCallback onUpgradeClient = () => {};
		public event PushMessageCallback onPushMessage = (string id, List<ParseNode> payload) => {};
		
		public static bool localServer;
		public static string serverAddress = "wss://game-live.example";
		public static string serverForPublicIp = "http://game-live.example";
		
		public string sessionId { get; private set; }
		ServerConnection connection;
		int messageIndex = 1;
		bool sessionReady;
		
		public bool autoreconnect = true;
		
		public string publicIp;
		public bool maintenance;
		public bool upgradeClient;
		public string minimumRequiredVersion;
		public Dictionary<string, string> abTests;
		
		List<Message> messageQueue;
		Queue<string> pendingReplies;

		Stack<Json> jsonBuilders;

		Queue<PushMessage> pushQueue;
		Queue<Message> listRecv;
		Queue<Message> listSend;

		public Json GetJsonBuilder ()
		{
			Json json;
			if (jsonBuilders.Count > 0) {
				json = jsonBuilders.Pop ();
			} else {
				json = new Json ();
			}
			return json;
		}

		public void AddJsonBuilder (Json json)
		{
			if (json != null) {
				jsonBuilders.Push (json.Clear ());
			}
		}

		public int connectionAttempts { get; private set; }
		bool connectionOpened;
		bool receivedMessage;
		bool announceDisconnect;
		float lastReconnectTime;
		long lastIoTime;
		long lastTickTime;
		
		protected void Awake ()
		{
			abTests = new Dictionary<string, string> (8);
			messageQueue = new List<Message> (8);
			pendingReplies = new Queue<string> (8);

			jsonBuilders = new Stack<Json> (8);

			pushQueue = new Queue<PushMessage> (8);
			listRecv = new Queue<Message> (8);
			listSend = new Queue<Message> (8);

			TimeSpan zz = DateTime.UtcNow - new DateTime (2010, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			sessionId = string.Format ("{0}{1}", ((long)(zz.TotalMilliseconds)).ToString ("x4"), DeviceHelper.GetDeviceHash ("").Substring (0, 7));
		}
		
		protected void Start ()
		{
			if (connection == null) {
				connection = new WebSocketConnection (serverAddress, true);
			}

			connection.OnMessage += OnMessage;
			connection.OnError += OnError;
			connection.OnOpen += OnConnectAsync;
			connection.OnClose += OnDisconnect;

			StartCoroutine (FetchPublicIp ());
			lastReconnectTime = TimeHelper.timeSinceStartup;
			Connect ();
		}
		
		protected void OnDestroy ()
		{
			if (!connection.IsClosing () && !connection.IsClosed ()) {
				connection.Close ();
			}
		}

		public bool connected {
			get {
				return connection != null && connection.IsOpen () && sessionReady;
			}
		}

		public void SetConnection (ServerConnection connection)
		{
			this.connection = connection;
		}
		
		void Connect ()
		{
			if (Application.internetReachability == NetworkReachability.NotReachable) {
				return;
			}

			if (!connection.IsClosed () && !connection.IsConnecting ()) {
				return;
			}

			++connectionAttempts;
			connection.Connect ();
		}

		void OnConnectAsync ()
		{
			connectionOpened = true;
		}

		public void Disconnect ()
		{
			if (!connection.IsOpen () && !connection.IsConnecting ()) {
				return;
			}

			if (!connection.IsClosing () && !connection.IsClosed ()) {
				connection.Close ();
			}
		}

		void OnError (string error)
		{
			Debug.LogError (error);
		}

		void OnConnect ()
		{
			connectionAttempts = 0;
			announceDisconnect = false;

			TimeZone tz = TimeZone.CurrentTimeZone;
			DateTime now = DateTime.Now;
			TimeSpan utcOffset = tz.GetUtcOffset (now);

			Json json = GetJsonBuilder ();
			json.BeginObject ();

			json.Name ("sid").Value (sessionId);
			json.Name ("gid").Value ("briberio");
			json.Name ("build").Value ("3614");
			json.Name ("unity").Value (Application.unityVersion);
			json.Name ("ver").Value ("0.3.3614");
			json.Name ("env").EscapedValue ("production");
			json.Name ("stream").Value ("livex");
			json.Name ("os").EscapedValue (SystemInfo.operatingSystem);
			json.Name ("platform").EscapedValue (Application.platform.ToString ());
			json.Name ("devmodel").EscapedValue (SystemInfo.deviceModel);
			json.Name ("devname").EscapedValue (DeviceHelper.GetDeviceName ());
			json.Name ("devid").Value (DeviceHelper.GetDeviceId ());
			json.Name ("adid").Value (DeviceHelper.GetDeviceAdId ());
			json.Name ("lang").Value (Application.systemLanguage.ToString ());
			json.Name ("tmz").Value (utcOffset.TotalHours);
			json.Name ("devtime").Value (now.ToString ());
			json.Name ("sideloaded").Value (!DeviceHelper.InstalledFromStore);
			if (!string.IsNullOrEmpty (publicIp)) {
				json.Name ("ip").Value (publicIp);
			}
			#if UNITY_ANDROID
			json.Name ("android").Value (1L);
			#endif
			json.EndObject ();

			Message msg = GetMessageByIndex (Send ("gu3session", json, 15000, (string error, List<ParseNode> recv) => {
				if (!string.IsNullOrEmpty (error)) {
					Disconnect ();
					return;
				}

				ParseSession (recv);
				if (maintenance || upgradeClient) {
					return;
				}

				sessionReady = true;
				onConnect ();
			}));
			msg.priority = 100;
			RemoveAllMessagesById ("gu3session", msg);
			messageQueue.Insert (0, msg);
			ResendAllMessages ();
			
			AddJsonBuilder (json);
		}

		void OnDisconnect ()
		{
			sessionReady = false;
			announceDisconnect = true;
		}

		void OnMaintenance (bool on)
		{
			maintenance = on;
			onMaintenance (on);
		}

		void OnUpgradeClient ()
		{
			upgradeClient = true;
			onUpgradeClient ();
		}

		void OnMessage (string reply)
		{
			receivedMessage = true;
			if (reply == "gu3pong") {
				return;
			}

			pendingReplies.Enqueue (reply);
		}
		
		void OnReply (string reply)
		{
			if (!ReplyHeader.Read (reply)) {
				return;
			}

			if (ReplyHeader.timestamp > 0) {
				TimeHelper.SetServerTime (ReplyHeader.timestamp);
			}

			if (ReplyHeader.index < 0 && !string.IsNullOrEmpty (ReplyHeader.id)) {
				PushMessage pushmsg = new PushMessage ();
				pushmsg.id = ReplyHeader.id;
				pushmsg.payload = ReplyHeader.GetPayload (reply);
				pushQueue.Enqueue (pushmsg);
				return;
			}

			int i = 0;
			for (; i < messageQueue.Count; ++i) {
				if (messageQueue[i].index == ReplyHeader.index) {
					messageQueue[i].recvPayload = ReplyHeader.GetPayload (reply);
					messageQueue[i].error = ReplyHeader.error;
					break;
				}
			}

			if (i == messageQueue.Count && ReplyHeader.id != "gu3session") {
				Debug.LogErrorf ("message not found {0}:{1}", new object[] { ReplyHeader.id, ReplyHeader.index });
			}
		}
		
		public int Send (string id, Json payload, ReplyCallback cb = null)
		{
			return Send (id, payload, 15000, cb);
		}

		public int Send (string id, Json payload, int waitTime, ReplyCallback cb = null)
		{
			return Send (id, payload != null ? payload.ToString () : null, waitTime, cb);
		}
		
		public int Send (string id, string payload, int waitTime, ReplyCallback cb = null)
		{
			Message msg = new Message () {
				id = id,
				index = messageIndex++,
				priority = 0,
				recvPayload = null,
				cb = cb,
				createdTime = lastTickTime,
				sentTime = -1,
				waitTime = waitTime,
				stalled = false,
				noReply = (cb == null)
			};

			msg.sentMsg = GetJsonBuilder ()
				.BeginObject ()
				.Name ("id").Value (msg.id)
				.Name ("index").Value (msg.index);
			if (msg.noReply) {
				msg.sentMsg.Name ("noreply").Value (true);
			}
			if (payload != null) {
				msg.sentMsg.Name ("payload").Verbatim (payload);
			}
			msg.sentMsg.EndObject ();

			messageQueue.Add (msg);
			return msg.index;
		}

		public void SetMessagePriority (int index, int priority)
		{
			Message msg = GetMessageByIndex (index);
			if (msg == null) {
				return;
			}

			messageQueue.Remove (msg);

			for (int i = 0; i < messageQueue.Count; ++i) {
				if (messageQueue[i].priority <= priority) {
					messageQueue.Insert (i, msg);
					return;
				}
			}
			messageQueue.Add (msg);
		}
		
		void ResendAllMessages ()
		{
			for (int i = 0, cnt = messageQueue.Count; i < cnt; ++i) {
				messageQueue[i].sentTime = -1;
				messageQueue[i].stalled = false;
			}
		}
		
		void RemoveAllMessagesById (string id, Message keepRef)
		{
			for (int i = messageQueue.Count - 1; i >= 0; --i) {
				if (messageQueue[i].id == id) {
					if (messageQueue[i] != keepRef) {
						AddJsonBuilder (messageQueue[i].sentMsg);
						messageQueue[i].sentMsg = null;
					}
					messageQueue.RemoveAt (i);
				}
			}
		}
		
		Message GetMessageByIndex (int index)
		{
			for (int i = 0; i < messageQueue.Count; ++i) {
				if (messageQueue[i].index == index) {
					return messageQueue[i];
				}
			}
			return null;
		}
		
		void Update ()
		{
			if (connectionOpened && !connection.IsClosing ()) {
				connectionOpened = false;
				OnConnect ();
			}

			if (receivedMessage) {
				receivedMessage = false;
				lastIoTime = TimeHelper.now;
			}

			if (pendingReplies.Count > 0) {
				do {
					OnReply (pendingReplies.Dequeue ());
				} while (pendingReplies.Count > 0);
			}
			
			if (announceDisconnect) {
				onDisconnect ();
				announceDisconnect = false;
			}

			bool connectionIsOpen = connection.IsOpen ();
			if (connectionIsOpen && messageQueue.Count > 0 && messageQueue[0].stalled) {
				Disconnect ();
			}

			bool connectionIsClosing = connection.IsClosing ();
			lastTickTime = TimeHelper.now;
			if (TimeHelper.timeSinceStartup - lastReconnectTime > RECONNECT_INTERVAL * (!maintenance ? 1 : 5)) {
				lastReconnectTime = TimeHelper.timeSinceStartup;
				if (!connectionIsOpen && autoreconnect && !upgradeClient && !connectionIsClosing) {
					if (!connection.IsClosed ()) {
						connection.Close ();
					} else {
						Connect ();
					}
				}
			}

			if (lastTickTime - lastIoTime > PING_INTERVAL) {
				lastIoTime = lastTickTime;
				if (connectionIsOpen && !connectionIsClosing) {
					connection.Send ("gu3ping");
				}
			}

			if (pushQueue.Count > 0) {
				while (pushQueue.Count > 0) {
					PushMessage pushmsg = pushQueue.Dequeue ();
					onPushMessage (pushmsg.id, pushmsg.payload);
				}
			}

			int listLength = messageQueue.Count;
			for (int i = 0; i < listLength; ++i) {
				Message msg = messageQueue[i];

				if (!msg.stalled && (msg.sentTime > 0f) && (msg.sentTime + msg.waitTime < lastTickTime)) {
					msg.stalled = true;
				}
				
				if (msg.recvPayload != null) {
					listRecv.Enqueue (msg);
				}
				
				if (msg.sentTime == -1) {
					if (connectionIsOpen) {
						listSend.Enqueue (msg);
					}
				}
			}
			
			if (listRecv.Count > 0) {
				while (listRecv.Count > 0) {
					Message msg = listRecv.Dequeue ();
					messageQueue.Remove (msg);
					if (msg.id != "gu3log" && msg.error != null) {
						Debug.LogErrorf ("error for message {0} - {1}", new object[] { msg.id, msg.error });
					}
					msg.cb (msg.error, msg.recvPayload);
					AddJsonBuilder (msg.sentMsg);
					msg.sentMsg = null;
				}
			}

			if (!connectionIsClosing && listSend.Count > 0) {
				lastIoTime = TimeHelper.now;
				while (listSend.Count > 0) {
					Message msg = listSend.Dequeue ();
					if (msg.id != "gu3session" && !sessionReady) {
						listSend.Clear ();
						break;
					}

					if (msg.sentMsg != null) {
						connection.Send (msg.sentMsg.ToString ());
						msg.sentTime = lastTickTime;
					}
					if (msg.noReply) {
						messageQueue.Remove (msg);
						AddJsonBuilder (msg.sentMsg);
						msg.sentMsg = null;
					}
				}
			}
		}

		IEnumerator FetchPublicIp ()
		{
			WWW www;
			for (;;) {
				Dictionary<string, string> headers = new Dictionary<string, string>();
				headers.Add ("brameren-request", "get-ip");
				www = new WWW (serverForPublicIp, null, headers);
				yield return www;

				if (www.error == null) {
					break;
				} else {
					connectionAttempts += 3;
				}
				yield return new WaitForSeconds (5f);
			}
			connectionAttempts = 0;

			var ip = www.text;
			if (String.IsNullOrEmpty (ip)) {
				yield break;
			}

			IPAddress address;
			var ok = IPAddress.TryParse (ip, out address);
			if (!ok) {
				yield break;
			}

			publicIp = ip;
			Json json = GetJsonBuilder ()
				.BeginObject ();
			json.Name ("ip").Value (publicIp);
			json.EndObject ();
			Send ("gu3ip", json, (string error, List<ParseNode> recv) => {
				// send once
			});
			AddJsonBuilder (json);
		}

		void ParseSession (List<ParseNode> recv)
		{
			bool isInMaintenance = false;
			string versions = null;
			abTests.Clear ();

			for (int i = 0; i < recv.Count; ++i) {
				ParseNode node = recv[i];
				if (node.token != ParseToken.Let) {
					continue;
				}

				if ((string)recv[i].value != "_custom") {
					continue;
				}

				List<ParseNode> tree = recv[i + 1].value as List<ParseNode>;
				for (int j = 0; j < tree.Count; ++j) {
					ParseNode index = tree[j];
					if (index.token != ParseToken.Let) {
						continue;
					}

					if ((string)tree[j].value == "maintenance") {
						isInMaintenance = ((long)tree[j + 1].value != 0);
					} else if ((string)tree[j].value == "upgrade") {
						versions = (string)tree[j + 1].value;
					} else if ((string)tree[j].value == "ab") {
						List<ParseNode> abList = tree[j + 1].value as List<ParseNode>;
						for (int k = 0; k < abList.Count; ++k) {
							ParseNode id = abList[k];
							if (id.token != ParseToken.Let) {
								continue;
							}

							string key = abList[k].value as string;
							string value = abList[k + 1].value as string;
							abTests[key] = value;
						}
					}
				}
			}

			if (isInMaintenance) {
				Disconnect ();
				OnMaintenance (true);
			} else {
				if (maintenance) {
					OnMaintenance (false);
				}
				if (!string.IsNullOrEmpty (versions)) {
					Disconnect ();
					minimumRequiredVersion = versions;
					OnUpgradeClient ();
				}
			}
		}

		static partial class ReplyHeader
		{
			public static long payload;
			public static long timestamp;
			public static string error;
			public static string id;
			public static int index;

			public static List<ParseNode> GetPayload (string reply)
			{
				var tree = Parse.Tree (reply, payload);
				return (List<ParseNode>)tree[0].value;
			}

			public static bool Read (string reply)
			{
				payload = 0;
				timestamp = 0;
				error = null;
				id = null;
				index = 0;

				unsafe {
					Parse.ParseMethod cb = OnParse;
					Parse.Text(reply, cb);
				}

				return payload > 0;
			}
		}

		class Message
		{
			public string id;
			public int index;
			public int priority;
			public Json sentMsg;
			public List<ParseNode> recvPayload;
			public string error;
			public ReplyCallback cb;
			public long createdTime;
			public long sentTime;
			public int waitTime;
			public bool stalled;
			public bool noReply;
		}

		struct PushMessage
		{
			public string id;
			public List<ParseNode> payload;
		}
	}
}
