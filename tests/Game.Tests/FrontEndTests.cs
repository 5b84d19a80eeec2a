using System;
using System.Collections.Generic;
using System.Reflection;
using Brameren;
using DALBEVEL;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Services;

namespace Game.Tests {
	/// <summary>
	/// Set-up shared by the front-end tests, on top of Services: the front end's services and player,
	/// the "fecore" scene, the scene wiring of a screen, and the front end booted by its Director.
	/// </summary>
	static class FrontEnd {
		/// <summary>
		/// The services object as the boot has it (Services.Connect) with the Facebook and Google
		/// Play helpers and analytics besides, then the player as Services.LoadPlayer leaves it, mask
		/// 3 on; sections adds payload sections ("name":{...}, comma first), profile fields of the
		/// profile's section (comma first); core starts the front end's core.
		/// </summary>
		internal static PlayerProfile Start(string sections = "", bool core = true, string profile = "") {
			Connect((meta, user) => {
				// The platform's app store prices the game's two gold packs.
				Billing.AppStore.ResetForTests();
				Billing.AppStore.ListProductForTests("com.galrenix.svt.gold_small", "$0.99", 0.99f, "USD");
				Billing.AppStore.ListProductForTests("com.galrenix.svt.gold_large", "$4.99", 4.99f, "USD");
				(meta.facebook = meta.gameObject.AddComponent<FacebookHelper>()).userData = user;
				(meta.googlePlayServices = meta.gameObject.AddComponent<GooglePlayServicesHelper>()).UserData = user;
				meta.gameObject.AddComponent<MetaAnalytics>();
			});
			var player = LoadPlayer(",\"mask\":3" + profile, sections);
			if (core)
				StartCore(true);
			return player;
		}

		/// <summary>A saved plain class of the project's own.</summary>
		static bool IsPlain(Type t) {
			return t.IsClass && t.IsDefined(typeof(SerializableAttribute)) && !typeof(UnityEngine.Object).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null
				&& t.Assembly == typeof(Director).Assembly && !(t.Namespace ?? "").StartsWith("UnityEngine");
		}

		static bool IsSingleton(Type t) {
			var p = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
			return p != null && p.PropertyType == t;
		}

		/// <summary>
		/// The scene's wiring of a component, as its prefab holds it: each unset field that the
		/// scene saves (public, or marked SerializeField) gets its own child object (a game object, a
		/// transform, a component of the field's type, the project's own wired in turn a few levels
		/// down; the project's and a button with an animator), a saved plain class its fields the
		/// same way, and an unset list an empty one. The game's singletons are left to their own
		/// scenes.
		/// </summary>
		internal static T Wire<T>(T component, int depth = 3) where T : Component {
			WireFields(component, component.transform, depth);
			return component;
		}

		static void WireFields(object target, Transform parent, int depth) {
			foreach (var f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
				if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(HideInInspector)))
					continue;
				object value = f.GetValue(target);
				Type t = f.FieldType;
				if (value is UnityEngine.Object o ? (bool)o : value != null) {
					if (depth > 0 && IsPlain(t))
						WireFields(value, parent, depth - 1);
				} else if (t == typeof(GameObject)) {
					f.SetValue(target, Child(parent, f.Name));
				} else if (t == typeof(Transform)) {
					f.SetValue(target, Child(parent, f.Name).transform);
				} else if (typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && !IsSingleton(t)) {
					var c = Child(parent, f.Name).AddComponent(t);
					bool own = c is MonoBehaviour && !(t.Namespace ?? "").StartsWith("UnityEngine");
					if ((c is Button || own) && !c.GetComponent<Animator>())
						c.gameObject.AddComponent<Animator>();
					f.SetValue(target, c);
					if (depth > 0 && own)
						WireFields(c, c.transform, depth - 1);
				} else if (t.IsArray) {
					f.SetValue(target, Array.CreateInstance(t.GetElementType(), 0));
				} else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
					f.SetValue(target, Activator.CreateInstance(t));
				} else if (depth > 0 && IsPlain(t)) {
					object plain = Activator.CreateInstance(t);
					WireFields(plain, parent, depth - 1);
					f.SetValue(target, plain);
				}
			}
		}

		/// <summary>
		/// A screen as its scene holds it: a root saved inactive with an animator and the screen
		/// component, the fields the test sets up, the rest wired, then awake.
		/// </summary>
		internal static T Screen<T>(Action<T> setup = null, GameObject root = null) where T : Component {
			bool wasActive = root == null;
			root = root ?? new GameObject(typeof(T).Name);
			root.SetActive(false);
			if (!root.GetComponent<Animator>())
				root.AddComponent<Animator>();
			var screen = root.AddComponent<T>();
			setup?.Invoke(screen);
			Wire(screen);
			if (wasActive)
				root.SetActive(true);
			return screen;
		}

		/// <summary>
		/// A dialog as the core scene holds it: inactive until shown, its animator off so a hide
		/// completes at once, and its buttons calling back into it.
		/// </summary>
		static ModalDialog Dialog(Transform parent, string name) {
			var go = Child(parent, name);
			go.SetActive(false);
			go.AddComponent<Animator>().enabled = false;
			var dialog = Wire(go.AddComponent<ModalDialog>());
			dialog._buttonAccept.transform.SetParent(dialog._buttons.transform, false);
			dialog._buttonCancel.transform.SetParent(dialog._buttons.transform, false);
			dialog._buttonAccept.onClick.AddListener(dialog.OnAccept);
			dialog._buttonCancel.onClick.AddListener(dialog.OnRefuse);
			dialog._buttonAcceptRoot = dialog._buttonAccept.gameObject;
			dialog._buttonCancelRoot = dialog._buttonCancel.gameObject;
			return dialog;
		}

		/// <summary>Two flights of a currency store, each calling done when it lands.</summary>
		static LinearSpline[] Flights(Transform store, UnityEngine.Events.UnityAction done) {
			var flights = new LinearSpline[2];
			for (int i = 0; i < 2; i++) {
				flights[i] = Child<LinearSpline>(store, "flight");
				flights[i].points = new[] { Child(store, "from").transform, Child(store, "to").transform };
				flights[i].points[1].position = Vector3.one;
				flights[i].time = 0.5f;
				flights[i].onDone = new UnityEngine.Events.UnityEvent();
				flights[i].onDone.AddListener(done);
			}
			return flights;
		}

		/// <summary>
		/// The front end's core as the "fecore" scene holds it: the chat switchboard, the modal dialogs, the spinner with
		/// its variations, notifications, the nav bars and the two currency stores (inactive) with
		/// their product rows and the flights of what is bought.
		/// </summary>
		internal static Core StartCore(bool waitUntilReady) {
			var go = new GameObject("fecore");
			go.SetActive(false);
			go.AddComponent<ChatSwitchboard>();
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
			var bars = Child(go.transform, "nav bars");
			bars.SetActive(false);
			bars.AddComponent<Animator>();
			core._navBars = Wire(bars.AddComponent<NavBars>(), 1);
			bars.SetActive(true);
			core.cashStore = Screen<CashStore>(s => {
				s.content = Child(s.transform, "content");
				Wire(Child<CashProduct>(s.content.transform, "small"));
				Wire(Child<CashProduct>(s.content.transform, "large"));
				s.moneySpline = Flights(s.transform, s.OnMoneyDone);
				s.moneyParticle = new[] { Child<ParticleSystem>(s.transform, "coins"), Child<ParticleSystem>(s.transform, "coins") };
			}, Child(go.transform, "cash store"));
			core.goldStore = Screen<GoldStore>(s => {
				s.products = new[] { Wire(Child<GoldProduct>(s.transform, "small")), Wire(Child<GoldProduct>(s.transform, "large")) };
				s.goldSpline = Flights(s.transform, s.OnGoldDone);
				s.goldParticle = new[] { Child<ParticleSystem>(s.transform, "gold"), Child<ParticleSystem>(s.transform, "gold") };
			}, Child(go.transform, "gold store"));
			go.SetActive(true);
			if (waitUntilReady)
				Until(() => core.ready, 50);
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
		/// What the boot leaves after a round (ejected from it, unless entry says otherwise): the
		/// services and the player's profile (Start, unless the test has started them), the "bank"
		/// scene's Director with its cameras, briefcase and vault thief, the "fecore" scene's core,
		/// and one scene per screen, its root saved inactive: a plain screen unless screens names
		/// how to build it. The Director boots into the state the entry event picks.
		/// </summary>
		internal static Director Boot(Dictionary<string, Action<GameObject>> screens = null, string sections = "", Noteable entry = Noteable.EjectedFromRound, bool started = false, string profile = "") {
			if (!started)
				Start(sections, false, profile);
			Host.RegisterResource("AudioController", () => {
				var audio = new GameObject("AudioController").AddComponent<AudioController>();
				audio.musicList = ScriptableObject.CreateInstance<MusicList>();
				return audio.gameObject;
			});
			Host.RegisterScene("fecore", () => {
				var matchmaking = new GameObject("matchmaking").AddComponent<Matchmaking>();
				StartCore(false)._matchmaking = matchmaking;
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

			Until(() => director.feState != null && !director.isPreloading && director.currentScreen != null, 200);
			return director;
		}

		/// <summary>The flow moves on to the state of this field of the definition, its screen up.</summary>
		internal static T Reach<T>(this Director director, string state) where T : UiScreen {
			var target = (FlowState)typeof(Definition).GetField(state).GetValue(director._feDefinition);
			Until(() => director.feState == target && director.currentScreen is T && !director.isPreloading && director.currentScreen.gameObject.activeInHierarchy, 90);
			Host.Step();
			return (T)director.currentScreen;
		}

		/// <summary>
		/// A tap on the object, as the event system raises it a frame later (its scripts have
		/// started): press, release, click.
		/// </summary>
		internal static void Tap(Component target) {
			Host.Step();
			var clickable = target.GetComponent<ClickableDuration>();
			var e = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
			clickable.OnPointerDown(e);
			clickable.OnPointerUp(e);
			clickable.OnPointerClick(e);
		}

		/// <summary>A scene builder for the Director that puts the screen, wired, on the scene's root.</summary>
		internal static Action<GameObject> Builds<T>(Action<T> setup = null) where T : UiScreen {
			return root => Screen(setup, root);
		}
	}
}
