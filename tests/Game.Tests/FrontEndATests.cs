using System;
using System.Collections.Generic;
using Brameren;
using DALBEVEL;
using DeltaDNA;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class FrontEndATests {
		/// <summary>
		/// The game server's side of the services' messenger: it keeps what the client sends and
		/// pushes text to it; each frame it answers every request not answered yet with an empty
		/// payload, as the game's server does when it has nothing to add.
		/// </summary>
		class Server : Brameren.ServerConnection {
			public readonly List<string> sent = new List<string>();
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

			/// <summary>Requests under these ids wait for the test to answer them.</summary>
			public readonly HashSet<string> held = new HashSet<string>();

			public string Last(string id) {
				return sent.FindLast(m => m.Contains("\"id\":\"" + id + "\""));
			}

			public void Answer(string id, string payload) {
				var fields = (List<ParseNode>)Parse.Tree(Last(id))[0].value;
				for (int i = 0; i + 1 < fields.Count; i++)
					if (fields[i].token == ParseToken.Let && (string)fields[i].value == "index")
						Push("{\"id\":\"" + id + "\",\"index\":" + fields[i + 1].value + ",\"payload\":" + payload + "}");
			}

			public void AnswerAll() {
				foreach (string request in sent.ToArray()) {
					if (!request.StartsWith("{") || request.Contains("\"noreply\":true"))
						continue;
					var fields = (List<ParseNode>)Parse.Tree(request)[0].value;
					object id = null, index = null;
					for (int i = 0; i + 1 < fields.Count; i++) {
						if (fields[i].token != ParseToken.Let)
							continue;
						if ((string)fields[i].value == "id")
							id = fields[i + 1].value;
						else if ((string)fields[i].value == "index")
							index = fields[i + 1].value;
					}
					if (!held.Contains((string)id) && answered.Add(index))
						Push("{\"id\":\"" + id + "\",\"index\":" + index + ",\"payload\":{}}");
				}
			}
		}

		/// <summary>The server's loop: it answers once a frame.</summary>
		class ServerLoop : MonoBehaviour {
			public Server server;
			protected void Update() { server.AnswerAll(); }
		}

		static readonly string[] TextVolumes = {
			"general_text", "store_text", "achievements_text", "achievements_descriptions_text",
			"achievements_completed_text", "challenge_screen", "gadget_name_text", "masks_name_text",
			"cash_gold_sku_name_text", "cash_gold_sku_description_text", "bookie_text", "friends_text",
		};

		/// <summary>
		/// The services object as the boot has it: the messenger, Meta with the data sets,
		/// analytics, the frame counter and the text bible, started by one frame; then the tables.
		/// </summary>
		static Meta StartServices(Server server) {
			Host.Reset();
			DDNA.Instance.RecordedEvents.Clear();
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
			go.AddComponent<MetaAnalytics>();
			go.AddComponent<MeasureFPS>();
			var bible = go.AddComponent<TextBible>();
			bible.chapters = TextVolumes;
			bible._supportedCultures = new[] { "en-GB" };
			new GameObject("game server").AddComponent<ServerLoop>().server = server;
			go.SetActive(true);
			Assert.True(Host.RunUntil(() => meta.Started && meta.Messenger.connected, 10));
			Constants.Load();
			return meta;
		}

		/// <summary>
		/// The player's profile as the server's first sync leaves it; sections adds payload
		/// sections ("name":{...}, comma first).
		/// </summary>
		static PlayerProfile StartProfile(Meta meta, Server server, string sections = "") {
			meta.FindDataSet("user").uniqueId = "1001";
			var profile = new GameObject("profile").AddComponent<PlayerProfile>();
			Host.Step();
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"1001\"," +
				"\"profile\":{\"nick\":\"Al\",\"nickChosen\":1,\"enabled\":1,\"xp\":320,\"customers\":120,\"gold\":40,\"cash\":9000," +
					"\"thief_bag\":1,\"sniper_rifle\":2,\"mask\":3,\"avatar\":4}," +
				"\"clan\":{}," +
				"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
				"\"gadget_2\":{\"productId\":\"rifle_basic\",\"amount\":1,\"maxMods\":2,\"mods\":[]}," +
				"\"gadget_3\":{\"productId\":\"mask_1\",\"amount\":1}," +
				"\"gadget_4\":{\"productId\":\"avatar_rook\",\"amount\":1}" +
				sections + "}}");
			Assert.True(Host.RunUntil(() => PlayerProfile.initialized, 50), Trace());
			return profile;
		}

		/// <summary>What went wrong in the scripts, for a failed wait.</summary>
		static string Trace() {
			return string.Join("\n", Host.Exceptions) + "\n" + string.Join("\n", Host.Log.FindAll(l => l.StartsWith("Error")));
		}

		static T Child<T>(Transform parent, string name) where T : Component {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			return go.AddComponent<T>();
		}

		/// <summary>
		/// Gives each unset public field of the component that holds a game object or a UI part
		/// its own child, as the scene's wiring does.
		/// </summary>
		static T Wired<T>(T component) where T : Component {
			foreach (var field in typeof(T).GetFields()) {
				if (field.GetValue(component) as UnityEngine.Object != null)
					continue;
				var type = field.FieldType;
				if (type == typeof(GameObject)) {
					var go = new GameObject(field.Name);
					go.transform.SetParent(component.transform, false);
					field.SetValue(component, go);
				} else if (type == typeof(Text) || type == typeof(Image) || type == typeof(Button) || type == typeof(CanvasGroup) || type == typeof(InputField) || type == typeof(ScrollRect)) {
					var go = new GameObject(field.Name);
					go.transform.SetParent(component.transform, false);
					field.SetValue(component, go.AddComponent(type));
				}
			}
			return component;
		}

		/// <summary>
		/// A dialog as the core scene holds it: inactive until shown, its animator off so a hide
		/// completes at once, and its buttons calling back into it.
		/// </summary>
		static ModalDialog Dialog(Transform parent, string name) {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.SetActive(false);
			go.AddComponent<Animator>().enabled = false;
			var dialog = go.AddComponent<ModalDialog>();
			dialog._title = Child<Text>(go.transform, "title");
			dialog._message = Child<Text>(go.transform, "message");
			dialog._positiveButtonLabel = Child<Text>(go.transform, "yes");
			dialog._negativeButtonLabel = Child<Text>(go.transform, "no");
			dialog._buttons = new GameObject("buttons");
			dialog._buttons.transform.SetParent(go.transform, false);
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
		/// The front end's core as the "fecore" scene holds it: the modal dialogs, the spinner, the
		/// fader camera, the stores and the nav bars (kept inactive: nothing here draws them).
		/// </summary>
		static Core StartCore(bool waitUntilReady = true) {
			var go = new GameObject("fecore");
			go.SetActive(false);
			var core = go.AddComponent<Core>();
			core._debugUI = new GameObject("debug");
			core._debugUI.transform.SetParent(go.transform, false);
			core._modal = Dialog(go.transform, "modal");
			core._modalSmall = Dialog(go.transform, "modal small");
			core._pax10Modal = Dialog(go.transform, "pax10");
			core._spinner = Child<Spinner>(go.transform, "spinner");
			core._spinner._variations = new[] { new GameObject("spinner variation") };
			core._feFader = Child<Camera>(go.transform, "fader");
			core._fadeMaterial = new Material((Shader)null);
			core._notifications = Child<Notifications>(go.transform, "notifications");
			var bars = new GameObject("nav bars");
			bars.transform.SetParent(go.transform, false);
			bars.SetActive(false);
			bars.AddComponent<Animator>();
			core._navBars = Wired(bars.AddComponent<NavBars>());
			core._navBars._buttons = new NavBars.DirectionButton[0];
			core._navBars.yourMoneyMaker = Child<TriggerShake>(bars.transform, "money maker");
			bars.SetActive(true);
			core.cashStore = Child<CashStore>(go.transform, "cash store");
			core.cashStore.gameObject.SetActive(false);
			core.goldStore = Child<GoldStore>(go.transform, "gold store");
			core.goldStore.gameObject.SetActive(false);
			go.SetActive(true);
			if (waitUntilReady)
				Assert.True(Host.RunUntil(() => core.ready, 50), Trace());
			return core;
		}

		/// <summary>
		/// A screen of the flow that a test does not look into, as its scene holds it: it comes
		/// and goes at once.
		/// </summary>
		class PlainScreen : UiScreen {
			protected override void PerformInvoke() { OnInvoked(); }
			protected override void PerformDismiss() { OnDismissed(); }
			protected override void ResetDismissedComponents() { }
		}

		/// <summary>
		/// The flow states of the front end's definition: the field, the state's name (what
		/// DoAction names) and the scene that holds its screen.
		/// </summary>
		static readonly string[][] Flow = {
			new[] { "_titleScreen", "title", "title" },
			new[] { "_unregisteredUserBoot", "unregistered_boot", "sign_in" },
			new[] { "_registeredUserBoot", "registered_boot", "" },
			new[] { "_postRegistration", "post_registration", "post_sign_in" },
			new[] { "_enterVault", "enter_vault", "enter_vault" },
			new[] { "_office", "office", "" },
			new[] { "_roleSelection", "role_selection", "" },
			new[] { "_equipGadgets", "equip_gadgets", "equip_gadgets" },
			new[] { "_bagStore", "bag_store", "bag_rifle_store" },
			new[] { "_rifleStore", "rifle_store", "bag_rifle_store" },
			new[] { "_mask_store", "mask_collection", "mask_collection" },
			new[] { "_black_market", "black_market", "black_market" },
			new[] { "_gacha_store", "gacha_store", "gacha_store" },
			new[] { "_mmVan", "mm_van", "mm_van" },
			new[] { "_sniperRoom", "sniper_room", "sniper_room" },
			new[] { "_endOfRound", "end_of_round", "end_of_round" },
			new[] { "_postEndOfRound", "post_end_of_round", "post_end_of_round" },
			new[] { "_leaderboards", "dev_leaderboards", "dev_leaderboards" },
			new[] { "_achievements", "achievements", "achievements" },
			new[] { "_inbox", "inbox", "inbox" },
			new[] { "_friends", "friends", "friends" },
			new[] { "_eventInfo", "event_info", "event_info" },
			new[] { "_challenges", "challenges", "challenges" },
			new[] { "_purchase_history", "purchase_history", "purchase_history" },
			new[] { "_rank_season", "rank_season", "rank_season" },
			new[] { "_eventBookie", "event_bookie", "event_bookie" },
			new[] { "_profile", "profile", "profile" },
			new[] { "_userOptions", "user_options", "user_options" },
			new[] { "_clanJoin", "clan_join", "clan_join" },
			new[] { "_clanInspect", "clan_inspect", "clan_inspect" },
			new[] { "_userAccountDisabled", "user_disabled", "user_disabled" },
			new[] { "_devScreen", "dev", "dev" },
			new[] { "_devTestEOR", "dev_test_eor", "dev_test_eor" },
		};

		static Definition FlowDefinition() {
			var defs = ScriptableObject.CreateInstance<Definition>();
			defs._cameraMoveTime = 0.2f;
			defs._fadeHold = 0.1f;
			var states = new List<FlowState>();
			foreach (string[] row in Flow) {
				var state = ScriptableObject.CreateInstance<FlowState>();
				state.name = row[1];
				state._uiScreen = row[2];
				typeof(Definition).GetField(row[0]).SetValue(defs, state);
				states.Add(state);
			}
			defs._states = states.ToArray();
			return defs;
		}

		/// <summary>
		/// What the boot leaves after a round (ejected from it, unless entry says otherwise): the services and the
		/// player's profile, the "bank" scene's Director with its cameras, briefcase and vault
		/// thief, the "fecore" scene's core, and one scene per screen, its root saved inactive (a
		/// plain screen unless screens names a builder). The Director boots into the state the entry event picks.
		/// </summary>
		static Director BootFrontEnd(Server server, string sections = "", Dictionary<string, Action<GameObject>> screens = null, Noteable entry = Noteable.EjectedFromRound, Meta started = null) {
			if (started == null)
				StartProfile(StartServices(server), server, sections);
			Host.RegisterResource("AudioController", () => {
				var audio = new GameObject("AudioController").AddComponent<AudioController>();
				audio.musicList = ScriptableObject.CreateInstance<MusicList>();
				return audio.gameObject;
			});
			Host.RegisterScene("fecore", () => {
				var matchmaking = new GameObject("matchmaking").AddComponent<Matchmaking>();
				var core = StartCore(false);
				core._matchmaking = matchmaking;
			});
			foreach (string[] row in Flow) {
				string scene = row[2];
				if (scene.Length == 0)
					continue;
				Host.RegisterScene(scene, () => {
					var root = new GameObject(scene);
					root.SetActive(false);
					Action<GameObject> build;
					if (screens != null && screens.TryGetValue(scene, out build))
						build(root);
					else
						root.AddComponent<PlainScreen>();
				});
			}

			Director.entryEvent = entry;
			var go = new GameObject("director");
			go.SetActive(false);
			var director = go.AddComponent<Director>();
			director._feDefinition = FlowDefinition();
			director._videoMain = Child<Camera>(go.transform, "video main").gameObject.AddComponent<Cameraman>();
			director._videoMain._compositionMaterial = new Material((Shader)null);
			director._compositing = Child<Camera>(go.transform, "compositing").gameObject.AddComponent<CompositingCamera>();
			director._compositing._cameraman = director._videoMain;
			director._gachaBriefcase = Child<Animator>(go.transform, "briefcase").gameObject.AddComponent<GachaBriefcase>();
			director._gachaBriefcase.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
			director._gachaBriefcase._apparatus = new GameObject("apparatus");
			director._vaultThief = Child<VaultThief>(go.transform, "vault thief");
			director._vaultThief.animator = director._vaultThief.gameObject.AddComponent<Animator>();
			foreach (var field in typeof(Director).GetFields())
				if (field.FieldType == typeof(CameraData))
					field.SetValue(director, Child<CameraData>(go.transform, field.Name));
			go.SetActive(true);

			Assert.True(Host.RunUntil(() => director.feState != null && !director.isPreloading && director.currentScreen != null, 200), Trace());
			return director;
		}

		// Job 1: the boot waits for storage, needs no expansion download off Android, and goes on
		// to the bank scene.
		[Fact]
		public void BootGoesOnToTheBankScene() {
			Host.Reset();
			bool bankLoaded = false;
			Host.RegisterScene("bank", () => bankLoaded = true);

			var go = new GameObject("boot");
			go.SetActive(false);
			var boot = go.AddComponent<AndroidBoot>();
			boot._initialScreen = new GameObject("initial");
			boot._downloadScreen = new GameObject("download");
			boot._errorScreen = new GameObject("error");
			boot._dlPercentage = new GameObject("percentage").AddComponent<Text>();
			go.SetActive(true);

			Assert.True(Host.RunUntil(() => bankLoaded, 100), Trace());
			Assert.False(boot._downloadScreen.activeSelf);
			Assert.False(boot._errorScreen.activeSelf);
			Assert.Equal(30, Application.targetFrameRate);
		}

		// Job 2: the video camera eases onto a shot over the definitions' move time, and fades
		// through its composition material.
		[Fact]
		public void CameramanMovesOntoTheShotAndFades() {
			Host.Reset();
			var defs = ScriptableObject.CreateInstance<Definition>();
			defs._cameraMoveTime = 0.5f;
			defs._fadeSpeed = 2f;

			var go = new GameObject("video main");
			go.SetActive(false);
			go.AddComponent<Camera>();
			var cameraman = go.AddComponent<Cameraman>();
			cameraman._compositionMaterial = new Material((Shader)null);
			go.SetActive(true);
			cameraman.Initialise(true, defs);
			Assert.True(cameraman.isFaded);

			var shot = new GameObject("shot").AddComponent<CameraData>();
			shot.transform.position = new Vector3(4f, 2f, 0f);
			shot._fieldOfView = 40f;
			cameraman.ExecuteMove(shot);
			Assert.True(cameraman.isMoving);
			Host.Step();
			Assert.InRange(go.transform.position.x, 0.001f, 3.999f);

			Assert.True(Host.RunUntil(() => !cameraman.isMoving, 60), Trace());
			Assert.Equal(shot.transform.position, go.transform.position);
			Assert.Equal(40f, cameraman.ownedCamera.fieldOfView);

			cameraman.ChangeFadeLevel(Cameraman.NoFade, false, 0f, 1f);
			Assert.True(cameraman.adjustingFadeBlur);
			Assert.True(Host.RunUntil(() => !cameraman.adjustingFadeBlur, 120), Trace());
			Assert.False(cameraman.isFaded);
		}

		// Job 2: modal requests queue behind the dialog on show; a dismissed request never shows,
		// and when the dialog frees the newest request still waiting comes up.
		[Fact]
		public void ModalRequestsWaitForTheDialog() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server);
			var core = StartCore();

			bool accepted = false;
			int first, second, third;
			core.ShowModal(out first, new ModalParams { Type = ModalType.Message, Message = "one", Features = ModalFeature.Ok, OnPositveAction = () => accepted = true });
			core.ShowModal(out second, new ModalParams { Type = ModalType.Message, Message = "two", Features = ModalFeature.Ok });
			core.ShowModal(out third, new ModalParams { Type = ModalType.Message, Message = "three", Features = ModalFeature.Ok });
			Host.Step();
			Assert.Equal("one", core._modal._message.text);
			Assert.True(core.isShowingModal);

			core.DismissModal(ref third);
			Assert.Equal(0, third);

			core._modal.OnShown();
			core._modal._buttonAccept.onClick.Invoke();
			Assert.True(accepted);
			Assert.True(Host.RunUntil(() => core._modal._message.text == "two", 30), Trace());
			Assert.True(core._modal.isShowing);

			core.DismissModal(ref second);
			Assert.True(Host.RunUntil(() => !core.isShowingModal, 30), Trace());
			Host.Run(5);
			Assert.Equal("two", core._modal._message.text);
		}

		/// <summary>
		/// A reward row as the achievements and daily reward prefabs hold it.
		/// </summary>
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

		// Job 12: a completed achievement waits with its reward message; claiming it sends the
		// message's claim and the claim button goes.
		[Fact]
		public void AchievementRewardIsClaimedFromTheList() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server,
				",\"message_7\":{\"id\":7,\"ctg\":\"a\",\"text\":\"ach_played_1\",\"items\":{\"cash\":1000}}" +
				",\"achievements\":{\"completed\":{\"ach_played_1\":1}},\"stats\":{\"played\":12}");
			StartCore();

			var buttonGo = new GameObject("achievement button");
			buttonGo.SetActive(false);
			var prefab = buttonGo.AddComponent<AchievementButton>();
			prefab._button = buttonGo.AddComponent<Button>();
			prefab._title = Child<Text>(buttonGo.transform, "title");
			prefab._progress = Child<Text>(buttonGo.transform, "progress");
			prefab._progressFill = Child<Image>(buttonGo.transform, "fill");
			prefab._selected = new GameObject("selected");
			prefab._selected.transform.SetParent(buttonGo.transform, false);
			prefab._collectable = new GameObject("collectable");
			prefab._collectable.transform.SetParent(buttonGo.transform, false);
			prefab._completed = new GameObject("completed");
			prefab._completed.transform.SetParent(buttonGo.transform, false);
			buttonGo.SetActive(true);

			var go = new GameObject("achievements");
			go.SetActive(false);
			go.AddComponent<Animator>();
			var screen = go.AddComponent<Achievements>();
			screen.mainAnimator = go.GetComponent<Animator>();
			screen.CountDisplay = Child<Text>(go.transform, "count");
			screen.RewardTitle = Child<Text>(go.transform, "reward title");
			screen.BubbleTitle = Child<Text>(go.transform, "bubble title");
			screen.BubbleDescription = Child<Text>(go.transform, "bubble description");
			screen.BubbleValues = Child<Text>(go.transform, "bubble values");
			screen.AchievementsPanelPrefab = prefab;
			screen.AchievementContainer = new GameObject("list");
			screen.RewardPanelPrefab = RewardPrefab();
			screen.RewardContainer = new GameObject("rewards");
			screen.ClaimButton = new GameObject("claim");
			screen.ClaimedParticle = new GameObject("claimed particle");
			screen._particleContainer = new GameObject("particles").transform;
			go.SetActive(true);
			Host.Step();

			// Only the first (bronze) standard achievements are listed.
			var list = screen.AchievementContainer.transform;
			AchievementButton played = null;
			for (int i = 0; i < list.childCount; i++) {
				var button = list.GetChild(i).GetComponent<AchievementButton>();
				Assert.Equal(Constants.CommodityQuality.Bronze, button.Goal.quality);
				if (button.Goal.id == "ach_played_1")
					played = button;
			}
			Assert.NotNull(played);
			Assert.Equal(AchievementButton.AchievementState.Collectable, played.State);
			Assert.True(played._collectable.activeSelf);

			played._button.onClick.Invoke();
			Assert.True(played.isSelected);
			Assert.True(screen.ClaimButton.activeSelf);
			var reward = screen.RewardContainer.transform.GetChild(0).GetComponent<RewardPanel>();
			Assert.Same(screen.RewardPanelPrefab._cashSprite, reward._icon.sprite);

			screen.OnClaimClicked();
			Assert.True(Host.RunUntil(() => server.sent.Exists(s => s.Contains("claim items") && s.Contains("\"messageId\":7")), 10), Trace());
			Assert.Equal(AchievementButton.AchievementState.Completed, played.State);
			Assert.False(screen.ClaimButton.activeSelf);
			Assert.Contains(DDNA.Instance.RecordedEvents, e => e.Name == "claimReward");
		}

		// Job 15: the daily rewards popup lays out one panel per day of the rotation, each with the
		// rewards the server planned for that day; today is marked and past days are greyed.
		[Fact]
		public void DailyRewardsPopupShowsTheRotation() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server,
				",\"dailyrewards\":{\"rotationLength\":3,\"rotationLastAwarded\":1," +
				"\"rwIndices\":[0,1,1,2],\"rwItems\":[\"cash\",\"gold\",\"gadget_health\",\"cash\"],\"rwCounts\":[100,5,2,300]}");
			StartCore();

			var dayGo = new GameObject("day");
			dayGo.SetActive(false);
			dayGo.AddComponent<Image>();
			var day = dayGo.AddComponent<DailyRewardPanel>();
			day.RewardContainer = new GameObject("rewards");
			day.RewardContainer.transform.SetParent(dayGo.transform, false);
			day.RewardPanelPrefab = RewardPrefab();
			day.DayText = Child<Text>(dayGo.transform, "day text");
			dayGo.SetActive(true);

			var popupGo = new GameObject("daily rewards");
			popupGo.SetActive(false);
			var popup = popupGo.AddComponent<DailyRewardsPopup>();
			popupGo.AddComponent<Animator>().enabled = false;
			popup._title = Child<Text>(popupGo.transform, "title");
			popup._message = Child<Text>(popupGo.transform, "message");
			popup.DailyRewardPanelPrefab = day;
			popup.DaysLayout = new GameObject("days");
			popup.DaysLayout.transform.SetParent(popupGo.transform, false);

			bool closed = false;
			popup.Show(ModalType.Message, "Daily", null, () => closed = true);
			Assert.True(popupGo.activeSelf);

			var days = popup.DaysLayout.transform;
			Assert.Equal(3, days.childCount);
			var today = days.GetChild(1).GetComponent<DailyRewardPanel>();
			Assert.Equal(Color.green, today.GetComponent<Image>().color);
			Assert.Equal(2, today.RewardContainer.transform.childCount);
			var gadget = today.RewardContainer.transform.GetChild(1).GetComponent<RewardPanel>();
			Assert.Equal("x2", gadget._amount.text);
			var past = days.GetChild(0).GetComponent<DailyRewardPanel>();
			Assert.Equal(Color.gray, past.RewardContainer.transform.GetChild(0).GetComponent<Image>().color);

			popup.OnClosed();
			Assert.True(closed);
			Assert.False(popupGo.activeSelf);
		}

		// Job 2: a screen's note or an action moves the flow on; the states that can be returned
		// to stack up (repeats and the ones between them do not), and back returns through them.
		[Fact]
		public void FlowStackAndBack() {
			var director = BootFrontEnd(new Server());
			var defs = director._feDefinition;
			var vault = director.currentScreen;
			Assert.Same(director, vault.eventListener);

			vault.eventListener.OnEvent(Noteable.Achievements);
			Assert.True(Host.RunUntil(() => director.feState == defs._achievements && director.currentScreen != vault, 60), Trace());
			Assert.True(Host.RunUntil(() => !vault.gameObject.activeSelf, 30), Trace());
			Assert.Same(director, director.currentScreen.eventListener);

			// An action names a state; a role's equip screen is told the role.
			director.DoAction("thief@equip_gadgets");
			Assert.True(EquipScreen.thiefMode);
			Assert.True(Host.RunUntil(() => director.feState == defs._equipGadgets, 60), Trace());

			// Back skips the achievements, which are not a state to return to.
			director.OnClickBack();
			Assert.True(Host.RunUntil(() => director.feState == defs._enterVault, 60), Trace());
			Assert.Same(vault, director.currentScreen);
			Assert.True(vault.gameObject.activeSelf);

			director.OnClickBack();
			Host.Run(10);
			Assert.Same(defs._enterVault, director.feState);
		}

		// Job 28: the Director is the front end's ad service; with no ad network an engagement
		// brings no ad, and showing one reports the failure to the listener.
		[Fact]
		public void RewardedAdWithoutANetworkFails() {
			var director = BootFrontEnd(new Server());
			Ads.IAdService ads = Core.instance.AdService;
			Assert.Same(director, ads);

			var states = new List<Ads.AdState>();
			ads.OnRewardedAdState += (state, tag) => states.Add(state);
			bool? ready = null;
			ads.TryCreateAd(Ads.AdType.Rewarded, Ads.Tags.FreeGold, (type, tag, ok) => ready = ok);
			Assert.False(ready.Value);

			ads.ShowRewardedAd(Ads.Tags.FreeGold);
			Assert.Equal(new[] { Ads.AdState.Failed }, states);
		}

		// Job 30: the dev button opens the dev options; their test end of round opens the test
		// screen, whose rows become the round's players for the end-of-round screen.
		[Fact]
		public void DevTestEndOfRoundHandsItsPlayersOn() {
			var screens = new Dictionary<string, Action<GameObject>> {
				{ "dev_test_eor", root => {
					root.AddComponent<Animator>();
					var test = root.AddComponent<DevTestEOR>();
					test._roleDescription = Child<Text>(root.transform, "role");
					test._bankValueLabel = Child<Text>(root.transform, "bank");
					test._xpLabel = Child<Text>(root.transform, "xp");
					var rows = new GameObject("rows");
					rows.transform.SetParent(root.transform, false);
					var row = Child<DevThiefInfo>(rows.transform, "thief");
					row._name = Child<Text>(row.transform, "name");
					row._cashStolen = Child<InputField>(row.transform, "cash");
					row._customers = Child<InputField>(row.transform, "customers");
					row._timePlayed = Child<InputField>(row.transform, "time");
					test._thiefInfoTemplate = row.gameObject;
				} },
			};
			var director = BootFrontEnd(new Server(), "", screens);
			var defs = director._feDefinition;

			director.currentScreen.eventListener.OnEvent(Noteable.DevOptions);
			Assert.True(Host.RunUntil(() => director.feState == defs._devScreen, 60), Trace());
			director.currentScreen.eventListener.OnEvent(Noteable.DevTestEOR);
			Assert.True(Host.RunUntil(() => director.feState == defs._devTestEOR, 60), Trace());
			var test = Assert.IsType<DevTestEOR>(director.currentScreen);
			Host.Step();
			Assert.Equal("PLAYING SNIPER", test._roleDescription.text);

			test.OnResolveEOR();
			Assert.Equal(5, GamePlayer.players.Count);
			Assert.Equal(GamePlayerWho.You, GamePlayer.players[0].who);
			Assert.Equal(PlayerProfile.instance.publicID, GamePlayer.players[0].persona.publicID);
			Assert.Equal(GamePlayerWho.AI, GamePlayer.players[4].who);
			Assert.Equal("BOT_3", GamePlayer.players[4].persona.name);
			Assert.True(Host.RunUntil(() => director.feState == defs._endOfRound, 60), Trace());
		}

		// Job 13: the event's bookie lists the bets open to the role; placing one holds its ante
		// in escrow, and the flow goes on to equip for that role and from there to the van.
		[Fact]
		public void EventBookieBetGoesOnToEquipAndTheVan() {
			var screens = new Dictionary<string, Action<GameObject>> {
				{ "event_bookie", root => {
					var bookie = root.AddComponent<EventBookieScreen>();
					bookie.mainAnimator = root.AddComponent<Animator>();
					bookie._optionContainer = new GameObject("options").transform;
					bookie._optionContainer.SetParent(root.transform, false);
					var option = Child<EventBookieBetOption>(root.transform, "option");
					option.button = option.gameObject.AddComponent<Button>();
					option.button.image = option.gameObject.AddComponent<Image>();
					option.betText = Child<Text>(option.transform, "bet");
					option.rewardText = Child<Text>(option.transform, "reward");
					option.cashSymbol = new GameObject("cash");
					option.goldSymbol = new GameObject("gold");
					bookie._optionTemplate = option;
					bookie._placeBetButton = Child<Button>(root.transform, "place bet");
				} },
				{ "equip_gadgets", root => {
					var equip = root.AddComponent<EquipScreen>();
					equip.mainAnimator = root.AddComponent<Animator>();
					equip._slots = new InventorySlot[0];
				} },
			};
			var server = new Server();
			var director = BootFrontEnd(server, "", screens);
			var defs = director._feDefinition;
			var profile = PlayerProfile.instance;

			// The server's tuning runs the bookie event now; the Director reloads the events.
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"event_season\":{\"1\":{\"start\":\"201901010000\",\"end\":\"299901010000\"}}}}");
			Assert.True(Host.RunUntil(() => Constants.bets != null, 400), Trace());

			director.currentScreen.eventListener.OnEvent(Noteable.EventThiefBookie);
			Assert.True(Host.RunUntil(() => director.feState == defs._eventBookie, 60), Trace());
			var bookieScreen = Assert.IsType<EventBookieScreen>(director.currentScreen);
			var options = bookieScreen._optionContainer;
			Assert.Equal(1, options.childCount);
			var escape = options.GetChild(0).GetComponent<EventBookieBetOption>();
			Assert.Equal("escape", escape.bet.what);
			Assert.Equal("Escape", escape.betText.text);
			Assert.Equal(Color.white, escape.button.image.color);
			Assert.True(escape.cashSymbol.activeSelf);

			bookieScreen.OnPlaceBet();
			Assert.Equal(escape.bet.id, profile.bookieBet);
			Assert.Equal(8000, profile.cash);
			Assert.Equal(9000, profile.cashExceptBookieEscrow);
			Assert.True(Host.RunUntil(() => director.feState == defs._equipGadgets, 60), Trace());
			var equip = Assert.IsType<EquipScreen>(director.currentScreen);
			Assert.True(EquipScreen.thiefMode);
			Assert.Equal(GameRole.Thief, Matchmaking.matchRole);

			equip.OnReady();
			Assert.True(Host.RunUntil(() => director.feState == defs._mmVan, 60), Trace());
		}

		// Job 17: the friends screen sends a request for the id typed in, once, and answers a
		// pending request from the list.
		[Fact]
		public void FriendRequestsGoOutAndAreAccepted() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server, ",\"friends\":{\"list\":[],\"requests\":{\"2002\":\"Bo\"},\"sent\":{\"3003\":1}}");
			StartCore();

			var cardGo = new GameObject("request card");
			var requestCard = cardGo.AddComponent<FriendRequestCard>();
			requestCard.FromText = Child<Text>(cardGo.transform, "from");
			requestCard.AcceptButton = Child<Button>(cardGo.transform, "accept");
			requestCard.IgnoreButton = Child<Button>(cardGo.transform, "ignore");

			var go = new GameObject("friends");
			go.SetActive(false);
			var screen = go.AddComponent<FriendsScreen>();
			screen.mainAnimator = go.AddComponent<Animator>();
			screen.friendRequestCardPrefab = requestCard;
			screen.friendRequestInput = Child<InputField>(go.transform, "request input");
			screen.friendRequestsContainer = Child<GameObjectsContainer>(go.transform, "requests");
			screen.friendCardContainer = Child<GameObjectsContainer>(go.transform, "cards");
			screen.FriendRequestTransform = Child<RectTransform>(go.transform, "request area");
			screen.NoRequests = new GameObject("no requests");
			screen.RequestsHolder = new GameObject("requests holder");
			screen.NoFriends = new GameObject("no friends");
			screen.FriendsHolder = new GameObject("friends holder");
			screen.YourUserID = Child<InputField>(go.transform, "your id");
			go.SetActive(true);
			Host.Step();

			Assert.Equal(PlayerProfile.instance.publicID, screen.YourUserID.text);
			Assert.True(screen.RequestsHolder.activeSelf);
			Assert.True(screen.NoFriends.activeSelf);

			screen.friendRequestInput.text = "4004";
			screen.OnSendFriendRequestClicked();
			string sentText = screen.friendRequestInput.text;
			screen.OnSendFriendRequestClicked();
			screen.friendRequestInput.text = "3003";
			screen.OnSendFriendRequestClicked();
			Assert.True(Host.RunUntil(() => server.sent.Exists(m => m.Contains("friend request")), 10), Trace());
			Host.Run(5);
			var requests = server.sent.FindAll(m => m.Contains("\"friend request\""));
			Assert.Single(requests);
			Assert.Contains("\"friendID\":\"4004\"", requests[0]);
			Assert.NotEqual(sentText, screen.friendRequestInput.text);

			var card = screen.friendRequestsContainer.transform.GetChild(0).GetComponent<FriendRequestCard>();
			Assert.Equal("Bo : 2002", card.FromText.text);
			card.AcceptButton.onClick.Invoke();
			Assert.False(card.AcceptButton.interactable);
			Assert.True(Host.RunUntil(() => server.sent.Exists(m => m.Contains("accept friend") && m.Contains("\"friendID\":\"2002\"")), 20), Trace());
		}

		// Job 19: the switchboard connects the player to chat; a channel joined gets back what is
		// published on it, with the sender.
		[Fact]
		public void ChatChannelCarriesMessages() {
			var server = new Server();
			var meta = StartServices(server);
			var profile = StartProfile(meta, server);
			var board = new GameObject("switchboard").AddComponent<ChatSwitchboard>();
			Assert.True(Host.RunUntil(() => board.CanChat, 30), Trace());

			IChatChannel joined = null;
			var received = new List<KeyValuePair<string, object>>();
			var channel = board.Subscribe("clan_77", c => joined = c, (users, messages) => {
				for (int i = 0; i < users.Length; i++)
					received.Add(new KeyValuePair<string, object>(users[i].userID, messages[i]));
			});
			Assert.True(Host.RunUntil(() => joined != null, 30), Trace());
			Assert.Same(channel, joined);

			channel.Publish("hello");
			Assert.True(Host.RunUntil(() => received.Count > 0, 30), Trace());
			Assert.Equal(ChatSwitchboard.MakeUniqueName(profile), received[0].Key);
			Assert.Equal("hello", received[0].Value);

			channel.Unsubscribe();
			channel.Publish("unheard");
			Host.Run(5);
			Assert.Single(received);
		}

		// Job 8: the cash store lists the cash packs; buying one spends gold through the server,
		// flies the cash over and closes the store.
		[Fact]
		public void CashStoreBuysCashWithGold() {
			var server = new Server();
			var meta = StartServices(server);
			StartProfile(meta, server);
			var core = StartCore();

			var go = new GameObject("cash store");
			go.SetActive(false);
			var store = go.AddComponent<CashStore>();
			store.mainAnimator = go.AddComponent<Animator>();
			store.canvasGroup = go.AddComponent<CanvasGroup>();
			store.mainTitle = new GameObject("title");
			store.caption = Child<Text>(go.transform, "caption");
			store.content = new GameObject("content");
			store.content.transform.SetParent(go.transform, false);
			store.moneySpline = new LinearSpline[2];
			store.moneyParticle = new ParticleSystem[2];
			for (int i = 0; i < 2; i++) {
				var product = Child<CashProduct>(store.content.transform, "product " + i);
				product.title = Child<Text>(product.transform, "title");
				product.description = Child<Text>(product.transform, "description");
				product.goldValue = Child<Text>(product.transform, "gold");
				product.cashValue = Child<Text>(product.transform, "cash");
				product.icon = Child<Image>(product.transform, "icon");
				var spline = Child<LinearSpline>(go.transform, "spline " + i);
				spline.points = new[] { Child<Transform>(go.transform, "from"), Child<Transform>(go.transform, "to") };
				spline.points[1].position = Vector3.one;
				spline.time = 0.5f;
				spline.onDone = new UnityEngine.Events.UnityEvent();
				spline.onDone.AddListener(store.OnMoneyDone);
				store.moneySpline[i] = spline;
				store.moneyParticle[i] = Child<ParticleSystem>(go.transform, "particle " + i);
			}
			core.cashStore = store;

			bool left = false;
			core.ShowCashStore(null, () => left = true);
			Assert.True(go.activeSelf);
			var small = store.content.transform.GetChild(0).GetComponent<CashProduct>();
			Assert.Equal("cash_small", small.sku.productID);
			Assert.Equal(Constants.PaymentModel.Gold, small.bundle.paymentModel);

			small.OnClick();
			Assert.True(store.attemptingPurchase);
			Assert.True(Host.RunUntil(() => !store.attemptingPurchase, 20), Trace());
			Assert.Contains("\"bundleId\":\"cash_small\"", server.Last("buy bundle"));
			Assert.False(store.canvasGroup.interactable);

			Assert.True(Host.RunUntil(() => !store.mainAnimator.GetBool("show"), 60), Trace());
			store.OnAnimationHide();
			Assert.True(left);
			Assert.False(go.activeSelf);
		}

		static GachaButton GachaTier(Transform parent, string name) {
			var button = Child<GachaButton>(parent, name);
			button._spinsLabel = Child<Text>(button.transform, "spins");
			button._fragmentsLabel = Child<Text>(button.transform, "fragments");
			button._selectedBackground = new GameObject("selected");
			button._unselectedBackground = new GameObject("unselected");
			button._mainAnimator = button.gameObject.AddComponent<Animator>();
			return button;
		}

		static Button AnimatedButton(Transform parent, string name) {
			var button = Child<Button>(parent, name);
			button.gameObject.AddComponent<Animator>();
			return button;
		}

		// Job 9: a spin on a held token goes to the server with the briefcase brought up, and
		// the prizes the server reports are tallied and reported as a free spin.
		[Fact]
		public void GachaSpinsOnAHeldToken() {
			var server = new Server();
			server.held.Add("play gacha");
			var screens = new Dictionary<string, Action<GameObject>> {
				{ "gacha_store", root => {
					var gacha = root.AddComponent<GachaStore>();
					gacha.mainAnimator = root.AddComponent<Animator>();
					gacha.mrThumb = Child<Animator>(root.transform, "mr thumb").gameObject.AddComponent<MrThumb>();
					gacha._selectedPriceCash = new GameObject("cash price");
					gacha._selectedPriceGold = new GameObject("gold price");
					gacha.selectedCashPrice = Child<Text>(root.transform, "cash price text");
					gacha.selectedGoldPrice = Child<Text>(root.transform, "gold price text");
					gacha.freePrice = new GameObject("free");
					gacha.purchaseButton = AnimatedButton(root.transform, "purchase");
					gacha.openButton = AnimatedButton(root.transform, "open");
					gacha.doneButton = AnimatedButton(root.transform, "done");
					gacha._bronzeGacha = GachaTier(root.transform, "bronze");
					gacha._silverGacha = GachaTier(root.transform, "silver");
					gacha._goldGacha = GachaTier(root.transform, "gold");
					gacha._promoCard = Child<Image>(root.transform, "promo");
					gacha._endGachaRoot = AnimatedButton(root.transform, "end").gameObject;
					var results = new GameObject("results");
					results.transform.SetParent(root.transform, false);
					results.SetActive(false);
					gacha._results = results.AddComponent<GachaResults>();
				} },
			};
			var director = BootFrontEnd(server, ",\"token_5\":{\"productId\":\"token_bronze\",\"amount\":1}", screens);
			var defs = director._feDefinition;

			director.currentScreen.eventListener.OnEvent(Noteable.EnterGachaStore);
			Assert.True(Host.RunUntil(() => director.feState == defs._gacha_store, 60), Trace());
			var gachaStore = Assert.IsType<GachaStore>(director.currentScreen);
			Assert.True(gachaStore.freePrice.activeSelf);
			Assert.True(gachaStore._bronzeGacha._selectedBackground.activeSelf);

			gachaStore.OnClickPurchase();
			Assert.True(Host.RunUntil(() => server.Last("play gacha") != null, 20), Trace());
			Assert.Contains("\"tokenId\":\"token_bronze\"", server.Last("play gacha"));
			Assert.True(director._gachaBriefcase._apparatus.activeSelf);

			server.Answer("play gacha", "{\"_custom\":{\"rewards\":{\"b_mask_2\":{\"count\":2}}}}");
			Assert.True(Host.RunUntil(() => DDNA.Instance.RecordedEvents.Exists(e => e.Name == "gachaDone"), 20), Trace());
			var done = DDNA.Instance.RecordedEvents.FindLast(e => e.Name == "gachaDone");
			Assert.Equal("token_bronze", done.Parameters["tokenID"]);
			Assert.Equal(0, Convert.ToInt32(done.Parameters["goldCost"]));
			Assert.Equal(0, Convert.ToInt32(done.Parameters["cashCost"]));
			// One mask per bundle, two bundles reported.
			Assert.Equal(2, Convert.ToInt32(done.Parameters["mask_2"]));
		}

		// Job 25: after a round the front end boots into the end of round, which resolves the
		// round's players with the server; a player who quit goes straight on to the vault with
		// the round's results handed on.
		[Fact]
		public void EndOfRoundResolvesThenReturnsToTheVault() {
			var server = new Server();
			server.held.Add("resolve eor");
			var screens = new Dictionary<string, Action<GameObject>> {
				{ "end_of_round", root => {
					root.AddComponent<Animator>();
					Wired(root.AddComponent<EOR>());
				} },
			};
			// The round's roster as the match leaves it: the player sniping (and quitting), two
			// bots.
			var meta = StartServices(server);
			StartProfile(meta, server);
			GamePlayer.players = new List<GamePlayer> {
				new GamePlayer(MatchPersona.GetLocalPersona(GameRole.Sniper), 0, GamePlayerWho.You) { didQuit = true },
				new GamePlayer(new MatchPersona { name = "BOT_1", role = GameRole.Thief, gearMods = new List<string>() }, 1, GamePlayerWho.AI) { endState = GamePlayerEndState.Escaped, playTime = 80f },
				new GamePlayer(new MatchPersona { name = "BOT_2", role = GameRole.Thief, gearMods = new List<string>() }, 2, GamePlayerWho.AI) { endState = GamePlayerEndState.Killed },
			};
			var director = BootFrontEnd(server, "", screens, Noteable.SnipingRecapMenu, meta);
			var defs = director._feDefinition;
			Assert.Same(defs._endOfRound, director.feState);
			Assert.IsType<EOR>(director.currentScreen);

			Assert.True(Host.RunUntil(() => server.Last("resolve eor") != null, 20), Trace());
			string request = server.Last("resolve eor");
			Assert.Contains("\"publicId\":\"1001\"", request);
			Assert.Contains("\"didQuit\":1", request);
			Assert.Contains("\"endState\":\"Killed\"", request);

			server.Answer("resolve eor", "{\"_custom\":{\"xpChange\":40,\"customerChange\":3,\"sniperRewards\":{\"playerId\":\"1001\",\"xp\":40,\"customers\":3,\"thievesContained\":1}}}");
			Assert.True(Host.RunUntil(() => director.feState == defs._enterVault, 60), Trace());
			Assert.True(EnterVault.isEOR);
			Assert.Equal(40, EnterVault.lastRoundData.xpChange);
			Assert.Equal(3, EnterVault.lastRoundData.customerChange);
			Assert.Equal(1, EnterVault.lastRoundData.sniperRewards.thievesContained);
			var claimed = DDNA.Instance.RecordedEvents.FindLast(e => e.Name == "claimRoundReward");
			Assert.Equal(40, Convert.ToInt32(claimed.Parameters["xpChange"]));
		}

		// Job 18: the clan browser lists the server's page of clans; picking one the player may
		// join and joining it starts with the server's check that the clan has room.
		[Fact]
		public void ClanBrowserJoinsAPickedClan() {
			var server = new Server();
			server.held.Add("get clans by age");
			var screens = new Dictionary<string, Action<GameObject>> {
				{ "clan_join", root => {
					var clans = root.AddComponent<ClanJoin>();
					clans.mainAnimator = root.AddComponent<Animator>();
					clans.conversationText = Child<TalkyText>(root.transform, "conversation text");
					clans.clanContent = new GameObject("clan rows");
					clans.clanContent.transform.SetParent(root.transform, false);
					for (int i = 0; i < 2; i++) {
						var row = Wired(Child<JoinClanRow>(clans.clanContent.transform, "row " + i));
						row.gameObject.AddComponent<ClickableDuration>();
					}
					Wired(clans);
				} },
			};
			var director = BootFrontEnd(server, "", screens);
			var defs = director._feDefinition;

			director.currentScreen.eventListener.OnEvent(Noteable.RequestClans);
			Assert.True(Host.RunUntil(() => director.feState == defs._clanJoin, 60), Trace());
			var screen = Assert.IsType<ClanJoin>(director.currentScreen);
			Assert.True(Host.RunUntil(() => server.Last("get clans by age") != null, 20), Trace());
			Assert.Contains("\"maxResults\":2", server.Last("get clans by age"));
			Assert.True(screen.gettingClans.activeSelf);

			server.Answer("get clans by age", "{\"_custom\":{\"totalClans\":1,\"clanList\":[{\"clanID\":\"c9\",\"numMembers\":\"3\",\"date\":\"0\"," +
				"\"profile\":{\"p\":{\"name\":\"Crew\",\"tag\":\"CRW\",\"min_level\":\"1\",\"description\":\"We rob.\"}}}]}}");
			Assert.True(Host.RunUntil(() => !screen.gettingClans.activeSelf, 20), Trace());
			var rows = screen.clanContent.transform;
			var crew = rows.GetChild(0).GetComponent<JoinClanRow>();
			Assert.Equal("Crew", crew.clanName.text);
			Assert.False(rows.GetChild(1).gameObject.activeSelf);

			Host.Step();
			crew.GetComponent<ClickableDuration>().OnClick(0.1f);
			Assert.True(crew.isSelected);
			Assert.True(screen.joinButton.interactable);
			Assert.Equal("Crew", screen.conversationSalutation.text);

			screen.OnJoin();
			Assert.True(Host.RunUntil(() => server.Last("check full") != null, 20), Trace());
			Assert.Contains("\"clanID\":\"c9\"", server.Last("check full"));
		}
	}
}
