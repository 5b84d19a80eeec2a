using System;
using System.Collections.Generic;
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
	/// Set-up shared by the tests: the services object as the boot makes it (messenger, Meta with
	/// its data sets, the frame counter and the text bible, kept across scene loads) on the test
	/// server, the game data object that loads the tables and starts the profile, and the server's
	/// first sync of the signed-in player.
	/// </summary>
	internal static class Services {
		/// <summary>The server's loop: it answers once a frame.</summary>
		class ServerLoop : MonoBehaviour {
			public TestServer server;
			protected void Update() { server.AnswerAll(); }
		}

		internal static TestServer server;

		/// <summary>What went wrong in the scripts, for a failed wait.</summary>
		internal static string Trace() {
			return string.Join("\n", Host.Exceptions) + "\n" + string.Join("\n", Host.Log.FindAll(l => l.StartsWith("Error")));
		}

		internal static void Until(Func<bool> done, int frames = 60, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) {
			Assert.True(Host.RunUntil(done, frames), "waited in vain at line " + line + "\n" + Trace());
		}

		internal static T Child<T>(Transform parent, string name) where T : Component {
			return Child(parent, name).AddComponent<T>();
		}

		internal static GameObject Child(Transform parent, string name) {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			return go;
		}

		/// <summary>The audio prefab that AudioController.FindOrLoad makes the shared instance from.</summary>
		internal static void RegisterAudio(MusicList list) {
			Host.RegisterResource("AudioController", () => {
				var go = new GameObject("AudioController");
				var ac = go.AddComponent<AudioController>();
				ac.musicList = list;
				ac.foleyBus = new AudioBus { spatialBlend = 1f, minDistance = 2f, maxDistance = 50f };
				return go;
			});
		}

		/// <summary>
		/// The services object, started by one frame and connected to the test server; more adds
		/// what the test's boot puts on it besides (given Meta and the user's data set).
		/// </summary>
		internal static Meta Connect(Action<Meta, Dataset> more = null) {
			Host.Reset(true);
			PhotonNetwork.Disconnect();
			DDNA.Instance.RecordedEvents.Clear();
			server = new TestServer();
			var go = new GameObject("services");
			UnityEngine.Object.DontDestroyOnLoad(go);
			go.SetActive(false);
			go.AddComponent<ServerMessenger>().SetConnection(server);
			var meta = go.AddComponent<Meta>();
			Dataset user = null;
			foreach (string model in new[] { "tuning", "user", "clan", "houseads", "party" }) {
				var data = go.AddComponent<Dataset>();
				data.model = model;
				if (model == "tuning") {
					meta.tuningData = data;
					data.uniqueId = "tuning";
				}
				if (model == "user") {
					data.uniqueId = "1001";
					user = data;
				}
			}
			more?.Invoke(meta, user);
			go.AddComponent<MeasureFPS>();
			var bible = go.AddComponent<TextBible>();
			bible.chapters = Program.TextTables();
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
			Connect();
			return LoadPlayer(",\"mask\":1,\"thief_gadget_1\":5,\"sniper_gadget_1\":6,\"sniper_gadget_3\":7",
				",\"gadget_5\":{\"productId\":\"gadget_stamina\",\"amount\":2}" +
				",\"gadget_6\":{\"productId\":\"gadget_scope\",\"amount\":2}" +
				",\"gadget_7\":{\"productId\":\"gadget_trap\",\"amount\":2}" + sections);
		}

		/// <summary>
		/// The game data object (profile, in-app purchases, game data) that loads the tables and
		/// starts the profile, then the server's first sync: the player Al owns a basic bag
		/// (inventory key 1, equipped), a basic rifle (2, equipped), the first mask (3) and a rook
		/// avatar (4); profile adds fields of the profile's section, sections payload sections
		/// ("name":{...}, comma first).
		/// </summary>
		internal static PlayerProfile LoadPlayer(string profile, string sections) {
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
					"\"thief_bag\":1,\"sniper_rifle\":2,\"avatar\":4" + profile + "}," +
				"\"clan\":{}," +
				"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
				"\"gadget_2\":{\"productId\":\"rifle_basic\",\"amount\":1,\"maxMods\":2,\"mods\":[]}," +
				"\"gadget_3\":{\"productId\":\"mask_1\",\"amount\":1}," +
				"\"gadget_4\":{\"productId\":\"avatar_rook\",\"amount\":1}" +
				sections + "}}");
			Until(() => PlayerProfile.initialized, 50);
			return player;
		}
	}
}
