using System;
using System.Collections.Generic;
using Brameren;
using DALBEVEL;
using DeltaDNA;
using Tutorial;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class FrontEndBTests {
		/// <summary>
		/// The game server's side of the services' messenger: it keeps what the client sends and
		/// answers requests by id.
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

			/// <summary>The last request sent under this id, or null.</summary>
			public string Last(string id) {
				for (int i = sent.Count - 1; i >= 0; i--)
					if (sent[i].Contains("\"id\":\"" + id + "\""))
						return sent[i];
				return null;
			}

			static object Index(string request) {
				var fields = (List<ParseNode>)Parse.Tree(request)[0].value;
				for (int i = 0; i + 1 < fields.Count; i++)
					if (fields[i].token == ParseToken.Let && (string)fields[i].value == "index")
						return fields[i + 1].value;
				return null;
			}

			readonly HashSet<string> answered = new HashSet<string>();

			public void Answer(string id, string payload, string error = null) {
				string request = Last(id);
				answered.Add(request);
				Push("{\"id\":\"" + id + "\",\"index\":" + Index(request) + (error != null ? ",\"error\":\"" + error + "\"" : "") + ",\"payload\":" + payload + "}");
			}

			/// <summary>Takes the client's later syncs of its changed sections.</summary>
			public void AnswerSyncs() {
				foreach (string request in sent.ToArray())
					if (request.Contains("\"id\":\"gu3sync\"") && answered.Add(request))
						Push("{\"id\":\"gu3sync\",\"index\":" + Index(request) + ",\"payload\":{}}");
			}

			/// <summary>Steps frames until done holds, taking the client's syncs meanwhile.</summary>
			public bool Until(Func<bool> done, int frames) {
				return Host.RunUntil(() => { AnswerSyncs(); return done(); }, frames);
			}
		}

		static readonly string[] TextVolumes = {
			"general_text", "masks_name_text", "masks_description_text", "mask_collections_text",
			"achievements_text", "achievements_descriptions_text", "rank_season_titles_text",
			"rank_season_description_text", "gadget_name_text", "cash_gold_sku_name_text", "titles_stylings_text",
			"titles_descriptions_text",
		};

		/// <summary>
		/// The services object as the boot has it: the messenger, Meta with the data sets,
		/// analytics and the text bible, started by one frame; then the tables.
		/// </summary>
		static Meta StartServices(Server server, bool playGames = false) {
			Host.Reset();
			DDNA.Instance.RecordedEvents.Clear();
			var go = new GameObject("services");
			go.SetActive(false);
			go.AddComponent<ServerMessenger>().SetConnection(server);
			var meta = go.AddComponent<Meta>();
			Dataset user = null;
			foreach (string model in new[] { "tuning", "user", "clan", "houseads", "party" }) {
				var data = go.AddComponent<Dataset>();
				data.model = model;
				if (model == "tuning")
					meta.tuningData = data;
				if (model == "user") {
					user = data;
					user.uniqueId = "1001";
				}
			}
			go.AddComponent<MetaAnalytics>();
			if (playGames)
				go.AddComponent<GooglePlayServicesHelper>().UserData = user;
			var bible = go.AddComponent<TextBible>();
			bible.chapters = TextVolumes;
			bible._supportedCultures = new[] { "en-GB" };
			go.SetActive(true);
			Host.Run(2);
			server.Answer("gu3session", "{}");
			Assert.True(Host.RunUntil(() => meta.Messenger.connected, 10));
			Constants.Load();
			return meta;
		}

		/// <summary>
		/// The player's profile as the server's answer to the first sync leaves it; sections adds
		/// payload sections ("name":{...}, comma first); tutorialGates is the server's record of
		/// cleared tutorial gates.
		/// </summary>
		static PlayerProfile StartProfile(Meta meta, Server server, string sections = "", int tutorialGates = 0) {
			var profile = new GameObject("profile").AddComponent<PlayerProfile>();
			Assert.True(Host.RunUntil(() => server.Last("gu3sync") != null, 10));
			server.Answer("gu3sync", "{\"uid\":\"1001\"," +
				"\"profile\":{\"nick\":\"Al\",\"nickChosen\":1,\"enabled\":1,\"xp\":320,\"customers\":120,\"gold\":40,\"cash\":9000," +
					"\"thief_bag\":1,\"sniper_rifle\":2,\"mask\":3,\"avatar\":4}," +
				"\"clan\":{},\"tutorials\":{\"clearedB\":" + tutorialGates + "}," +
				"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
				"\"gadget_2\":{\"productId\":\"rifle_basic\",\"amount\":1,\"maxMods\":2,\"mods\":[]}," +
				"\"gadget_3\":{\"productId\":\"mask_1\",\"amount\":1},\"gadget_4\":{\"productId\":\"avatar_rook\",\"amount\":1}" +
				sections + "}");
			Assert.True(Host.RunUntil(() => PlayerProfile.initialized, 50));
			// The profile puts the mask on once it has linked the inventory.
			Assert.True(server.Until(() => server.Last("change mask") != null, 10));
			server.Answer("change mask", "{}");
			Host.Step();
			return profile;
		}

		static T Child<T>(Transform parent, string name) where T : Component {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			return go.AddComponent<T>();
		}

		static GameObject Child(Transform parent, string name) {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			return go;
		}

		/// <summary>
		/// A dialog as the core scene holds it: inactive until shown, its animator off so a hide
		/// completes at once, and its buttons calling back into it.
		/// </summary>
		static ModalDialog Dialog(Transform parent, string name) {
			var go = Child(parent, name);
			go.SetActive(false);
			go.AddComponent<Animator>().enabled = false;
			var dialog = go.AddComponent<ModalDialog>();
			dialog._title = Child<Text>(go.transform, "title");
			dialog._message = Child<Text>(go.transform, "message");
			dialog._positiveButtonLabel = Child<Text>(go.transform, "yes");
			dialog._negativeButtonLabel = Child<Text>(go.transform, "no");
			dialog._buttons = Child(go.transform, "buttons");
			dialog._buttonAccept = Child<Button>(dialog._buttons.transform, "accept");
			dialog._buttonAccept.gameObject.AddComponent<Animator>();
			dialog._buttonAccept.onClick.AddListener(dialog.OnAccept);
			dialog._buttonAcceptRoot = dialog._buttonAccept.gameObject;
			dialog._buttonCancel = Child<Button>(dialog._buttons.transform, "cancel");
			dialog._buttonCancel.gameObject.AddComponent<Animator>();
			dialog._buttonCancel.onClick.AddListener(dialog.OnRefuse);
			dialog._buttonCancelRoot = dialog._buttonCancel.gameObject;
			return dialog;
		}

		/// <summary>
		/// The front end's core as the "fecore" scene holds it: the modal dialogs, the spinner with
		/// its variations, notifications, the nav bars and the stores (kept inactive).
		/// </summary>
		static Core StartCore() {
			var go = new GameObject("fecore");
			go.SetActive(false);
			var core = go.AddComponent<Core>();
			core._debugUI = Child(go.transform, "debug");
			core._modal = Dialog(go.transform, "modal");
			core._modalSmall = Dialog(go.transform, "modal small");
			core._pax10Modal = Dialog(go.transform, "pax10");
			core._spinner = Child<Spinner>(go.transform, "spinner");
			core._spinner._variations = new[] { Child(core._spinner.transform, "spin a"), Child(core._spinner.transform, "spin b") };
			core._feFader = Child<Camera>(go.transform, "fader");
			core._fadeMaterial = new Material((Shader)null);
			core._notifications = Child<Notifications>(go.transform, "notifications");
			core._navBars = Child<NavBars>(go.transform, "nav bars");
			core._navBars.gameObject.SetActive(false);
			var bars = core._navBars.transform;
			core._navBars._playerRank = Child<Text>(bars, "rank");
			core._navBars._rankLockedNum = Child<Text>(bars, "rank locked level");
			core._navBars.rankLocked = Child(bars, "rank locked");
			core._navBars.tutorialTitle = Child(bars, "tutorial title");
			core._navBars.nextSeason = Child(bars, "next season");
			core._navBars.elite = Child(bars, "elite");
			core.cashStore = Child<CashStore>(go.transform, "cash store");
			core.cashStore.gameObject.SetActive(false);
			core.goldStore = Child<GoldStore>(go.transform, "gold store");
			core.goldStore.gameObject.SetActive(false);
			go.SetActive(true);
			Assert.True(Host.RunUntil(() => core.ready, 50));
			return core;
		}

		// Job 2: a modal that waits on the server brings the spinner up with it. The spinner
		// counts its holders: it stays while one is left and goes with the last.
		[Fact]
		public void WaitingModalHoldsTheSpinnerWithOtherHolders() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server);
			var core = StartCore();

			int wait, done;
			core.ShowSmallModal(out wait, new ModalParams { Type = ModalType.Status, Message = "Communicating...",
				Features = ModalFeature.Spinner | ModalFeature.TitlePleaseWait });
			Assert.True(core._spinner.isShowing);
			Assert.Equal("Please wait", core._modalSmall._title.text);
			Assert.False(core._modalSmall._buttons.activeSelf);
			Assert.Single(Array.FindAll(core._spinner._variations, v => v.activeSelf));

			core._spinner.Show();
			core.ShowSmallModal(out done, new ModalParams { Type = ModalType.Message, Message = "done", Features = ModalFeature.Ok });
			core.DismissSmallModal(ref wait);
			Assert.True(core._spinner.isShowing);
			Assert.True(Host.RunUntil(() => core._modalSmall._message.text == "done" && core._modalSmall.isShowing, 30));
			Assert.True(core._modalSmall._buttonAcceptRoot.activeSelf);
			Assert.False(core._modalSmall._buttonCancelRoot.activeSelf);

			core._spinner.Hide();
			Assert.False(core._spinner.isShowing);
			Assert.All(core._spinner._variations, v => Assert.False(v.activeSelf));
		}

		/// <summary>
		/// The tutorial overlay as the core scene holds it: blockers, pointer and skip controls.
		/// </summary>
		static TutorialScreen StartTutorialScreen() {
			var go = new GameObject("tutorial screen");
			go.SetActive(false);
			var screen = go.AddComponent<TutorialScreen>();
			screen.pointer = Child<RectTransform>(go.transform, "pointer");
			screen.blockAll = Child<RectTransform>(go.transform, "block all");
			screen.blockLeft = Child<RectTransform>(go.transform, "block left");
			screen.blockRight = Child<RectTransform>(go.transform, "block right");
			screen.blockTop = Child<RectTransform>(go.transform, "block top");
			screen.blockBottom = Child<RectTransform>(go.transform, "block bottom");
			screen.tutorialCanvas = Child<Canvas>(go.transform, "canvas");
			screen.skipButton = Child(go.transform, "skip");
			screen.skipTutorialDialog = Child(go.transform, "skip dialog");
			screen.pointerAnimator = Child<Animator>(go.transform, "pointer animator");
			screen.hilight_root = Child(go.transform, "hilight root");
			screen.hilight = Child(screen.hilight_root.transform, "hilight");
			go.SetActive(true);
			go.SetActive(false);
			return screen;
		}

		/// <summary>
		/// A helper placed in a screen, with the empty lists the scene gives it; it registers with
		/// the manager when it wakes and then hides.
		/// </summary>
		static TutorialHelper Helper(Transform screen, TutorialGate gate, TutorialEvent evt, Button tap) {
			var go = Child(screen, "helper " + gate);
			go.SetActive(false);
			var helper = go.AddComponent<TutorialHelper>();
			helper.gate = gate;
			helper.tutorialEvent = evt;
			helper.tapButton = tap;
			helper.enableObjects = helper.disableObjects = helper.enableObjectsOnComplete = helper.disableObjectsOnComplete = new GameObject[0];
			helper.enableObjectNames = helper.disableObjectNames = helper.enableObjectNamesOnComplete = helper.disableObjectNamesOnComplete = new string[0];
			go.SetActive(true);
			return helper;
		}

		// Job 26: a helper fires on its event, the overlay waits for the tap on the helper's
		// button, and the tap clears the helper's gate on the server; the helper fires no more.
		[Fact]
		public void TutorialHelperRunsUntilItsButtonClearsTheGate() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server);
			var manager = new GameObject("tutorial manager").AddComponent<TutorialManager>();
			var screen = StartTutorialScreen();
			Host.Step();

			var inbox = new GameObject("inbox");
			var claim = Child<Button>(inbox.transform, "claim");
			var helper = Helper(inbox.transform, TutorialGate.InboxTutorialComplete, TutorialEvent.INBOX_READY, claim);
			Assert.False(helper.gameObject.activeSelf);

			manager.OnTutorialEvent(TutorialEvent.INBOX_READY);
			Assert.True(Host.RunUntil(() => TutorialScreen.IsRunningScreen(), 10));
			Assert.True(helper.gameObject.activeSelf);
			Host.Step();
			Assert.False(screen.IsInputBlocked());
			Assert.Contains(DDNA.Instance.RecordedEvents, e => e.Name == "tutorialGateEncountered");

			claim.onClick.Invoke();
			Assert.True(server.Until(() => !TutorialScreen.IsRunningScreen() && server.Last("clear tutorial gate") != null, 10));
			Assert.True(manager.IsGateCleared(TutorialGate.InboxTutorialComplete));
			Assert.False(manager.IsGateCleared(TutorialGate.TutorialCompleted));
			Assert.Contains("\"id\":" + (int)TutorialGate.InboxTutorialComplete, server.Last("clear tutorial gate"));
			Assert.False(helper.gameObject.activeSelf);
			Assert.False(screen.gameObject.activeSelf);
			server.Answer("clear tutorial gate", "{}");
			Assert.True(Host.RunUntil(() => DDNA.Instance.RecordedEvents.Exists(e => e.Name == "tutorialGateCleared"), 10));

			manager.OnTutorialEvent(TutorialEvent.INBOX_READY);
			Host.Step();
			Assert.False(TutorialScreen.IsRunningScreen());
		}

		// Job 26: the skip gate counts every step as cleared and switches the tutorial off, but an
		// always-trigger gate is never cleared, and clearing it asks nothing of the server.
		[Fact]
		public void SkippedTutorialClearsEveryGateButAlwaysTrigger() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server, tutorialGates: 1);
			var manager = new GameObject("tutorial manager").AddComponent<TutorialManager>();
			Host.Step();

			Assert.True(manager.skipTutorial);
			Assert.True(manager.AreAllGatesCleared());
			Assert.True(manager.IsGateCleared(TutorialGate.FirstThiefMatchComplete));
			Assert.False(manager.IsGateCleared(TutorialGate.AlwaysTrigger));
			Assert.False(manager.gameObject.activeSelf);

			bool? cleared = null;
			manager.ClearGate(TutorialGate.AlwaysTrigger, ok => cleared = ok);
			Host.Run(3);
			Assert.True(cleared);
			Assert.Null(server.Last("clear tutorial gate"));
		}

		// Job 29: queued notifications come up one panel at a time; those without a panel (level
		// and rank changes) only go to the chat ticker; a panel takes itself down after its time
		// and the next one follows.
		[Fact]
		public void NotificationsShowOnePanelAtATime() {
			Host.Reset();
			var prefab = new GameObject("achievement panel").AddComponent<NotificationPanel>();
			prefab.Title = Child<Text>(prefab.transform, "title");
			prefab.Message = Child<Text>(prefab.transform, "message");
			prefab.Icon = Child<Image>(prefab.transform, "icon");

			var notes = new GameObject("notifications").AddComponent<Notifications>();
			notes.AchievementUnlockedPrefab = prefab;
			var chat = new List<NotificationData>();
			notes.OnNotificationShown += chat.Add;

			notes.AddNotificationToQueue(new NotificationData { Type = NotificationTypes.LevelChange, ID = "6", Title = "Level Update", TimeToShowSeconds = 3f });
			notes.AddNotificationToQueue(new NotificationData { Type = NotificationTypes.AchievementUnlocked, ID = "ach_played_1", Title = "Played", TimeToShowSeconds = 1f });
			notes.AddNotificationToQueue(new NotificationData { Type = NotificationTypes.ChallengeComplete, ID = "ch_1", Title = "Challenge", TimeToShowSeconds = 1f });
			notes.ShowNotification();

			Assert.Equal(new[] { "6", "ach_played_1" }, chat.ConvertAll(d => d.ID));
			Assert.Equal(1, notes.transform.childCount);
			var first = notes.transform.GetChild(0).GetComponent<NotificationPanel>();
			Assert.Equal("Played", first.Title.text);

			Assert.True(Host.RunUntil(() => chat.Count == 3, 60));
			Assert.False(first);
			Assert.Equal(1, notes.transform.childCount);
			Assert.Equal("Challenge", notes.transform.GetChild(0).GetComponent<NotificationPanel>().Title.text);
		}
			static MatchPersona Persona(string id, string name, GameRole role, bool ai = false) {
			return new MatchPersona { publicID = id, name = name, role = role, ai = ai };
		}

		// Job 21: the lobby's seating plan seats party members as they join and the rest as
		// matchmaking reports them: the local thief always in seat 1, others in seats 0, 3, 2, a
		// bot by name, the sniper in none. A seat freed by a leaving member goes to the next
		// arrival, and humans missing from the final list are unseated.
		[Fact]
		public void SeatingPlanSeatsTheLobbyInTurn() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server);
			var go = new GameObject("matchmaking");
			go.SetActive(false);
			var matchmaking = go.AddComponent<Matchmaking>();
			var seating = new SeatingPlan();
			seating.Initialise(matchmaking);
			var seats = new List<string>();
			var removed = new List<int>();
			seating.OnPersonaAdded += (p, seat) => seats.Add(p.name + "@" + seat);
			seating.OnPersonaUpdated += (p, seat) => seats.Add(p.name + "~" + seat);
			seating.OnPersonaRemoved += removed.Add;

			profile.Party.OnMemberJoined("2002", new Dictionary<string, string> { { "uid", "2002" }, { "name", "Bo" } });
			var local = Persona(profile.publicID, "Al", GameRole.Thief);
			var bo = Persona("2002", "Bo", GameRole.Thief);
			var rex = Persona("bot", "Rex", GameRole.Thief, true);
			var sam = Persona("3003", "Sam", GameRole.Sniper);
			var cy = Persona("4004", "Cy", GameRole.Thief);
			foreach (var p in new[] { local, bo, rex, rex, sam })
				matchmaking.OnPersonaAdded(p);
			Assert.Equal(new[] { "Bo@0", "Al@1", "Bo~0", "Rex@3", "Rex@3", "Sam@-1" }, seats);

			profile.Party.OnMemberLeft("2002");
			Assert.Equal(new[] { 0 }, removed);
			matchmaking.OnPersonaAdded(cy);
			Assert.Equal("Cy@0", seats[seats.Count - 1]);
			Assert.Equal(0, seating.FindHumanSeat("4004"));

			matchmaking.OnMMFinalPersonaListReceived(new[] { local, rex, sam });
			Assert.Equal(new[] { 0, 0 }, removed);
			Assert.Equal(SeatingPlan.NoSeatAvailable, seating.FindHumanSeat("4004"));
			Assert.Equal(1, seating.FindHumanSeat(profile.publicID));
		}

		/// <summary>
		/// Puts an image for a house ad into the texture cache, under the address the banner asks
		/// for (the localised file name under houseads/ on the CDN).
		/// </summary>
		static void CacheAdImage(string folder, string name, int width) {
			string url = BuildVersion.GetCloudFrontPath("houseads/" + folder + "/" + TextBible.instance.GetLocalisedFilename(name) + ".png");
			Meta.AddTextureToCache(url, new Texture2D(width, 2), Meta.NeverExpireCache);
		}

		// Job 28: the main screen's promo banner takes the active house ads of its folder; a cached
		// image shows at once, the carousel moves on after its time, and a click hands on the ad's
		// screen action and counts the ad as seen.
		[Fact]
		public void PromoBannerRotatesTheHouseAds() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server, ",\"houseAds\":{}");
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"\"," +
				"\"had_3\":{\"active\":1,\"imageUrl\":\"MainScreenPromos/vault.png\",\"actions\":{\"screen\":\"blackmarket\"}}," +
				"\"had_4\":{\"active\":1,\"imageUrl\":\"MainScreenPromos/masks.png\",\"actions\":{\"screen\":\"maskstore\"}}," +
				"\"had_5\":{\"active\":1,\"imageUrl\":\"LootPromos/gold.png\",\"actions\":{}}," +
				"\"had_6\":{\"active\":0,\"imageUrl\":\"MainScreenPromos/old.png\",\"actions\":{}}}}");
			Host.Step();
			Assert.Equal(4, profile.HouseAds.Count);
			CacheAdImage("MainScreenPromos", "vault", 8);
			CacheAdImage("MainScreenPromos", "masks", 6);

			var core = StartCore();
			Assert.True(Host.RunUntil(() => core.promoBannerData.adSprite != null, 5));
			Assert.Equal(2, core.promoBannerData.ads.Count);
			Assert.Equal(0, core.promoBannerData.adIndex);
			Assert.Same(core.promoBannerData.adSprites[3].sprite, core.promoBannerData.adSprite);
			Assert.Equal("\u2022\u25e6", core.promoBannerData.adIndexText);

			Assert.True(Host.RunUntil(() => core.promoBannerData.adIndex == 1, 30 * 31));
			Assert.Same(core.promoBannerData.adSprites[4].sprite, core.promoBannerData.adSprite);

			string screen;
			Assert.True(core.promoBannerData.Click(out screen));
			Assert.Equal("maskstore", screen);
			Assert.Equal(1, profile.HouseAds[4].timesSeen);
			Assert.True(core.promoBannerData.Dismiss(1));
			Assert.True(Host.RunUntil(() => core.promoBannerData.adIndex == 0, 5));
		}
			/// <summary>The Director's part for a screen: it keeps the events the screen raises.</summary>
		class Listener : IEventListener {
			public readonly List<Noteable> events = new List<Noteable>();
			public void OnEvent(Noteable what) { events.Add(what); }
			public string[] currentActionParts { get { return new string[0]; } }
			public void DoAction(string action) { }
			public void ActivateBackButton(bool activate) { }
		}

		// Job 4: the nickname sign-in renames the player on the server. A refused name keeps the
		// screen with the sign-in button back; once the server takes the name the screen hides and
		// reports SignedIn.
		[Fact]
		public void SignInRenamesThePlayerBeforeSignedIn() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server);

			var go = new GameObject("sign in");
			go.SetActive(false);
			var animator = go.AddComponent<Animator>();
			var screen = go.AddComponent<SignIn>();
			screen._loginControls = Child(go.transform, "controls");
			screen._inputNickname = Child<InputField>(go.transform, "nickname");
			screen._nicknameDisplay = Child<Text>(screen._inputNickname.transform, "text");
			screen._buttonSignIn = Child<Button>(go.transform, "sign in");
			screen._logText = Child<Text>(go.transform, "log");
			var listener = new Listener();
			screen.eventListener = listener;
			go.SetActive(true);

			screen.Invoke(false, null);
			Assert.Equal("Al", screen._inputNickname.text);
			Assert.True(animator.GetBool("show"));

			screen._nicknameDisplay.text = "Bobby ";
			screen.OnSignIn();
			Assert.True(server.Until(() => server.Last("change nick") != null, 10));
			Assert.Contains("\"nick\":\"Bobby\"", server.Last("change nick"));
			Assert.False(screen._buttonSignIn.gameObject.activeSelf);
			server.Answer("change nick", "{\"_custom\":{\"errCode\":\"NAME_TAKEN\"}}");
			Assert.True(Host.RunUntil(() => screen._buttonSignIn.gameObject.activeSelf, 10));
			Assert.Equal(3, screen._logText.text.Split('\n').Length);
			Assert.True(animator.GetBool("show"));

			screen._nicknameDisplay.text = "Bobby2";
			screen.OnSignIn();
			Assert.True(server.Until(() => server.Last("change nick").Contains("Bobby2"), 10));
			server.Answer("change nick", "{\"_custom\":{\"errCode\":\"OK\"}}");
			Assert.True(Host.RunUntil(() => !animator.GetBool("show"), 10));
			screen.OnMenuHidden();
			Assert.Equal(new[] { Noteable.SignedIn }, listener.events);
		}

		/// <summary>A reward row as the inbox and achievement prefabs hold it.</summary>
		static RewardPanel RewardPrefab() {
			var go = new GameObject("reward");
			go.SetActive(false);
			go.AddComponent<Image>();
			var panel = go.AddComponent<RewardPanel>();
			panel._icon = Child<Image>(go.transform, "icon");
			panel._amount = Child<Text>(go.transform, "amount");
			panel._cashSprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
			panel._goldSprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
			go.SetActive(true);
			return panel;
		}

		// Job 16: an inbox row shows its sender, text and rewards; claiming sends the message's
		// claim under a waiting modal, then the row celebrates, hands itself back and goes.
		[Fact]
		public void InboxRowClaimsItsRewards() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server,
				",\"message_7\":{\"id\":7,\"ctg\":\"i\",\"text\":\"Welcome\",\"from\":\"|2002|Bo\",\"time\":1700000000,\"items\":{\"cash\":500,\"gadget_health\":2}}");
			var core = StartCore();
			var message = profile.InboxMessages[7];
			Assert.Equal("Bo", message.From);
			Assert.Equal("2002", message.FromUserID);

			var go = new GameObject("inbox row");
			var row = go.AddComponent<InboxSmallMessage>();
			row.TimeStamp = Child<Text>(go.transform, "time");
			row.FromText = Child<Text>(go.transform, "from");
			row.SnippetText = Child<Text>(go.transform, "snippet");
			row.Background = Child<Image>(go.transform, "background");
			row.selectionButton = Child<Button>(go.transform, "select");
			row.selected = Child(go.transform, "selected");
			row.RewardLayout = Child(go.transform, "rewards");
			row.RewardPanelPrefab = RewardPrefab();
			row.celebration = Child(go.transform, "celebration");
			row.celebration.SetActive(false);

			InboxSmallMessage picked = null;
			row.Init(message, false, m => picked = m);
			Assert.Equal("Welcome", row.SnippetText.text);
			Assert.Equal(row.Reward, row.Background.color);
			Assert.Equal(2, row.RewardLayout.transform.childCount);
			row.selectionButton.onClick.AddListener(row.OnClick);
			row.selectionButton.onClick.Invoke();
			Assert.Same(row, picked);
			Assert.True(row.selected.activeSelf);

			bool handedBack = false;
			row.OnClaim(m => handedBack = ReferenceEquals(row, m));
			Assert.True(core._spinner.isShowing);
			Assert.False(row.selectionButton.interactable);
			Assert.True(server.Until(() => server.Last("claim items") != null, 10));
			Assert.Contains("\"messageId\":7", server.Last("claim items"));
			server.Answer("claim items", "{}");
			Assert.True(Host.RunUntil(() => row.celebration.activeSelf, 10));
			Assert.True(Host.RunUntil(() => !core._spinner.isShowing, 10));
			Assert.True(row.isCelebrating);
			Assert.False(profile.InboxMessages.ContainsKey(7));
			Assert.True(Host.RunUntil(() => handedBack, 90));
			Host.Step();
			Assert.False(go);
		}

		// Job 20: the options screen turns music and vibration off in the profile's device
		// settings, which go to the server; the purchase history lists the profile's purchases and
		// its gold bought and earned.
		[Fact]
		public void OptionsTogglesAndPurchaseHistory() {
			var server = new Server();
			var meta = StartServices(server, true);
			var profile = StartProfile(meta, server,
				",\"device_1\":{\"musicVolume\":1,\"sfxVolume\":1,\"disableVibration\":0}" +
				",\"stats\":{\"goldBought\":200,\"goldLifetime\":500}" +
				",\"iap_1\":{\"rcpt_name\":\"Gold pack\",\"ts\":1700000000}");
			StartCore();

			var go = new GameObject("options");
			go.SetActive(false);
			go.AddComponent<Animator>();
			var options = go.AddComponent<UserOptions>();
			options.musicToggle = Child<Button>(go.transform, "music");
			options.soundToggle = Child<Button>(go.transform, "sound");
			options.vibrationToggle = Child<Button>(go.transform, "vibration");
			options.supportButton = Child<Button>(go.transform, "support");
			options.feedbackButton = Child<Button>(go.transform, "feedback");
			options.profilesButton = Child(go.transform, "profiles");
			options.profilesShadow = Child(go.transform, "profiles shadow");
			options.musicLabel = Child<Text>(go.transform, "music label");
			options.soundLabel = Child<Text>(go.transform, "sound label");
			options.vibrationLabel = Child<Text>(go.transform, "vibration label");
			options.PlayerIDText = Child<Text>(go.transform, "player id");
			options.BuildVersionText = Child<Text>(go.transform, "build");
			var listener = new Listener();
			options.eventListener = listener;
			options.musicToggle.onClick.AddListener(options.ToggleMusic);
			options.vibrationToggle.onClick.AddListener(options.ToggleVibration);
			go.SetActive(true);
			Host.Step();
			Assert.Equal(profile.publicID, options.PlayerIDText.text);
			Assert.False(options.profilesButton.activeSelf);

			options.musicToggle.onClick.Invoke();
			options.vibrationToggle.onClick.Invoke();
			Assert.Equal(0f, profile.musicVolume);
			Assert.False(profile.vibrationEnabled);
			DataSection device = meta.FindDataSet("user").GetSection("device_1");
			float music;
			bool vibrationOff;
			device.Get("musicVolume", out music);
			device.Get("disableVibration", out vibrationOff);
			Assert.Equal(0f, music);
			Assert.True(vibrationOff);
			Assert.True(meta.FindDataSet("user").modified);
			options.PurchaseHistory();
			Assert.Equal(new[] { Noteable.PurchaseHistory }, listener.events);

			var historyGo = new GameObject("purchase history");
			historyGo.SetActive(false);
			historyGo.AddComponent<Animator>();
			var history = historyGo.AddComponent<PurchaseHistory>();
			history.PurchasedAmount = Child<Text>(historyGo.transform, "bought");
			history.FreeOfChargeAmount = Child<Text>(historyGo.transform, "free");
			history.TotalAmount = Child<Text>(historyGo.transform, "total");
			history.HistoryContainer = Child(historyGo.transform, "entries");
			var entry = new GameObject("entry").AddComponent<BoughtItemHistoryEntry>();
			entry.Textfield = Child<Text>(entry.transform, "text");
			history.HistoryEntryPrefab = entry;
			historyGo.SetActive(true);
			Host.Step();
			Assert.Equal(new[] { "200", "300", "500" }, new[] { history.PurchasedAmount.text, history.FreeOfChargeAmount.text, history.TotalAmount.text });
			Assert.Equal(1, history.HistoryContainer.transform.childCount);
			Assert.StartsWith("Gold pack\n", history.HistoryContainer.transform.GetChild(0).GetComponent<BoughtItemHistoryEntry>().Textfield.text);
		}

		// Job 14: a new season's message fills the announcement from the season table and moves
		// the nav bar's rank; the message is used up, on the profile and the server. Its scoring
		// panel opens on the sniper's numbers and switches to the thief's.
		[Fact]
		public void NewSeasonIsAnnouncedOnce() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server, ",\"message_9\":{\"id\":9,\"ctg\":\"sb\",\"text\":\"season_2:120:R1\"}");
			var core = StartCore();
			SeasonMessage message = profile.SeasonMessagesQueue.Dequeue();
			Assert.True(message.startSeason);

			var go = new GameObject("new season");
			var screen = go.AddComponent<NewSeasonScreen>();
			screen.startingRank = Child<Text>(go.transform, "rank");
			screen.seasonEndsOn = Child<Text>(go.transform, "ends");
			screen.seasonTitle = Child<Text>(go.transform, "title");
			var scoring = Child<SeasonScoring>(go.transform, "scoring");
			scoring.mainAnimator = scoring.gameObject.AddComponent<Animator>();
			scoring.sniperScoring = Child(scoring.transform, "sniper");
			scoring.thiefScoring = Child(scoring.transform, "thief");
			scoring.sniperCustomerNumbers = new[] { Child<Text>(scoring.sniperScoring.transform, "1"), Child<Text>(scoring.sniperScoring.transform, "2") };
			scoring.thiefCustomerNumbers = new[] { Child<Text>(scoring.thiefScoring.transform, "lost"), Child<Text>(scoring.thiefScoring.transform, "escaped"), Child<Text>(scoring.thiefScoring.transform, "all") };
			screen.seasonScoring = scoring;

			screen.Setup(message);
			Assert.Equal("Second Season", screen.seasonTitle.text);
			Assert.Equal("R" + Constants.ComputePlayerRankForDisplay(120), screen.startingRank.text);
			Assert.Equal(TextBible.instance.GetDate(Constants.GetSeason("season_2").endsOnDT), screen.seasonEndsOn.text);
			Assert.Equal("Rank " + Constants.ComputePlayerRankForDisplay(120), core._navBars._playerRank.text);
			Assert.False(profile.SeasonMessages.ContainsKey(9));
			Assert.True(server.Until(() => server.Last("delete message") != null, 10));
			Assert.Contains("\"messageId\":9", server.Last("delete message"));

			screen.ShowScoring();
			Assert.True(scoring.isShowing());
			Assert.True(scoring.sniperScoring.activeSelf);
			Assert.False(scoring.thiefScoring.activeSelf);
			Assert.Equal(new[] { "+5", "+10" }, Array.ConvertAll(scoring.sniperCustomerNumbers, t => t.text));
			Assert.Equal(new[] { "-5", "+10", "+40" }, Array.ConvertAll(scoring.thiefCustomerNumbers, t => t.text));
			scoring.Switch();
			scoring.OnSwitch();
			Assert.True(scoring.thiefScoring.activeSelf);
			Assert.False(scoring.sniperScoring.activeSelf);
		}
			/// <summary>A mask stamp as the book's page prefab holds it.</summary>
		static MaskStamp Stamp(Transform page, int slot) {
			var go = Child(page, "stamp " + slot);
			go.SetActive(false);
			go.AddComponent<ClickableDuration>();
			var stamp = go.AddComponent<MaskStamp>();
			var t = go.transform;
			stamp._backgroundUnowned = Child(t, "bg unowned");
			stamp._backgroundUnownedImage = Child<Image>(t, "bg unowned image");
			stamp._backgroundOwned = Child(t, "bg owned");
			stamp._backgroundOwnedImage = Child<Image>(t, "bg owned image");
			stamp._newBadge = Child<Badge>(t, "new");
			stamp._newBadge.animator = stamp._newBadge.gameObject.AddComponent<Animator>();
			stamp._stampPivot = Child<RectTransform>(t, "pivot");
			stamp._maskUnowned = Child<Image>(t, "mask unowned");
			stamp._maskUnownedLabel = Child<Text>(t, "mask index");
			stamp._maskOwned = Child<Image>(t, "mask owned");
			stamp._quantityLabel = Child<Text>(Child(t, "quantity").transform, "count");
			stamp._selected = Child<Image>(t, "selected");
			stamp._nameplateUnowned = Child(t, "nameplate unowned");
			stamp._nameplateOwned = Child(t, "nameplate owned");
			stamp._nameplateBackground = Child<Image>(t, "nameplate");
			stamp._nameplateLabel = Child<Text>(t, "name");
			stamp._nameplateLabelUnowned = Child<Text>(t, "name unowned");
			stamp._equippedRoot = Child(t, "equipped");
			stamp._descriptionAttach = Child<RectTransform>(t, "description attach");
			stamp._glintRoot = Child(t, "glint");
			stamp._quality = Child<Image>(t, "quality");
			stamp._qualityBonus = Child(t, "bonus");
			stamp._qualityBonusImage = Child<Image>(t, "bonus image");
			stamp._qualityBonusAnimation = Child<Animator>(t, "bonus animation");
			return stamp;
		}

		static MaskPageSpread.Spread Spread(Transform content, string name) {
			var spread = new MaskPageSpread.Spread();
			spread._root = Child(content, name);
			var t = spread._root.transform;
			spread._title = Child<Text>(t, "title");
			spread._titleBackground = Child<Image>(t, "title background");
			spread._count = Child<Text>(t, "count");
			spread._stamps = new MaskStamp[6];
			for (int i = 0; i < 6; i++)
				spread._stamps[i] = Stamp(t, i);
			var button = Child<MaskAchievementButton>(t, "achievement");
			button._button = button.gameObject.AddComponent<Button>();
			button._collectable = Child(button.transform, "collectable");
			button._completed = Child(button.transform, "completed");
			spread._achievementButton = button;
			return spread;
		}

		/// <summary>The mask collection screen as its scene holds it, with one page spread.</summary>
		static MaskCollectionScreen MaskBook() {
			var go = new GameObject("mask collection");
			go.SetActive(false);
			var book = go.AddComponent<MaskCollectionScreen>();
			book._animator = go.AddComponent<Animator>();
			var pageGo = Child(go.transform, "spread");
			pageGo.AddComponent<RectTransform>();
			var page = pageGo.AddComponent<MaskPageSpread>();
			page._contentRoot = Child<RectTransform>(pageGo.transform, "content");
			page._left = Spread(page._contentRoot, "left");
			page._right = Spread(page._contentRoot, "right");
			page._double = Spread(page._contentRoot, "double");
			page._blankRight = Child(page._contentRoot, "blank right");
			book._currentSpread = page;
			foreach (string name in new[] { "previous", "next", "previous new", "next new", "description" })
				Child(go.transform, name);
			book._previousPageControl = go.transform.Find("previous").gameObject;
			book._nextPageControl = go.transform.Find("next").gameObject;
			book._previousNewPageControl = go.transform.Find("previous new").gameObject;
			book._nextNewPageControl = go.transform.Find("next new").gameObject;
			book._descriptionRoot = go.transform.Find("description").gameObject;
			book._descriptionContent = Child<Text>(book._descriptionRoot.transform, "content");
			book._descriptionBonus = Child(book._descriptionRoot.transform, "bonus");
			book._skipToStart = Child<Button>(go.transform, "to start");
			book._skipToEnd = Child<Button>(go.transform, "to end");
			book._equipButton = Child<Button>(go.transform, "equip");
			book._sellButton = Child<Button>(go.transform, "sell");
			book._backBookmarksRoot = Child(go.transform, "back bookmarks").transform;
			book._forwardBookmarksRoot = Child(go.transform, "forward bookmarks").transform;
			go.SetActive(true);
			return book;
		}

		// Job 10: the mask book opens on the collection the player owns masks from: its stamps in
		// their slots, owned and equipped ones marked. A tapped owned stamp shows its description;
		// the collection's achievement reward is claimed from its page, and then shows completed.
		[Fact]
		public void MaskBookShowsTheCollectionAndClaimsItsReward() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server,
				",\"message_11\":{\"id\":11,\"ctg\":\"a\",\"text\":\"ach_collection_first\",\"items\":{\"gold\":20}}");
			StartCore();
			var book = MaskBook();
			book.Invoke(false, null);
			Host.Step();

			var left = book._currentSpread._left;
			Assert.Equal("The Menagerie", left._title.text);
			Assert.Equal("1/1", left._count.text);
			Assert.True(book._currentSpread._blankRight.activeSelf);
			Assert.False(book._nextPageControl.activeSelf);
			// Masks 1 to 4 fill slots 0, 3, 1 and 4; the last two slots stay empty.
			Assert.Equal(new[] { "mask_1", "mask_3", null, "mask_2", "mask_4", null },
				Array.ConvertAll(left._stamps, st => st.gameObject.activeSelf ? st.Mask.productID : null));
			MaskStamp fox = left._stamps[0];
			Assert.Equal(1, fox.Quantity);
			Assert.True(fox._backgroundOwned.activeSelf);
			Assert.True(fox._equippedRoot.activeSelf);
			Assert.False(left._stamps[3]._backgroundOwned.activeSelf);
			Assert.Equal("2", left._stamps[3]._maskUnownedLabel.text);

			fox.GetComponent<ClickableDuration>().OnClick(0.1f);
			Assert.True(book._descriptionRoot.activeSelf);
			Assert.Equal("Sly and quick.", book._descriptionContent.text);
			Assert.False(book._equipButton.interactable);
			Assert.False(book._sellButton.interactable);

			MaskAchievementButton reward = left._achievementButton;
			Assert.True(reward._collectable.activeSelf);
			Assert.True(reward._button.interactable);
			reward._button.onClick.Invoke();
			Assert.True(server.Until(() => server.Last("claim items") != null, 10));
			Assert.Contains("\"messageId\":11", server.Last("claim items"));
			server.Answer("claim items", "{\"achievements\":{\"completed\":{\"ach_collection_first\":1}}}");
			Assert.True(Host.RunUntil(() => reward._completed.activeSelf, 10));
			Assert.False(reward._collectable.activeSelf);
			Assert.False(reward._button.interactable);
		}
			static ProfileStatBlock StatBlock(Transform parent, string name) {
			var block = Child<ProfileStatBlock>(parent, name);
			block._heading = Child<Text>(block.transform, "heading");
			block.fields = Child(block.transform, "fields");
			var row = new GameObject(name + " row").AddComponent<ProfileStatRow>();
			row._description = Child<Text>(row.transform, "description");
			row._rating = Child<Text>(row.transform, "rating");
			row._bar = Child<ProgressBar>(row.transform, "bar");
			row._bar._imageLeft = Child<Image>(row._bar.transform, "left");
			row._bar._imageRight = Child<Image>(row._bar.transform, "right");
			block._templateRow = row;
			return block;
		}

		/// <summary>The profile screen as its scene holds it: the stats and titles views.</summary>
		static ProfileScreen ProfilePage() {
			var go = new GameObject("profile screen");
			go.SetActive(false);
			var screen = go.AddComponent<ProfileScreen>();
			var t = go.transform;
			screen._animator = go.AddComponent<Animator>();
			screen._renameDialogue = Child<Animator>(t, "rename");
			screen._statsRoot = Child(t, "stats");
			screen._statsRoot.SetActive(false);
			screen._statsScroll = Child<ScrollRect>(screen._statsRoot.transform, "scroll");
			screen._generalStats = StatBlock(screen._statsRoot.transform, "general");
			screen._thiefStats = StatBlock(screen._statsRoot.transform, "thief");
			screen._sniperStats = StatBlock(screen._statsRoot.transform, "sniper");
			screen._titlesRoot = Child(t, "titles");
			screen._titlesRoot.SetActive(false);
			screen._titlesScroll = Child<ScrollRect>(screen._titlesRoot.transform, "scroll");
			screen._titlesParent = Child(screen._titlesRoot.transform, "list").transform;
			var titleGo = new GameObject("title");
			titleGo.AddComponent<ClickableDuration>();
			var title = titleGo.AddComponent<ProfileTitle>();
			title._background = Child<Image>(titleGo.transform, "background");
			title._styling = Child<Text>(titleGo.transform, "styling");
			title._variety = Child<Image>(titleGo.transform, "variety");
			title._active = Child<Image>(titleGo.transform, "active");
			title._selected = Child(titleGo.transform, "selected");
			title._titleActive = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
			title._titleInactive = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
			screen._titlePrefab = title;
			screen._titleBubbleRoot = Child(t, "bubble");
			screen._titleBubbleRoot.AddComponent<CanvasGroup>().alpha = 0f;
			screen._titleBubbleAnimation = screen._titleBubbleRoot.AddComponent<Animation>();
			screen._titleBubbleHeading = Child<Text>(screen._titleBubbleRoot.transform, "heading");
			screen._titleBubbleDate = Child<Text>(screen._titleBubbleRoot.transform, "date");
			screen._titleBubbleContent = Child<TalkyText>(screen._titleBubbleRoot.transform, "content");
			screen.assignTitleButton = Child<Button>(t, "assign");
			screen.assignTitleButton.gameObject.AddComponent<Animator>();
			screen.assignTitleButtonText = Child<Text>(screen.assignTitleButton.transform, "label");
			go.SetActive(true);
			return screen;
		}

		// Job 11: the profile screen opens on the player's stats; its titles view lists the earned
		// titles first, then the known ones still to earn; an earned title is selected and assigned
		// to the profile.
		[Fact]
		public void ProfileScreenAssignsAnEarnedTitle() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server,
				",\"title_5\":{\"productId\":\"title_thief\",\"quality\":1,\"variety\":1,\"dateAwarded\":1700000000}" +
				",\"stats\":{\"customersMax\":150,\"thiefRounds\":12}");
			StartCore();
			var screen = ProfilePage();
			screen.Invoke(false, null);
			Assert.True(screen._statsRoot.activeSelf);
			Assert.False(screen.assignTitleButton.gameObject.activeSelf);
			var general = screen._generalStats.fields.transform;
			Assert.Contains(profile.publicID, Array.ConvertAll(Rows(general), r => r._rating.text));
			Assert.Contains("12", Array.ConvertAll(Rows(screen._thiefStats.fields.transform), r => r._rating.text));

			screen.OnSelectTitlesFilter(true);
			Assert.False(screen._statsRoot.activeSelf);
			var list = screen._titlesParent;
			Assert.Equal(Constants.KnownTitles.Count, list.childCount);
			var thief = list.GetChild(0).GetComponent<ProfileTitle>();
			Assert.True(thief.earned);
			Assert.Equal("Master Thief", thief._styling.text);
			Assert.False(list.GetChild(1).GetComponent<ProfileTitle>().earned);
			Assert.False(screen.assignTitleButton.interactable);

			thief.GetComponent<ClickableDuration>().OnClick(0.1f);
			Assert.True(thief._selected.activeSelf);
			Assert.True(screen.assignTitleButton.interactable);
			screen.assignTitleButton.onClick.AddListener(screen.OnClickActivateTitle);
			screen.assignTitleButton.onClick.Invoke();
			Assert.Same(thief.title, profile.currentTitle);
			Assert.Same(thief._titleActive, thief._active.sprite);
			long slot;
			meta.FindDataSet("user").GetSection("profile").Get("title", out slot);
			Assert.Equal(5, slot);
		}

		static ProfileStatRow[] Rows(Transform fields) {
			var rows = new List<ProfileStatRow>();
			for (int i = 0; i < fields.childCount; i++)
				if (fields.GetChild(i).gameObject.activeSelf)
					rows.Add(fields.GetChild(i).GetComponent<ProfileStatRow>());
			return rows.ToArray();
		}
	}
}
