using System.Collections.Generic;
using System.Reflection;
using DeltaDNA;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class MiscTests {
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

		/// <summary>The signed-in player's matchmaking, its requests held for the test to answer.</summary>
		static Matchmaking StartMatchmaking(List<string> added) {
			Services.SignIn();
			Services.server.held.UnionWith(new[] { "mm", "cm" });
			Host.RegisterResource("GameAssets", () => ScriptableObject.CreateInstance<GameAssets>());
			Matchmaking.matchRole = GameRole.Thief;
			var mm = new GameObject("matchmaking").AddComponent<Matchmaking>();
			mm.OnPersonaAdded = p => added.Add(p.publicID);
			return mm;
		}

		static long Kuki(string id) {
			return (long)TestServer.Field(Services.server.Last(id), "payload.kuki");
		}

		// ---- matchmaking ----

		// The player asks for a match; the server's answer with four bots opens an offline
		// room on this machine named after the match, locked on a map, with the players doled
		// out one by one, and the match's scenes load.
		[Fact]
		public void AMatchAgainstFourBotsOpensAnOfflineRoomDolesOutThePlayersAndLoadsTheMap() {
			var added = new List<string>();
			var mm = StartMatchmaking(added);
			MatchResponse? ready = null;
			mm.OnAllPlayersReady = r => ready = r;
			foreach (var map in Constants.Maps)
				Host.RegisterScene(map.SceneFile, () => new GameObject("level"));
			Host.RegisterScene("load_splash", () => new GameObject("splash"));
			Host.RegisterScene("hud_thief", () => new GameObject("hud"));
			Services.RegisterAudio(ScriptableObject.CreateInstance<MusicList>());

			mm.Initiate();
			Services.Until(() => Services.server.Last("mm") != null, 5);
			long kuki = Kuki("mm");
			Services.server.Answer("mm", MatchReply(kuki));
			Host.Step();

			Assert.Equal(MatchmakingStatus.Ready, mm.status);
			Assert.True(PhotonNetwork.offlineMode);
			Assert.Equal("1001:" + kuki, PhotonNetwork.room.name);
			Assert.False(PhotonNetwork.room.open);
			Assert.Contains(Constants.Maps, m => m.SceneFile == Matchmaking.matchScene);
			Assert.Equal(5, GamePlayer.players.Count);
			Assert.Equal(GamePlayerWho.You, GamePlayer.FindPlayerWithPublicID("1001").who);
			Services.Until(() => ready != null, 400);
			Assert.Equal(new[] { "1001", "bot1", "bot2", "bot3", "bot4" }, added);

			Assert.True(mm.LoadLevel());
			Services.Until(() => NetworkController.loadedLevelName == Matchmaking.matchScene, 20);
			Assert.True(NetworkController.FindOrCreate().HasLoadingSplash());
			Assert.Equal("levelLoaded", DDNA.Instance.RecordedEvents[DDNA.Instance.RecordedEvents.Count - 1].Name);
		}

		// A party's request names the party. A reply with an error, one that says to try again, or
		// one with any other error code sends the request again; a cancel is sent again until the
		// server takes it, and a match found before the cancel went through is dropped.
		[Fact]
		public void FailedRequestsAreSentAgainAndACancelIsRetriedUntilTheServerTakesIt() {
			var mm = StartMatchmaking(new List<string>());
			var server = Services.server;
			mm.partyID = "party_9";
			mm.Initiate();
			Services.Until(() => server.Last("mm") != null, 5);
			Assert.Equal("party_9", TestServer.Field(server.Last("mm"), "payload.op"));

			server.Answer("mm", "{}", "busy");
			Services.Until(() => server.Count("mm") == 2, 5);
			server.Answer("mm", "{\"mm\":{\"errCode\":\"EAGAIN\"}}");
			Services.Until(() => server.Count("mm") == 3, 5);
			server.Answer("mm", "{\"mm\":{\"errCode\":\"EVERSION\"}}");
			Services.Until(() => server.Count("mm") == 4, 5);
			Assert.Equal(MatchmakingStatus.WaitingForMatch, mm.status);

			mm.Cancel();
			Assert.Equal(MatchmakingStatus.CancellingMatch, mm.status);
			Services.Until(() => server.Last("cm") != null, 5);
			Assert.Equal(Kuki("mm"), Kuki("cm"));
			server.Answer("cm", "{\"cm\":{\"errCode\":\"EAGAIN\"}}");
			Services.Until(() => server.Count("cm") == 2, 5);
			server.Answer("cm", "{\"cm\":{\"errCode\":\"OK\"}}");
			Host.Step();
			Assert.Equal(MatchmakingStatus.Inactive, mm.status);

			server.Answer("mm", MatchReply(Kuki("mm")));
			Host.Step();
			Assert.Equal(MatchmakingStatus.Inactive, mm.status);
			Assert.False(PhotonNetwork.inRoom);
		}

		// With another human in the match the client joins the match's room online, joins again
		// after a drop, and when the other never comes a bot takes the seat after ten seconds.
		[Fact]
		public void WithAnotherHumanTheClientJoinsTheMatchRoomOnlineAndRejoinsAfterADrop() {
			var mm = StartMatchmaking(new List<string>());
			mm.Initiate();
			Services.Until(() => Services.server.Last("mm") != null, 5);
			long kuki = Kuki("mm");
			Services.server.Answer("mm", MatchReply(kuki, Persona("2002", 7, GameRole.Thief)));
			Host.Run(3);

			Assert.False(PhotonNetwork.offlineMode);
			Assert.Equal("1001:" + kuki, PhotonNetwork.room.name);
			Assert.Equal(MatchmakingStatus.WaitingForPlayers, mm.status);
			float waitStart = Time.time;

			PhotonNetwork.Disconnect();
			Assert.Equal(MatchmakingStatus.Joining, mm.status);
			Host.Run(3);
			Assert.Equal("1001:" + kuki, PhotonNetwork.room.name);
			Assert.Equal(MatchmakingStatus.WaitingForPlayers, mm.status);

			Services.Until(() => mm.status == MatchmakingStatus.Ready, (int)(11 / Host.FrameStep));
			Assert.InRange(Time.time - waitStart, 10f, 10.5f);
			Assert.Equal(GamePlayerWho.AI, GamePlayer.FindPlayerWithPublicID("2002").who);
			Assert.False(PhotonNetwork.room.open);
		}

		// Room events that no handler takes are held and delivered in order; lock and unlock skip
		// the queue; events held across a change of mode are dropped.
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

		// ---- audio and music ----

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

		/// <summary>The shared audio of a signed-in player, its music list naming the menu and epilogue tracks.</summary>
		static AudioController StartAudio() {
			Services.SignIn();
			// The end of the last outro is kept for the life of the process; this one starts at 0.
			typeof(MusicSequencer).GetField("lastOutroEnd", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0.0);
			var list = ScriptableObject.CreateInstance<MusicList>();
			list.menus = "music/menus";
			list.epilogue = "music/epilogue";
			Services.RegisterAudio(list);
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

		// The menu music plays its intro, then its loop on the other source without a gap;
		// the store shares the menu track; another track waits for the menu's outro to end.
		[Fact]
		public void MenuMusicPlaysItsIntroThenLoopsAndAnotherTrackWaitsForTheOutro() {
			var ac = StartAudio();
			var menus = Track("music/menus", 2f, 4f, 1f);
			var epilogue = Track("music/epilogue", 3f, 5f, 1f);

			double start = AudioSettings.dspTime;
			ac.PlayMusic(MusicTag.Menus);
			Host.Step();
			Assert.Same(menus.intro.clip, ac.currentRequest.waveform.clip);
			Assert.Single(Playing(menus.intro.clip));

			Host.RunUntil(() => AudioSettings.dspTime >= start + 2.2, 100);
			Assert.Same(menus.loop.clip, ac.currentRequest.waveform.clip);
			Assert.Empty(Playing(menus.intro.clip));
			Assert.Single(Playing(menus.loop.clip));
			Host.RunUntil(() => AudioSettings.dspTime >= start + 6.2, 200);
			Assert.Single(Playing(menus.loop.clip));

			ac.PlayMusic(MusicTag.Store);
			Assert.Single(ac.musicRequests);
			Assert.Equal(MusicTag.Menus, ac.musicRequests[0].tag);

			double asked = AudioSettings.dspTime;
			ac.PlayMusic(MusicTag.Epilogue);
			Assert.Equal(new[] { MusicCue.Outro, MusicCue.Intro }, ac.musicRequests.ConvertAll(r => r.cue));
			Assert.Equal(asked + 0.1 + 1.0, ac.musicRequests[1].schedTime, 3);
			Host.RunUntil(() => AudioSettings.dspTime >= asked + 0.15, 100);
			Assert.Single(Playing(menus.outro.clip));
			Assert.Empty(Playing(menus.loop.clip));
			Host.RunUntil(() => AudioSettings.dspTime >= asked + 1.2, 100);
			Assert.Empty(Playing(menus.outro.clip));
			Assert.Single(Playing(epilogue.intro.clip));
			Assert.Equal(MusicTag.Epilogue, ac.currentRequest.tag);
		}

		// A loop cut into segments changes only at a segment's end; asking when it would change
		// queues nothing.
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

		// In a match, spot effects on cue keep to their layer's voice count until they stop or end,
		// and an attached one follows its object.
		[Fact]
		public void SpotEffectsKeepToTheirLayerCapAndAttachedOnesFollowTheirObject() {
			Services.SignIn();
			Match.Play(GameRole.Thief);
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

			// A one-shot gives its voice back when it ends: the birds' layer holds three.
			var chirp = ScriptableObject.CreateInstance<FoleySound>();
			chirp.audioClips = new[] { Clip(1f) };
			var birds = new List<SpotEffectOnCue>();
			for (int i = 0; i < 5; i++) {
				birds.Add(new GameObject("bird").AddComponent<SpotEffectOnCue>());
				birds[i].foley = chirp;
				birds[i].layer = SpotEffectLayer.Birds;
			}
			birds.GetRange(0, 4).ForEach(b => b.Cue());
			Assert.Equal(3, Playing(chirp.audioClips[0]).Count);
			Host.Run(40);
			Assert.Empty(Playing(chirp.audioClips[0]));
			birds[3].Cue();
			birds[4].Cue();
			Assert.Equal(2, Playing(chirp.audioClips[0]).Count);
			// So does one whose object goes while it plays.
			birds[3].gameObject.SetActive(false);
			birds[4].gameObject.SetActive(false);
			Host.Run(40);
			birds.GetRange(0, 3).ForEach(b => b.Cue());
			Assert.Equal(3, Playing(chirp.audioClips[0]).Count);
		}

		// A sound's cookie goes stale once it stops, and a full set of voices playing loops turns a
		// new sound away.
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

		// ---- debug overlay and logger ----

		// The debug overlay shows the build and, every half second, the frame rate and
		// whether the messenger is connected; a player whose profile does not want it loses it.
		[Fact]
		public void TheDebugOverlayShowsFrameRateAndConnectionUnlessTheProfileHidesIt() {
			var profile = Services.SignIn(",\"devSettings\":{\"showDebugUI\":1}");
			DebugUI Overlay() {
				var go = new GameObject("debug");
				go.SetActive(false);
				var overlay = go.AddComponent<DebugUI>();
				overlay.buildVersion = new GameObject("version").AddComponent<Text>();
				overlay.fpsText = new GameObject("fps").AddComponent<Text>();
				go.SetActive(true);
				return overlay;
			}
			var ui = Overlay();
			Host.Run(20);
			Assert.Equal("0.3.3614", ui.buildVersion.text);
			int fps = Mathf.FloorToInt(1f / Host.FrameStep);
			Assert.Equal(string.Format("ALPHA {0:000}~{0:000}<{0:000} [__O]", fps), ui.fpsText.text);

			profile.SetShowDebugUI(false);
			var hidden = Overlay();
			Host.Step();
			Assert.True(hidden == null);
		}

		// The logger reports each error to analytics once, and none of its own notes.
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

		// A script that compares fractions can count with the answer.
		[Fact]
		public void AScriptCountsWithTheAnswerOfComparingFractions() {
			Host.Reset();
			var go = new GameObject("script");
			go.SetActive(false);
			var script = go.AddComponent<Scriptable>();
			script.script = "a: 1.5 <= 2.5 b: a + 1";
			go.SetActive(true);
			Assert.Equal(2L, script.vars["b"].value);
		}
	}
}
