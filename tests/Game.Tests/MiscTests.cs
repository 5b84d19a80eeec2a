using System;
using System.Collections.Generic;
using System.Reflection;
using Brameren;
using DeltaDNA;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class MiscTests {
		/// <summary>
		/// The game server's side of the services' messenger: it keeps what the client sends and
		/// hands it text.
		/// </summary>
		class Server : Brameren.ServerConnection {
			public readonly List<string> sent = new List<string>();
			bool open;

			public override void Connect() { open = true; DoOpen(); }
			public override void Close() { open = false; DoClose(); }
			public override void Send(string message) { sent.Add(message); }
			public override bool IsOpen() { return open; }
			public override bool IsClosed() { return !open; }
			public override bool IsConnecting() { return false; }
			public override bool IsClosing() { return false; }
			public void Push(string text) { DoMessage(text); }

			/// <summary>The fields of the last request sent under this id, with its index as "index".</summary>
			public Dictionary<string, ParseNode> Last(string id) {
				for (int i = sent.Count - 1; i >= 0; i--) {
					if (!sent[i].StartsWith("{"))
						continue;
					var f = Fields(Parse.Tree(sent[i])[0].value);
					if ((string)f["id"].value == id)
						return f;
				}
				return null;
			}

			public int Count(string id) {
				int n = 0;
				foreach (string s in sent)
					if (s.Contains("\"id\":\"" + id + "\""))
						n++;
				return n;
			}

			public void Answer(string id, string payload, string error = null) {
				Push("{\"id\":\"" + id + "\",\"index\":" + Last(id)["index"].value + (error != null ? ",\"error\":\"" + error + "\"" : "") + ",\"payload\":" + payload + "}");
			}
		}

		class Handler : NetworkHandler {
			public bool accepting;
			public readonly List<string> seen = new List<string>();
			public void OnConnected() { }
			public void OnConnectionFail() { }
			public void OnFailedToConnect() { }
			public void OnDisconnected() { }
			public void OnConnectedToMaster() { }
			public void OnJoinedLobby() { }
			public void OnLeftLobby() { }
			public void OnCreatedRoom() { }
			public void OnCreateRoomFailed() { }
			public void OnJoinedRoom() { }
			public void OnJoinRoomFailed() { }
			public void OnLeftRoom() { }
			public void OnPlayerJoined(PhotonPlayer player) { }
			public void OnPlayerLeft(PhotonPlayer player) { }
			public void OnMasterClientSwitched(PhotonPlayer newMasterClient) { }
			public void OnRoomLocked(string map) { seen.Add("locked " + map); }
			public void OnRoomUnlocked() { seen.Add("unlocked"); }
			public bool OnRoomEvent(NetworkEvent e) {
				if (accepting)
					seen.Add(e.what + " " + e.data);
				return accepting;
			}
		}

		static Dictionary<string, ParseNode> Fields(object node) {
			var fields = new Dictionary<string, ParseNode>();
			var nodes = (List<ParseNode>)node;
			for (int i = 0; i + 1 < nodes.Count; i++)
				if (nodes[i].token == ParseToken.Let)
					fields[(string)nodes[i].value] = nodes[i + 1];
			return fields;
		}

		static readonly string[] TextVolumes = {
			"general_text", "rifles_bags_mods_name_text", "rifles_bags_mods_description_text",
			"gadget_name_text", "gadget_description_text", "masks_name_text", "masks_description_text",
			"mask_collections_text", "cash_gold_sku_name_text", "cash_gold_sku_description_text",
			"gacha_tokens_description_text", "titles_stylings_text", "titles_descriptions_text",
			"achievements_text", "achievements_descriptions_text", "achievements_completed_text",
			"rank_season_titles_text", "rank_season_description_text", "sales_group_name_text",
			"sales_group_description_text", "bookie_text",
		};

		/// <summary>
		/// The services object as the boot has it (messenger, Meta, datasets, text), with the session
		/// answered, the tables loaded and the player's profile pushed by the server; Photon starts
		/// with no connection and no room.
		/// </summary>
		static Server SignedIn() {
			Host.Reset();
			PhotonNetwork.Disconnect();
			var server = new Server();
			var go = new GameObject("services");
			go.SetActive(false);
			go.AddComponent<ServerMessenger>().SetConnection(server);
			var meta = go.AddComponent<Meta>();
			foreach (string model in new[] { "tuning", "user", "clan", "houseads", "party" }) {
				var data = go.AddComponent<Dataset>();
				data.model = model;
				if (model == "tuning")
					meta.tuningData = data;
			}
			var bible = go.AddComponent<TextBible>();
			bible.chapters = TextVolumes;
			bible._supportedCultures = new[] { "en-GB" };
			go.SetActive(true);
			Host.Step();
			Host.Step();
			server.Answer("gu3session", "{}");
			Assert.True(Host.RunUntil(() => meta.Messenger.connected, 10));
			Constants.Load();
			meta.FindDataSet("user").uniqueId = "1001";
			new GameObject("profile").AddComponent<PlayerProfile>();
			Host.Step();
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"1001\"," +
				"\"profile\":{\"nick\":\"Al\",\"nickChosen\":1,\"enabled\":1,\"xp\":320,\"customers\":120,\"gold\":40,\"cash\":9000," +
					"\"thief_bag\":1,\"sniper_rifle\":2,\"mask\":3,\"avatar\":4}," +
				"\"clan\":{}," +
				"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
				"\"gadget_2\":{\"productId\":\"rifle_basic\",\"amount\":1,\"maxMods\":2,\"mods\":[]}," +
				"\"gadget_3\":{\"productId\":\"mask_1\",\"amount\":1}," +
				"\"gadget_4\":{\"productId\":\"avatar_rook\",\"amount\":1}}}");
			Assert.True(Host.RunUntil(() => PlayerProfile.initialized, 50));
			Host.RegisterResource("GameAssets", () => ScriptableObject.CreateInstance<GameAssets>());
			return server;
		}

		static string Persona(string uid, long kuki, GameRole role, string aiDef = null) {
			return "{\"uid\":\"" + uid + "\",\"name\":\"" + uid + "\",\"kuki\":" + kuki + ",\"role\":" + (int)role +
				",\"ai\":" + (aiDef != null ? 1 : 0) + (aiDef != null ? ",\"aiDef\":\"" + aiDef + "\"" : "") + ",\"log\":\"L\"}";
		}

		/// <summary>The server's match: this player as a thief, the other personas given, and the rest bots.</summary>
		static string MatchReply(long kuki, params string[] others) {
			var list = new List<string> { Persona("1001", kuki, GameRole.Thief) };
			list.AddRange(others);
			while (list.Count < 4)
				list.Add(Persona("bot" + list.Count, 0, GameRole.Thief, "thief_pro"));
			list.Add(Persona("bot4", 0, GameRole.Sniper, "sniper_pro"));
			return "{\"mm\":{\"errCode\":\"OK\",\"res\":[" + string.Join(",", list) + "]}}";
		}

		static Matchmaking StartMatchmaking(List<string> added) {
			Matchmaking.matchRole = GameRole.Thief;
			var mm = new GameObject("matchmaking").AddComponent<Matchmaking>();
			mm.OnPersonaAdded = p => added.Add(p.publicID);
			return mm;
		}

		static long Kuki(Server server, string id) {
			return (long)Fields(server.Last(id)["payload"].value)["kuki"].value;
		}

		// ---- job 21: matchmaking ----

		[Fact]
		public void MatchAgainstFourBotsOpensAnOfflineRoomDolesOutThePlayersAndLoadsTheMap() {
			var server = SignedIn();
			var added = new List<string>();
			var mm = StartMatchmaking(added);
			MatchPersona[] final = null;
			MatchResponse? ready = null;
			mm.OnMMFinalPersonaListReceived = l => final = l;
			mm.OnAllPlayersReady = r => ready = r;
			foreach (var map in Constants.Maps)
				Host.RegisterScene(map.SceneFile, () => new GameObject("level"));
			Host.RegisterScene("load_splash", () => new GameObject("splash"));
			Host.RegisterScene("hud_thief", () => new GameObject("hud"));
			RegisterAudio(ScriptableObject.CreateInstance<MusicList>());

			mm.Initiate();
			Assert.True(Host.RunUntil(() => server.Last("mm") != null, 5));
			long kuki = Kuki(server, "mm");
			server.Answer("mm", MatchReply(kuki));
			Host.Step();

			// Four bots: the room is this machine's, offline, named after the match, and locked
			// on the chosen map.
			Assert.Equal(MatchmakingStatus.Ready, mm.status);
			Assert.True(PhotonNetwork.offlineMode);
			Assert.Equal("1001:" + kuki, PhotonNetwork.room.name);
			Assert.False(PhotonNetwork.room.open);
			Assert.Contains(Constants.Maps, m => m.SceneFile == Matchmaking.matchScene);
			Assert.Equal(5, GamePlayer.players.Count);
			Assert.Equal(GamePlayerWho.You, GamePlayer.FindPlayerWithPublicID("1001").who);

			Assert.True(Host.RunUntil(() => ready != null, 400));
			Assert.Equal(5, final.Length);
			Assert.Equal(new[] { "1001", "bot1", "bot2", "bot3", "bot4" }, added);

			Assert.True(mm.LoadLevel());
			Assert.True(Host.RunUntil(() => NetworkController.loadedLevelName == Matchmaking.matchScene, 20));
			var network = NetworkController.FindOrCreate();
			Assert.True(network.HasLoadingSplash());
			Assert.Equal("levelLoaded", DDNA.Instance.RecordedEvents[DDNA.Instance.RecordedEvents.Count - 1].Name);
		}

		[Fact]
		public void FailedRequestsAreSentAgainAndACancelIsRetriedUntilTheServerTakesIt() {
			var server = SignedIn();
			var mm = StartMatchmaking(new List<string>());
			mm.partyID = "party_9";
			mm.Initiate();
			Assert.True(Host.RunUntil(() => server.Last("mm") != null, 5));
			// A party's request names the party, so its members are matched together.
			Assert.Equal("party_9", Fields(server.Last("mm")["payload"].value)["op"].value);

			server.Answer("mm", "{}", "busy");
			Assert.True(Host.RunUntil(() => server.Count("mm") == 2, 5));
			server.Answer("mm", "{\"mm\":{\"errCode\":\"EAGAIN\"}}");
			Assert.True(Host.RunUntil(() => server.Count("mm") == 3, 5));
			Assert.Equal(MatchmakingStatus.WaitingForMatch, mm.status);

			mm.Cancel();
			Assert.Equal(MatchmakingStatus.CancellingMatch, mm.status);
			Assert.True(Host.RunUntil(() => server.Last("cm") != null, 5));
			Assert.Equal(Kuki(server, "mm"), Kuki(server, "cm"));
			server.Answer("cm", "{\"cm\":{\"errCode\":\"EAGAIN\"}}");
			Assert.True(Host.RunUntil(() => server.Count("cm") == 2, 5));
			server.Answer("cm", "{\"cm\":{\"errCode\":\"OK\"}}");
			Host.Step();
			Assert.Equal(MatchmakingStatus.Inactive, mm.status);
			Assert.True(PhotonNetwork.offlineMode);

			// The match found before the cancel went through is dropped.
			server.Answer("mm", MatchReply(Kuki(server, "mm")));
			Host.Step();
			Assert.Equal(MatchmakingStatus.Inactive, mm.status);
			Assert.False(PhotonNetwork.inRoom);
		}

		[Fact]
		public void WithAnotherHumanTheClientJoinsTheMatchRoomOnlineAndRejoinsAfterADrop() {
			var server = SignedIn();
			var mm = StartMatchmaking(new List<string>());
			mm.Initiate();
			Assert.True(Host.RunUntil(() => server.Last("mm") != null, 5));
			long kuki = Kuki(server, "mm");
			server.Answer("mm", MatchReply(kuki, Persona("2002", 7, GameRole.Thief)));
			Host.Run(3);

			Assert.False(PhotonNetwork.offlineMode);
			Assert.Equal("1001:" + kuki, PhotonNetwork.room.name);
			Assert.Equal(MatchmakingStatus.WaitingForPlayers, mm.status);
			float waitStart = Time.time;

			// The connection drops while waiting: the client connects again and rejoins.
			PhotonNetwork.Disconnect();
			Assert.Equal(MatchmakingStatus.Joining, mm.status);
			Host.Run(3);
			Assert.Equal("1001:" + kuki, PhotonNetwork.room.name);
			Assert.Equal(MatchmakingStatus.WaitingForPlayers, mm.status);

			// The other human never comes: after ten seconds a bot takes the seat.
			Assert.True(Host.RunUntil(() => mm.status == MatchmakingStatus.Ready, (int)(11 / Host.FrameStep)));
			Assert.InRange(Time.time - waitStart, 10f, 10.5f);
			Assert.Equal(GamePlayerWho.AI, GamePlayer.FindPlayerWithPublicID("2002").who);
			Assert.False(PhotonNetwork.room.open);
		}

		[Fact]
		public void RoomEventsNoHandlerTakesAreHeldAndDeliveredInOrder() {
			Host.Reset();
			PhotonNetwork.Disconnect();
			var network = NetworkController.FindOrCreate();
			var handler = new Handler();
			network.handlers.Add(handler);

			network.CreateRoom("room_1", 1);
			network.RaiseEvent(5, "a", true, NetworkController.BROADCAST);
			network.RaiseEvent(6, "b", true, NetworkController.BROADCAST);
			// Lock and unlock skip the queue.
			network.LockRoom("map_1");
			Assert.Equal(new[] { "locked map_1" }, handler.seen);

			handler.accepting = true;
			network.RaiseEvent(7, "c", true, NetworkController.BROADCAST);
			Assert.Equal(new[] { "locked map_1", "5 a", "6 b", "7 c" }, handler.seen);

			// Events still held when the mode changes are dropped.
			handler.accepting = false;
			network.RaiseEvent(8, "d", true, NetworkController.BROADCAST);
			network.SetOfflineMode(false);
			handler.accepting = true;
			Host.Step();
			Assert.Equal(4, handler.seen.Count);
		}

		// ---- job 27: audio and music ----

		static AudioClip Clip(float seconds) {
			var clip = new AudioClip();
			typeof(AudioClip).GetField("<length>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(clip, seconds);
			return clip;
		}

		static MusicTrack Track(string path, float intro, float loop, float outro, int loopSegments = 0) {
			var track = ScriptableObject.CreateInstance<MusicTrack>();
			track.intro.clip = Clip(intro);
			track.loop.clip = Clip(loop);
			track.loop.segments = loopSegments;
			track.outro.clip = Clip(outro);
			Host.RegisterResource(path, () => track);
			return track;
		}

		/// <summary>The audio prefab that AudioController.FindOrLoad makes the shared instance from.</summary>
		static void RegisterAudio(MusicList list) {
			Host.RegisterResource("AudioController", () => {
				var go = new GameObject("AudioController");
				var ac = go.AddComponent<AudioController>();
				ac.musicList = list;
				ac.foleyBus = new AudioBus { spatialBlend = 1f, minDistance = 2f, maxDistance = 50f };
				return go;
			});
		}

		static AudioController StartAudio() {
			Host.Reset();
			// A profile from an earlier test is gone; the audio reads the settings only of a live one.
			typeof(PlayerProfile).GetProperty("initialized").GetSetMethod(true).Invoke(null, new object[] { false });
			typeof(MusicSequencer).GetField("lastOutroEnd", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0.0);
			var list = ScriptableObject.CreateInstance<MusicList>();
			list.menus = "music/menus";
			list.epilogue = "music/epilogue";
			RegisterAudio(list);
			return AudioController.FindOrLoad();
		}

		static List<AudioSource> Playing(AudioClip clip) {
			var found = new List<AudioSource>();
			foreach (var go in Host.LiveObjects()) {
				var s = go.GetComponent<AudioSource>();
				if (s != null && s.clip == clip && s.isPlaying)
					found.Add(s);
			}
			return found;
		}

		[Fact]
		public void MenuMusicPlaysItsIntroThenLoopsAndAnotherTrackWaitsForTheOutro() {
			var ac = StartAudio();
			var menus = Track("music/menus", 2f, 4f, 1f);
			var epilogue = Track("music/epilogue", 3f, 5f, 1f);

			ac.PlayMusic(MusicTag.Menus);
			Host.Step();
			Assert.Same(menus.intro.clip, ac.currentRequest.waveform.clip);
			Assert.Single(Playing(menus.intro.clip));

			// The loop follows the intro on the other source, without a gap, and repeats.
			Host.RunUntil(() => Time.realtimeSinceStartup >= 2.2f, 100);
			Assert.Same(menus.loop.clip, ac.currentRequest.waveform.clip);
			Assert.Empty(Playing(menus.intro.clip));
			Assert.Single(Playing(menus.loop.clip));
			Host.RunUntil(() => Time.realtimeSinceStartup >= 6.2f, 200);
			Assert.Single(Playing(menus.loop.clip));

			// The store shares the menu loop: nothing restarts.
			ac.PlayMusic(MusicTag.Store);
			Assert.Single(ac.musicRequests);
			Assert.Equal(MusicTag.Menus, ac.musicRequests[0].tag);

			// Another track: the menu outro plays first and the new intro starts when it ends.
			double asked = AudioSettings.dspTime;
			ac.PlayMusic(MusicTag.Epilogue);
			Assert.Equal(new[] { MusicCue.Outro, MusicCue.Intro }, ac.musicRequests.ConvertAll(r => r.cue));
			Assert.Equal(asked + 0.1 + 1.0, ac.musicRequests[1].schedTime, 3);
			Host.RunUntil(() => Time.realtimeSinceStartup >= asked + 0.15, 100);
			Assert.Single(Playing(menus.outro.clip));
			Assert.Empty(Playing(menus.loop.clip));
			Host.RunUntil(() => Time.realtimeSinceStartup >= asked + 1.2, 100);
			Assert.Empty(Playing(menus.outro.clip));
			Assert.Single(Playing(epilogue.intro.clip));
			Assert.Equal(MusicTag.Epilogue, ac.currentRequest.tag);
		}

		[Fact]
		public void ASegmentedLoopChangesOnItsNextSegmentAndAQueryQueuesNothing() {
			var ac = StartAudio();
			var menus = Track("music/menus", 0.5f, 8f, 1f, 4);
			ac.PlayMusic(MusicTag.Menus);
			Assert.True(Host.RunUntil(() => ac.currentRequest.waveform.clip == menus.loop.clip, 100));
			double loopStart = ac.currentRequest.schedTime;
			Host.RunUntil(() => AudioSettings.dspTime >= loopStart + 4.5, 400);

			// 4.5 s into an 8 s loop of four 2 s segments: the outro may start at 6 s.
			double now = AudioSettings.dspTime;
			float wait = ac.PlayMusic(MusicTag.Menus, MusicCue.Outro, true);
			Assert.Equal(loopStart + 6.0 - now, wait, 3);
			Assert.Single(ac.musicRequests);

			ac.PlayMusic(MusicTag.Menus, MusicCue.Outro);
			Assert.Equal(loopStart + 6.0, ac.musicRequests[0].schedTime, 3);
			Host.RunUntil(() => AudioSettings.dspTime >= loopStart + 6.1, 100);
			Assert.Single(Playing(menus.outro.clip));
			Assert.Empty(Playing(menus.loop.clip));
		}

		[Fact]
		public void SpotEffectsKeepToTheirLayerCapAndAttachedOnesFollowTheirObject() {
			var ac = StartAudio();
			var gcObject = new GameObject("game");
			gcObject.SetActive(false);
			GameController.instance = gcObject.AddComponent<GameController>();
			GameController.instance.audio = ac;
			GameController.instance.gameSeed = 99;
			var radio = ScriptableObject.CreateInstance<FoleySound>();
			radio.audioClips = new[] { Clip(3f) };
			radio.loop = true;
			radio.minDistance = 0f;

			SpotEffectOnCue Radio(string name, float delay) {
				var go = new GameObject(name);
				var spot = go.AddComponent<SpotEffectOnCue>();
				spot.foley = radio;
				spot.layer = SpotEffectLayer.Radio;
				spot.cueName = "on";
				spot.attached = true;
				spot.delay = delay;
				return spot;
			}
			var first = Radio("first", 0f);
			var second = Radio("second", 0.5f);

			first.CueWithName("off");
			Assert.Empty(Playing(radio.audioClips[0]));
			first.CueWithName("on");
			var playing = Assert.Single(Playing(radio.audioClips[0]));

			// The radio layer holds one voice: the second waits for the first to go.
			second.CueWithName("on");
			Host.Run(20);
			Assert.Single(Playing(radio.audioClips[0]));
			first.gameObject.SetActive(false);
			Assert.Empty(Playing(radio.audioClips[0]));
			second.CueWithName("on");
			Host.Run(5);
			Assert.Empty(Playing(radio.audioClips[0]));
			Host.Run(15);
			playing = Assert.Single(Playing(radio.audioClips[0]));

			second.transform.position = new Vector3(4f, 0f, 2f);
			Host.Step();
			Assert.Equal(new Vector3(4f, 0f, 2f), playing.transform.position);
			Assert.Equal(128, playing.priority);
			Assert.Equal(2f, playing.minDistance);
			Assert.Equal(radio.maxDistance, playing.maxDistance);
		}

		[Fact]
		public void CookiesOfStoppedSoundsGoStaleAndBusyLoopsAreNeverTakenOver() {
			var ac = StartAudio();
			var clip = Clip(10f);
			var cookies = new List<int>();
			for (int i = 0; i < 27; i++)
				cookies.Add(ac.PlayAt(ac.foleyBus, clip, Vector3.zero, 0f, 0f, 0.5f, 1f, true, 128));
			Assert.DoesNotContain(-1, cookies);
			Assert.Equal(-1, ac.PlayAt(ac.foleyBus, clip, Vector3.zero, 0f, 0f, 1f, 1f, false, 200));

			int old = cookies[3];
			AudioSource source = ac.GetSource(old);
			ac.Stop(old);
			Assert.False(source.isPlaying);
			Assert.Null(ac.GetSource(old));

			int next = ac.PlayAt(ac.foleyBus, clip, Vector3.zero, 0f, 0f, 0.7f, 1f, true, 128);
			Assert.Equal(old & 31, next & 31);
			Assert.NotEqual(old, next);
			ac.Stop(old);
			Assert.True(ac.GetSource(next).isPlaying);
			Assert.Equal(0.7f, ac.GetVolume(next));
			Assert.Equal(0f, ac.GetVolume(old));
		}

		// ---- job 30: debug overlay and logger ----

		[Fact]
		public void DebugOverlayShowsFrameRateAndConnection() {
			Host.Reset();
			float step = Host.FrameStep;
			Host.FrameStep = 0.125f;
			try {
				Host.Reset();
				Application.targetFrameRate = 30;
				var go = new GameObject("debug");
				go.SetActive(false);
				var ui = go.AddComponent<DebugUI>();
				ui.buildVersion = new GameObject("version").AddComponent<Text>();
				ui.fpsText = new GameObject("fps").AddComponent<Text>();
				go.SetActive(true);
				Host.Run(6);

				Assert.Equal("0.3.3614", ui.buildVersion.text);
				Assert.Equal("ALPHA 008~008<008 [__X]", ui.fpsText.text);
				Assert.Equal(Color.red, ui.fpsText.color);
			} finally {
				Host.FrameStep = step;
				Host.Reset();
			}
		}

		[Fact]
		public void LoggerReportsErrorsToAnalyticsOnceAndSkipsItsOwnNotes() {
			Host.Reset();
			new GameObject("@@ Logger").AddComponent<Torrorex.Logger>();
			var events = DDNA.Instance.RecordedEvents;
			int before = events.Count;

			UnityEngine.Debug.Log("hello");
			UnityEngine.Debug.LogError("boom");
			UnityEngine.Debug.LogError("boom");
			UnityEngine.Debug.LogError("/Logger: unable to connect");
			UnityEngine.Debug.LogWarning("careful");
			UnityEngine.Debug.LogError("bang");

			var reported = events.GetRange(before, events.Count - before).ConvertAll(e => e.Name + " " + e.Parameters["log"]);
			Assert.Equal(new[] { "clientError boom", "clientError bang" }, reported);
		}

		// ---- the slots that obscured numbers rest on ----

		[Fact]
		public void ObscuredSlotsReadBackWhatWasStoredAcrossBlocks() {
			var data = new ObscureData(2);
			var slots = new List<int>();
			for (int i = 0; i < 6; i++)
				slots.Add(i % 2 == 0 ? data.Add(1000 + i) : data.Add(0.5f + i));
			Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, slots);

			data.Update(5, -7.25f);
			data.Update(2, int.MinValue);
			Assert.Equal(1000, data.GetInt(0));
			Assert.Equal(1.5f, data.GetFloat(1));
			Assert.Equal(int.MinValue, data.GetInt(2));
			Assert.Equal(3.5f, data.GetFloat(3));
			Assert.Equal(1004, data.GetInt(4));
			Assert.Equal(-7.25f, data.GetFloat(5));

			// Nothing is kept as it was given.
			var bytes = (List<byte>)typeof(ObscureData).GetField("_data", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(data);
			Assert.Equal(32, bytes.Count);
			Assert.DoesNotContain(BitConverter.ToString(BitConverter.GetBytes(1004)), BitConverter.ToString(bytes.ToArray()));

			data.Clear();
			Assert.Equal(0, data.Add(9));
			Assert.Equal(9, data.GetInt(0));
		}
	}
}
