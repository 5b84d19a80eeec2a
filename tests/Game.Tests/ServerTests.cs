using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Brameren;
using DeltaDNA;
using UnityEngine;
using Xunit;

namespace Game.Tests {
	/// <summary>
	/// The game server's side of the services' messenger: it keeps what the client sends; each frame
	/// it answers every request not answered yet with an empty payload, as the server does when it
	/// has nothing to add, except those under a held id, which wait for the test to answer them.
	/// </summary>
	internal class TestServer : Brameren.ServerConnection {
		public readonly List<string> sent = new List<string>();
		public readonly HashSet<string> held = new HashSet<string>();
		readonly HashSet<object> answered = new HashSet<object>();
		bool open;

		public override void Connect() { open = true; DoOpen(); }
		public override void Close() { open = false; DoClose(); }
		public override void Send(string message) { sent.Add(message); }
		public override bool IsOpen() { return open; }
		public override bool IsClosed() { return !open; }
		public override bool IsConnecting() { return false; }
		public override bool IsClosing() { return false; }
		public void Push(string text) { DoMessage(text); }

		/// <summary>The last request sent under this id, or null.</summary>
		public string Last(string id) {
			return sent.FindLast(m => m.Contains("\"id\":\"" + id + "\""));
		}

		public int Count(string id) {
			return sent.FindAll(m => m.Contains("\"id\":\"" + id + "\"")).Count;
		}

		/// <summary>A field of the request (by dotted path: "payload.kuki").</summary>
		public static object Field(string request, string path) {
			object node = Parse.Tree(request)[0].value;
			foreach (string name in path.Split('.')) {
				var fields = (List<ParseNode>)node;
				node = null;
				for (int i = 0; i + 1 < fields.Count; i++)
					if (fields[i].token == ParseToken.Let && (string)fields[i].value == name)
						node = fields[i + 1].value;
			}
			return node;
		}

		/// <summary>Answers the last request under this id, with an error if one is given.</summary>
		public void Answer(string id, string payload, string error = null) {
			object index = Field(Last(id), "index");
			answered.Add(index);
			Push("{\"id\":\"" + id + "\",\"index\":" + index + (error != null ? ",\"error\":\"" + error + "\"" : "") + ",\"payload\":" + payload + "}");
		}

		public void AnswerAll() {
			foreach (string request in sent.ToArray()) {
				if (!request.StartsWith("{") || request.Contains("\"noreply\":true"))
					continue;
				string id = (string)Field(request, "id");
				object index = Field(request, "index");
				if (!held.Contains(id) && answered.Add(index))
					Push("{\"id\":\"" + id + "\",\"index\":" + index + ",\"payload\":{}}");
			}
		}
	}

	/// <summary>
	/// The services object as the boot makes it (messenger, Meta with its data sets, the frame
	/// counter and the text bible, kept across scene loads), the game data object that loads the
	/// tables and starts the profile, and the server's first sync of the signed-in player.
	/// </summary>
	internal static class Services {
		/// <summary>The server's loop: it answers once a frame.</summary>
		class ServerLoop : MonoBehaviour {
			public TestServer server;
			protected void Update() { server.AnswerAll(); }
		}

		internal static TestServer server;

		internal static string Trace() {
			return string.Join("\n", Host.Exceptions) + "\n" + string.Join("\n", Host.Log.FindAll(l => l.StartsWith("Error")));
		}

		internal static void Until(Func<bool> done, int frames = 60, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) {
			Assert.True(Host.RunUntil(done, frames), "waited in vain at line " + line + "\n" + Trace());
		}

		internal static Meta Start() {
			Host.Reset(true);
			PhotonNetwork.Disconnect();
			DDNA.Instance.RecordedEvents.Clear();
			server = new TestServer();
			var go = new GameObject("services");
			UnityEngine.Object.DontDestroyOnLoad(go);
			go.SetActive(false);
			go.AddComponent<ServerMessenger>().SetConnection(server);
			var meta = go.AddComponent<Meta>();
			foreach (string model in new[] { "tuning", "user", "clan", "houseads", "party" }) {
				var data = go.AddComponent<Dataset>();
				data.model = model;
				if (model == "tuning") {
					meta.tuningData = data;
					data.uniqueId = "tuning";
				}
				if (model == "user")
					data.uniqueId = "1001";
			}
			go.AddComponent<MeasureFPS>();
			var bible = go.AddComponent<TextBible>();
			bible.chapters = Array.FindAll(Array.ConvertAll(Directory.GetFiles(Host.ResourcesPath, "*.csv"), Path.GetFileNameWithoutExtension),
				n => File.ReadLines(Path.Combine(Host.ResourcesPath, n + ".csv")).GetEnumerator() is var e && e.MoveNext() && e.Current == "key,text");
			bible._supportedCultures = new[] { "en-GB" };
			new GameObject("game server").AddComponent<ServerLoop>().server = server;
			go.SetActive(true);
			Until(() => meta.Started && meta.Messenger.connected, 10);
			return meta;
		}

		/// <summary>
		/// The signed-in player owns a basic bag (inventory key 1, equipped), a basic rifle (2,
		/// equipped), the first mask, a rook avatar (4), two stamina potions (5, the first thief
		/// gadget), two thermal scopes (6, the sniper's scope slot) and two trap rounds (7, the
		/// sniper's trap slot); sections adds payload sections (comma first).
		/// </summary>
		internal static PlayerProfile SignIn(string sections = "") {
			Start();
			var gameData = new GameObject("game data");
			UnityEngine.Object.DontDestroyOnLoad(gameData);
			gameData.SetActive(false);
			var player = gameData.AddComponent<PlayerProfile>();
			player.enabled = false;
			gameData.AddComponent<Brameren.IAP>();
			var gd = gameData.AddComponent<GameData>();
			gameData.SetActive(true);
			gd.Initialise();
			Until(() => gd.Ready && player.enabled, 10);
			Host.Step();
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"1001\"," +
				"\"profile\":{\"nick\":\"Al\",\"nickChosen\":1,\"enabled\":1,\"xp\":320,\"customers\":120,\"gold\":40,\"cash\":9000," +
					"\"thief_bag\":1,\"sniper_rifle\":2,\"mask\":1,\"avatar\":4,\"thief_gadget_1\":5,\"sniper_gadget_1\":6,\"sniper_gadget_3\":7}," +
				"\"clan\":{}," +
				"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
				"\"gadget_2\":{\"productId\":\"rifle_basic\",\"amount\":1,\"maxMods\":2,\"mods\":[]}," +
				"\"gadget_3\":{\"productId\":\"mask_1\",\"amount\":1}," +
				"\"gadget_4\":{\"productId\":\"avatar_rook\",\"amount\":1}," +
				"\"gadget_5\":{\"productId\":\"gadget_stamina\",\"amount\":2}," +
				"\"gadget_6\":{\"productId\":\"gadget_scope\",\"amount\":2}," +
				"\"gadget_7\":{\"productId\":\"gadget_trap\",\"amount\":2}" + sections + "}}");
			Until(() => PlayerProfile.initialized, 50);
			return player;
		}
	}

	[Collection("Host")]
	public class ServerTests {
		/// <summary>
		/// Steps frames until done holds, for at most twenty seconds of real time: the socket's replies
		/// come on other threads, and the dataset syncs at most once a second.
		/// </summary>
		static bool RunUntil(Func<bool> done) {
			var clock = Stopwatch.StartNew();
			Host.RunUntil(() => {
				if (done())
					return true;
				Thread.Sleep(2);
				return clock.ElapsedMilliseconds > 20000;
			}, int.MaxValue);
			return done();
		}

		// Job 3: the services object connects to the game server over the socket, gets a session
		// and a new id for the player's data, sends a changed section back, and on signing in again
		// with the same id is filled from the server's store.
		[Fact]
		public void ServicesConnectGetANewIdAndKeepTheDataInStepWithTheServer() {
			Host.Reset();
			string liveAddress = ServerMessenger.serverAddress, liveIpAddress = ServerMessenger.serverForPublicIp;
			ServerMessenger.serverAddress = GameServer.Start();
			ServerMessenger.serverForPublicIp = ServerMessenger.serverAddress.Replace("ws://", "http://");
			try {
				var services = new GameObject("services");
				services.SetActive(false);
				var messenger = services.AddComponent<ServerMessenger>();
				var meta = services.AddComponent<Meta>();
				var userObject = new GameObject("user");
				userObject.transform.SetParent(services.transform);
				var user = userObject.AddComponent<Dataset>();
				user.model = "user";
				user.messenger = messenger;
				services.SetActive(true);

				Assert.True(RunUntil(() => messenger.connected && user.uniqueId != ""));
				Assert.Same(user, meta.FindDataSet("user"));
				string uid = user.uniqueId;
				Assert.Equal(uid, Dataset.userUniqueId);

				user.CreateSection("profile").Set("nick", "Al");
				Assert.True(RunUntil(() => !user.modified));

				string error = "no reply";
				user.SetIdAndToken(uid, user.token, e => error = e);
				Assert.True(RunUntil(() => error != "no reply"));
				Assert.Null(error);
				string nick;
				Assert.True(user.GetSection("profile").Get("nick", out nick));
				Assert.Equal("Al", nick);
				// The public address was fetched, so no failed attempt is left to count.
				Assert.Equal(0, messenger.connectionAttempts);
				Assert.DoesNotContain(Host.Log, line => line.StartsWith("Error"));
			} finally {
				GameServer.Stop();
				ServerMessenger.serverAddress = liveAddress;
				ServerMessenger.serverForPublicIp = liveIpAddress;
			}
		}

		// The messenger hands a reply to the callback of the request with its index, with the
		// reply's error and payload (escaped text and numbers read back as sent), and takes the
		// server's clock from it; keys may come in any order.
		[Fact]
		public void AReplyGoesToItsRequestWithItsErrorAndSetsTheServerClock() {
			var meta = Services.Start();
			Services.server.held.Add("gu3echo");
			string error = null;
			List<ParseNode> payload = null;
			meta.Messenger.Send("gu3echo", new Json().BeginObject().Name("n").Value(5L).EndObject(), (e, p) => { error = e; payload = p; });
			Host.Step();
			long ahead = TimeHelper.clientTime + 3600000;
			object index = TestServer.Field(Services.server.Last("gu3echo"), "index");
			Services.server.Push("{\"payload\":{\"say\":\"a \\\"quote\\\"\\n\\u00fc\",\"f\":2.5,\"list\":[1,{\"x\":2}]},\"timestamp\":" + ahead +
				",\"error\":\"busy\",\"index\":" + index + ",\"id\":\"gu3echo\"}");
			Host.Step();
			try {
				Assert.Equal("busy", error);
				Assert.Equal(new object[] { "say", "a \"quote\"\n\u00fc", "f", 2.5 }, payload.GetRange(0, 6).FindAll(n => n.token != ParseToken.Comma).ConvertAll(n => n.value));
				Assert.InRange(TimeHelper.now - TimeHelper.clientTime, 3590000, 3600000);
			} finally {
				TimeHelper.SetServerTime(TimeHelper.clientTime);
			}
		}

		// Two players' channel rides on a shared data set: opened, it is ready once the server
		// answers; the other player's session and numbered chunks, pushed by the server in any
		// order, come out in order between the begin and end marks; the player may not send
		// while receiving or outside a transmission, and its own message goes out marked new.
		[Fact]
		public void AChannelDeliversTheOtherPlayersChunksInOrderAndSendsOnlyInItsTurn() {
			var meta = Services.Start();
			var channel = WTChannel.CreateChannel(meta.Messenger, "2002");
			var seen = new List<string>();
			channel.onReady = () => seen.Add("ready");
			channel.onSessionData = (ours, data) => seen.Add((ours ? "my " : "their ") + data);
			channel.onTransmissionStarted = ours => seen.Add("begin");
			channel.onTransmissionData = (ours, data) => seen.Add(data);
			channel.onTransmissionEnded = ours => seen.Add("end");
			channel.OpenChannel();
			Services.Until(() => channel.ready, 10);
			Assert.Equal("wt1-1001-2002", channel.gameObject.name);

			Services.server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"wt1-1001-2002\"," +
				"\"config\":{\"from\":\"2002\",\"to\":\"1001\",\"open\":1,\"session\":5}," +
				"\"s_5\":{\"uid1\":\"2002\",\"data1\":\"hello\",\"uid2\":\"1001\",\"data2\":\"hi\"}," +
				"\"p_3\":{\"data\":\"trend\"},\"p_2\":{\"data\":\"two\"},\"p_0\":{\"data\":\"trbegin\"},\"p_1\":{\"data\":\"one\"}}}");
			Host.Step();
			Assert.Equal(new[] { "ready", "their hello", "my hi", "begin", "one", "two", "end" }, seen);
			Assert.Equal(new[] { "one", "two" }, channel.GetData());
			Assert.True(channel.IsReceiving());
			Assert.Null(meta.FindDataSet("user").GetSection("config"));

			string refused = null;
			channel.Send("too soon", e => refused = e);
			channel.BeginTransmission();
			Assert.False(channel.IsSending());
			Assert.NotNull(refused);

			Services.server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"wt1-1001-2002\",\"config\":{\"open\":0}}}");
			Host.Step();
			channel.BeginTransmission();
			channel.Send("reply");
			Services.Until(() => Services.server.Last("brameren wtchannel send") != null, 10);
			string sent = Services.server.Last("brameren wtchannel send");
			Assert.Equal("reply", TestServer.Field(sent, "payload._custom.data"));
			Assert.Equal("true", TestServer.Field(sent, "payload._custom.newMessage"));
		}
	}
}
