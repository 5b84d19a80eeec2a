using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.Services;

namespace Game.Tests {
	/// <summary>
	/// A match as the game gets to one: the signed-in player matched by the server with bots,
	/// the loading splash, the role's HUD scene and the level scene loaded, and the level's match
	/// controller taking the players from the room through the intro into play.
	/// </summary>
	static class Match {
		static readonly string[] Bones = {
			"Hips", "LeftUpperLeg", "LeftLowerLeg", "RightUpperLeg", "RightLowerLeg", "Chest",
			"LeftUpperArm", "LeftLowerArm", "RightUpperArm", "RightLowerArm", "Head", "RightHand", "LeftHand",
		};

		static Material Textured() {
			return new Material((Shader)null) { mainTexture = new Texture2D(1, 1) };
		}

		/// <summary>
		/// What the asset bundle holds for a match: the audio, the game assets, the thief avatar
		/// with its bag and mask, the sniper player and bot, the trap and the decoy balloon.
		/// </summary>
		static void RegisterAssets() {
			RegisterAudio(ScriptableObject.CreateInstance<MusicList>());
			Host.RegisterResource("GameAssets", () => {
				var a = ScriptableObject.CreateInstance<GameAssets>();
				a.heatmapMaterial = Textured();
				a.frozenThiefMaterial = Textured();
				a.physicProperties = new[] { ScriptableObject.CreateInstance<PhysicProperties>() };
				a.burglarAlarmPrefab = new GameObject("alarm");
				a.gameOverSignalPrefab = new GameObject("game over signal");
				a.gameOverSignalPrefab.AddComponent<Scriptable>();
				a.potionPrefab = new GameObject("potion");
				a.stunHitFxPrefab = new GameObject("stun");
				a.buttonPrefab = new GameObject("button");
				var money = new GameObject("dropped_money");
				money.AddComponent<Pickup>();
				a.droppedMoneyPrefab = money;
				var marker = new GameObject("cover marker");
				a.coverMarkerPrefab = marker.AddComponent<CoverMarker>();
				a.coverMarkerPrefab.threeDeeMarker = marker.AddComponent<ThreeDeeMarker>();
				return a;
			});
			Host.RegisterResource("mask_fox", () => {
				var m = ScriptableObject.CreateInstance<MaskAsset>();
				m._mesh = new Mesh();
				m._baseMaterial = Textured();
				m._texture = new Texture2D(1, 1);
				return m;
			});
			Host.RegisterResource("bag_basic", () => {
				var go = new GameObject("bag");
				go.AddComponent<Rigidbody>();
				go.AddComponent<CharacterJoint>();
				var bag = go.AddComponent<ThiefBag>();
				bag._collider = go.AddComponent<SphereCollider>();
				bag._renderer = go.AddComponent<MeshRenderer>();
				bag._renderer.sharedMaterial = Textured();
				bag._moneyDrip = Child<ParticleSystem>(go.transform, "drip");
				return go;
			});
			Host.RegisterResource("avatar_rook", () => {
				var go = new GameObject("thief");
				var bones = new Dictionary<string, Transform>();
				foreach (string name in Bones)
					bones[name] = Child<Transform>(go.transform, name);
				go.AddComponent<Rigidbody>().isKinematic = true;
				var body = go.AddComponent<SphereCollider>();
				go.AddComponent<Animator>();
				go.AddComponent<NavMeshAgent>();
				go.AddComponent<PhotonView>();
				var skin = go.AddComponent<MeshRenderer>();
				skin.sharedMaterial = Textured();
				var detonator = go.AddComponent<BombDetonator>();
				var t = go.AddComponent<Thief>();
				t.ragdoll = new Ragdoll();
				t.colliders = new List<Thief.CollidingPart> { new Thief.CollidingPart { collider = body } };
				t.bagAttachmentBone = bones["Chest"];
				t.hipBone = t.referenceBone = bones["Hips"];
				t.headBone = t.damageBone = bones["Head"];
				t.characterRenderer = skin;
				t.detonator = detonator;
				detonator.thief = t;
				detonator.target = bones["Chest"];
				t.dodgeRandom = new WeightedDecayRandom();
				t.dodgeRandom.SetDefaultWeights(2);
				return go;
			});
			Host.RegisterResource("SniperBot", () => {
				var go = new GameObject("sniper bot");
				go.AddComponent<PhotonView>();
				var bot = go.AddComponent<SniperBot>();
				bot.laser = go.AddComponent<LineRenderer>();
				bot.observedTransform = go.transform;
				bot.shootNode = go.transform;
				return go;
			});
			Host.RegisterResource("SniperPlayer", () => {
				var go = new GameObject("sniper");
				go.AddComponent<PhotonView>();
				var sniper = go.AddComponent<SniperPlayer>();
				sniper.laser = go.AddComponent<LineRenderer>();
				sniper.yawTransform = Child<Transform>(go.transform, "yaw");
				sniper.observedTransform = sniper.cameraMount = Child<Transform>(sniper.yawTransform, "pitch");
				sniper.trapPlacementRing = new GameObject("ring");
				return go;
			});
			Host.RegisterResource("defaultTrapPlacement", () => new GameObject("trap placement"));
			Host.RegisterResource("decoy", () => {
				var go = new GameObject("decoy");
				go.AddComponent<PhotonView>();
				go.AddComponent<Rigidbody>();
				var decoy = go.AddComponent<Decoy>();
				decoy.health = 100;
				decoy.balloon = Child<MeshRenderer>(go.transform, "balloon");
				decoy.balloon.gameObject.AddComponent<SphereCollider>();
				decoy.balloon.gameObject.AddComponent<Rigidbody>();
				decoy.springJoint = go.AddComponent<SpringJoint>();
				decoy.line = go.AddComponent<LineRenderer>();
				decoy.balloonAITarget = decoy.balloon.gameObject;
				return go;
			});
			Host.RegisterResource("gadget_trap", () => {
				var go = new GameObject("trap");
				var trap = go.AddComponent<SniperTrap>();
				trap.renderables = new MeshRenderer[0];
				trap.triggerDelay = 0;
				trap.areaEffect = go.AddComponent<AreaEffect>();
				trap.areaTrigger = go.AddComponent<AreaTrigger>();
				trap.areaTrigger.collider = go.AddComponent<SphereCollider>();
				trap.areaTrigger.listener = trap;
				return go;
			});
		}

		static CoverPoint Cover(Transform level, string name, CoverType type, int id, Vector3 at) {
			var cp = Child<CoverPoint>(level, name);
			cp.transform.position = at;
			cp.type = type;
			cp.coverID = id;
			cp.GroundPosition = at;
			cp.destinations = new CoverPoint[0];
			return cp;
		}

		/// <summary>
		/// The level scene: the match controller with its camera and fader, the sniper's spawn
		/// point and four thief starts: the first leads to one cover and on to the exit, the
		/// others to a long way of covers to it.
		/// </summary>
		static void BuildLevel() {
			var level = new GameObject("level");
			level.SetActive(false);
			level.AddComponent<PhotonView>();
			var gc = level.AddComponent<GameController>();
			var camera = Child<GameCamera>(level.transform, "game camera");
			camera.mainCamera = Child<Camera>(camera.transform, "main");
			camera.overlayCamera = Child<Camera>(camera.transform, "overlay");
			camera.gameObject.AddComponent<Camera>();
			camera.screenFader = camera.gameObject.AddComponent<ScreenFader>();
			camera.screenFader._receiver = camera.mainCamera;
			camera.screenFader._overlay = camera.overlayCamera;
			camera.screenFader._fadeShader = new Shader();
			gc.gameCamera = camera;
			gc.scriptedObjects = new Scriptable[0];
			gc.destinationMarker = new GameObject("destination");
			gc.sniperSpawnPoint = Child<Transform>(level.transform, "sniper spawn");
			gc.sniperSpawnPoint.position = new Vector3(0, 10, -30);

			var exit = Cover(level.transform, "exit", CoverType.FinalDestination, 1, new Vector3(0, 0, 150));
			var middle = Cover(level.transform, "middle", CoverType.Normal, 2, new Vector3(0, 0, 10));
			middle.destinations = new[] { exit };
			var way = exit;
			for (int i = 0; i < 12; i++) {
				var cp = Cover(level.transform, "way " + i, CoverType.Normal, 20 + i, new Vector3(10, 0, 140 - 10 * i));
				cp.destinations = new[] { way };
				way = cp;
			}
			var starts = new Transform[4];
			for (int i = 0; i < 4; i++) {
				var start = Cover(level.transform, "start " + i, CoverType.Start, 10 + i, new Vector3(2 * i, 0, 0));
				start.destinations = new[] { i == 0 ? middle : way };
				starts[i] = start.transform;
			}
			gc.thiefSpawnPoints = starts;
			level.SetActive(true);
		}

		/// <summary>
		/// The thief's HUD scene: the HUD and a gadget button. HUD scenes are saved with their
		/// roots inactive (the match turns them on).
		/// </summary>
		static void BuildThiefHUD() {
			var hud = new GameObject("thief hud");
			hud.SetActive(false);
			hud.AddComponent<DALBEVEL.ThiefHUD>();
			GadgetButton(hud.transform);
		}

		static GadgetBtn GadgetButton(Transform parent) {
			var button = Child<GadgetBtn>(parent, "gadget");
			button.count = Child<Text>(button.transform, "count");
			button.image = Child<Image>(button.transform, "image");
			button.counterBG = new GameObject("counter");
			button.cooldown = Child<Image>(button.transform, "cooldown");
			button.activeText = new GameObject("active");
			button.lockedIcon = new GameObject("locked");
			button.requiredLevel = Child<Text>(button.transform, "level");
			button.qualityBadge = Child<Image>(button.transform, "badge");
			button.mainAnimator = button.gameObject.AddComponent<Animator>();
			button.selectedSpot = button.gameObject.AddComponent<UISpotEffectOnCue>();
			button.selfToggleGroup = new GadgetBtn[0];
			return button;
		}

		/// <summary>The sniper's HUD scene (inactive): the scope, the fire button and three gadget buttons.</summary>
		static void BuildSniperHUD() {
			var hud = new GameObject("sniper hud");
			hud.SetActive(false);
			var ui = hud.AddComponent<SniperUI>();
			ui.renderMesh = new GameObject("scope mesh");
			ui.sniperUICam = Child<Camera>(hud.transform, "ui camera");
			ui.sniperScopeRender = Child<MeshRenderer>(hud.transform, "scope");
			ui.sniperScopeRender.material = new Material((Shader)null) { mainTexture = new RenderTexture(64, 64, 16) };
			ui.scopedUI = new GameObject("scoped");
			ui.thermalOverlay = new GameObject("thermal");
			ui.ammoIcons = new GameObject[8];
			for (int i = 0; i < ui.ammoIcons.Length; i++)
				ui.ammoIcons[i] = new GameObject("round " + i);
			ui.calloutRoot = hud.transform;
			var callout = Child<FollowObject>(hud.transform, "decoy callout");
			callout.gameObject.SetActive(false);
			ui.calloutTemplates = new[] { callout };
			var fire = Child<FireBtn>(hud.transform, "fire");
			fire.sniperUI = ui;
			fire.fireAnimator = fire.gameObject.AddComponent<Animator>();
			fire.ammoAnimator = Child<Animator>(fire.transform, "ammo");
			fire.ammoEventProxy = fire.ammoAnimator.gameObject.AddComponent<DALBEVEL.EventProxy>();
			fire.fireImage = fire.gameObject.AddComponent<Image>();
			var buttons = new GadgetBtn[3];
			for (int i = 0; i < 3; i++)
				buttons[i] = GadgetButton(hud.transform);
			foreach (var b in buttons)
				b.selfToggleGroup = buttons;
		}

		static string Persona(string uid, GameRole role, int idx, string gear, string aiDef, string gadgets = "", string mask = "mask_1") {
			return "{\"uid\":\"" + uid + "\",\"name\":\"" + uid + "\",\"kuki\":0,\"role\":" + (int)role + ",\"ai\":1,\"aiDef\":\"" + aiDef +
				"\",\"idx\":" + idx + ",\"avtr\":\"avatar_rook\",\"mask\":\"" + mask + "\",\"gear\":\"" + gear + "\",\"heal\":100,\"stam\":100," +
				"\"adln\":100,\"mony\":1000,\"tghns\":0.5" + gadgets + "}";
		}

		/// <summary>
		/// The signed-in player asks for a match in this role; the server answers with the player
		/// and bots in the other seats (sniperGadgets: the bot sniper's gadget fields, botMask: the
		/// thief bots' mask); the match's scenes load and the match controller plays the intro until
		/// play begins.
		/// </summary>
		internal static GameController Play(GameRole role, string sniperGadgets = "", string botMask = "mask_1") {
			RegisterAssets();
			foreach (var map in Constants.Maps)
				Host.RegisterScene(map.SceneFile, BuildLevel);
			Host.RegisterScene("load_splash", () => new GameObject("splash"));
			Host.RegisterScene("hud_thief", BuildThiefHUD);
			Host.RegisterScene("hud_sniper", BuildSniperHUD);
			var server = Services.server;
			server.held.Add("mm");

			Matchmaking.matchRole = role;
			var mm = new GameObject("matchmaking").AddComponent<Matchmaking>();
			mm.OnPersonaAdded = p => { };
			mm.Initiate();
			Services.Until(() => server.Last("mm") != null, 5);
			// The server gives the player's persona back as the request sent it, with its id and seat.
			string request = server.Last("mm");
			string me = request.Substring(request.IndexOf("\"payload\":{") + 11);
			var personas = new List<string> { "{\"uid\":\"1001\",\"idx\":0," + me.Substring(0, me.Length - 1) };
			for (int i = 1; i < 4; i++)
				personas.Add(Persona("bot" + i, GameRole.Thief, role == GameRole.Thief ? i : i - 1, "bag_basic", "thief_pro", "", botMask));
			if (role == GameRole.Thief)
				personas.Add(Persona("bot4", GameRole.Sniper, -1, "rifle_basic", "sniper_pro", sniperGadgets));
			else
				personas.Add(Persona("bot4", GameRole.Thief, 3, "bag_basic", "thief_pro"));
			server.Answer("mm", "{\"mm\":{\"errCode\":\"OK\",\"res\":[" + string.Join(",", personas) + "]}}");
			Services.Until(() => mm.LoadLevel(), 5);
			Services.Until(() => GameController.instance != null && GameController.instance.state == GameState.Play, 300);
			return GameController.instance;
		}
	}

	[Collection("Host")]
	public class MatchTests {
		/// <summary>A finger on a HUD button (the event that its pointer-down handler gets).</summary>
		static readonly PointerEventData press = new PointerEventData(null);

		// In a match as a thief, the player's thief runs from its start to the first
		// cover, drinks a stamina potion from the HUD's gadget button, and taps the marker of the
		// exit to run out with the bag's money.
		[Fact]
		public void AsAThiefThePlayerUsesAGadgetAndRunsToTheExit() {
			Services.SignIn();
			var gc = Match.Play(GameRole.Thief);
			var player = Assert.IsType<ThiefPlayer>(gc.localThief);
			var thief = player.thief;
			Services.Until(() => player.inCover && player.coverPoint.name == "middle", 300);

			var button = DALBEVEL.ThiefHUD.instance.gameObject.GetComponentInChildren<GadgetBtn>();
			Assert.Equal("2", button.count.text);
			player.stamina = 10f;
			button.OnPointerDown(press);
			Assert.Equal(0, player.prepGadget);
			Services.Until(() => player.prepGadget == -1, 200);
			Host.Step();
			Assert.Equal(player.maxStamina, player.stamina);
			Assert.Equal("1", button.count.text);
			// While the potion cools down a press does nothing.
			button.OnPointerDown(press);
			Assert.Equal(-1, player.prepGadget);

			var exit = GameObject.Find("exit").GetComponent<CoverPoint>();
			Vector2 at = gc.gameCamera.mainCamera.WorldToScreenPoint(exit.coverMarker.transform.position);
			player.HandleTouch(0, TouchPhase.Began, at);
			player.HandleTouch(0, TouchPhase.Ended, at);
			Assert.Same(exit, player.coverPoint);
			Services.Until(() => thief.escaped, 1500);
			Assert.Equal(GamePlayerEndState.Escaped, thief.gamePlayer.endState);
			Assert.Equal(1000, thief.gamePlayer.cash);
			Assert.True(Host.Exceptions.Count == 0, Services.Trace());
		}

		// A disguise from the HUD is worn for its row's duration, then ends by itself.
		[Fact]
		public void ADisguiseLastsItsDurationThenEnds() {
			Services.Connect();
			Services.LoadPlayer(",\"mask\":1,\"thief_gadget_1\":5", ",\"gadget_5\":{\"productId\":\"gadget_disguise\",\"amount\":1}");
			var player = Assert.IsType<ThiefPlayer>(Match.Play(GameRole.Thief).localThief);
			Services.Until(() => player.inCover, 300);

			DALBEVEL.ThiefHUD.instance.gameObject.GetComponentInChildren<GadgetBtn>().OnPointerDown(press);
			Services.Until(() => player.inDisguise, 200);
			float since = Time.time;
			Services.Until(() => !player.inDisguise, 400);
			Assert.Equal(Constants.FindGadget("gadget_disguise").duration, Time.time - since, 0);
			Assert.Equal(-1, player.thief.disguiseIndex);
			Assert.True(Host.Exceptions.Count == 0, Services.Trace());
		}

		static void Touch(SniperPlayer sniper, TouchPhase phase, Vector2 at) {
			var state = new TouchState();
			state.AddTouch(new TouchInfo { fingerId = 0, phase = phase, position = at });
			sniper.HandleTouch(state, 0);
		}

		// In a match as the sniper, the HUD is handed to the player's sniper; a drag turns
		// the scope, the fire button fires round after round until the clip is empty and the rifle
		// reloads, and the HUD's scope gadget puts its mod on the rifle and the thermal view on
		// for its time.
		[Fact]
		public void AsTheSniperThePlayerAimsFiresReloadsAndUsesTheScope() {
			Services.SignIn();
			var gc = Match.Play(GameRole.Sniper);
			var sniper = gc.localSniper;
			var ui = SniperUI.instance;
			Assert.Same(ui, sniper.sniperUI);
			Assert.True(ui.showingScopedUI);
			Assert.Equal(5, sniper.ammoCount);

			Quaternion before = sniper.yawTransform.localRotation;
			Touch(sniper, TouchPhase.Began, new Vector2(100, 300));
			Touch(sniper, TouchPhase.Moved, new Vector2(160, 300));
			Host.Step();
			Assert.NotEqual(before, sniper.yawTransform.localRotation);
			Touch(sniper, TouchPhase.Ended, new Vector2(160, 300));

			var fire = ui.fireBtn;
			for (int shot = 1; shot <= 5; shot++) {
				Services.Until(() => sniper.canFire && !sniper.firing, 60);
				fire.OnPointerDown(press);
				Assert.Equal(5 - shot, sniper.ammoCount);
				Assert.Equal(shot, sniper.totalShotsFired);
			}
			Assert.True(sniper.reloading);
			Services.Until(() => !ui.ammoIcons[0].activeSelf, 90);
			// While the rifle reloads the fire button does nothing.
			fire.OnPointerDown(press);
			Assert.Equal(5, sniper.totalShotsFired);
			Assert.True(sniper.reloading);
			Services.Until(() => !sniper.reloading, 120);
			Assert.Equal(5, sniper.ammoCount);
			Assert.Equal(1, sniper.gamePlayer.reloads);
			Services.Until(() => ui.ammoIcons[4].activeSelf, 10);

			var scope = ui.gadgetButtons[Shooter.kScopeSlot];
			float zoom = sniper.rifle.zoom;
			scope.OnPointerDown(press);
			Assert.True(sniper.gadgetWheel.slots[Shooter.kScopeSlot].isActive);
			Assert.True(ui.thermalOverlay.activeSelf);
			Assert.True(sniper.rifle.zoom > zoom);
			Services.Until(() => !sniper.gadgetWheel.slots[Shooter.kScopeSlot].isActive, 300);
			Assert.Equal(1, sniper.gadgetWheel.slots[Shooter.kScopeSlot].numRemaining);
			Assert.False(ui.thermalOverlay.activeSelf);
			Assert.Equal(zoom, sniper.rifle.zoom);
			Assert.True(Host.Exceptions.Count == 0, Services.Trace());
		}

		// Bots fill the other seats: the thief bots run from cover to cover to the exit
		// and escape with their bags' money; the sniper bot, with no thief in its sights, looks
		// over the covers and squeezes its scope, which puts the scope's mod on its rifle. The bots
		// wear a mask this client's tables lack, so they go without one.
		[Fact]
		public void BotThievesRunToTheExitWhileTheSniperBotWatchesAndScopes() {
			Services.SignIn();
			var gc = Match.Play(GameRole.Thief, ",\"gid0\":\"gadget_scope\",\"gdc0\":2", "mask_2");
			var sniper = Assert.IsType<SniperBot>(gc.sniper);
			var bots = gc.thieves.FindAll(t => t.controller is ThiefBot);
			Assert.Equal(3, bots.Count);
			float zoom = sniper.rifle.zoom;

			Services.Until(() => sniper.gadgetWheel.slots[0].isActive, 600);
			Assert.True(sniper.rifle.zoom > zoom);
			Assert.NotEqual(Quaternion.identity, sniper.observedTransform.rotation);
			Services.Until(() => bots.TrueForAll(t => t.escaped), 3000);
			Assert.Equal(3, gc.thievesEscaped);
			Assert.All(bots, t => Assert.Equal(GamePlayerEndState.Escaped, t.gamePlayer.endState));
			Assert.Equal(3000, gc.totalStolenMoney);
			Assert.True(Host.Exceptions.Count == 0, Services.Trace());
		}

		static Thief BotOnTheLongWay(GameController gc, int index) {
			return gc.thieves.Find(t => t.gamePlayer.persona.index == index);
		}

		// The sniper's trap round: the trap button arms it and the fire button sends it; where the
		// round lands (the shot's landing, on every client) a trap is laid under the shot's net ID
		// and the use is spent; the thief who steps in is frozen for the effect's time.
		[Fact]
		public void ATrapRoundLaysATrapThatFreezesTheThiefWhoStepsIn() {
			Services.SignIn();
			var gc = Match.Play(GameRole.Sniper);
			var sniper = gc.localSniper;
			var ui = SniperUI.instance;
			var slot = sniper.gadgetWheel.slots[Shooter.kTrapSlot];
			ui.gadgetButtons[Shooter.kTrapSlot].OnPointerDown(press);
			Assert.NotNull(sniper.trapPlacementObject);
			ui.fireBtn.OnPointerDown(press);
			Assert.Null(sniper.trapPlacementObject);

			var thief = BotOnTheLongWay(gc, 1);
			short netID = gc.AllocNetID();
			sniper.DamageFx(thief.transform.position + Vector3.right, Vector3.up, 0, Shooter.kTrapSlot, netID);
			var trap = Assert.Single(SignalGrid.List<SniperTrap>());
			Assert.Equal(netID, trap.netID);
			Assert.True(trap.isActive);
			Assert.Equal(1, slot.numRemaining);

			trap.areaTrigger.gameObject.SendMessage("OnTriggerEnter", thief.GetComponent<SphereCollider>());
			Host.Step();
			Assert.False(trap.isActive);
			Assert.True(thief.isFrozen);
			Assert.Equal(1, thief.gamePlayer.trapsTriggered);
			Services.Until(() => !thief.isFrozen, 200);
			Assert.True(thief.inGame);
		}

		// A thief's decoy balloon shows as a callout on the sniper's scope; shot down it counts for
		// the sniper, by its quality, and its callout goes with it.
		[Fact]
		public void AShotDownDecoyCountsForTheSniperAndLeavesTheScope() {
			Services.SignIn();
			var gc = Match.Play(GameRole.Sniper);
			var ui = SniperUI.instance;
			var decoy = gc.SpawnInScene("decoy", new Vector3(0, 2, 10), Quaternion.identity, 5f, (int)Constants.CommodityQuality.Gold).GetComponent<Decoy>();
			var callout = Assert.Single(ui.calloutRoot.GetComponentsInChildren<FollowObject>());
			Assert.Same(decoy.balloon.gameObject, callout.toFollow);

			decoy.OnTakeDamage(DamageType.Bullet, 100, Vector4.zero);
			Assert.False(decoy.balloon.enabled);
			Assert.Equal(1, gc.localSniper.gamePlayer.decoysShotDown);
			Assert.Equal(1, gc.localSniper.gamePlayer.destroyed[Constants.CommodityQuality.Gold]);
			Services.Until(() => decoy == null, 30);
			Host.Step();
			Assert.Empty(ui.calloutRoot.GetComponentsInChildren<FollowObject>());
		}

		// Shots at a thief: one in the bag loses a share of the money (half the loss with a
		// half-tough bag halves the loss), a bullet takes health, a headshot ends the thief's round and leaves its
		// bag where it fell, for another thief to pick up.
		[Fact]
		public void ShotsCostTheBagMoneyAndAHeadshotLeavesTheBagForAnother() {
			Services.SignIn();
			var gc = Match.Play(GameRole.Thief);
			var victim = BotOnTheLongWay(gc, 1);
			var buddy = BotOnTheLongWay(gc, 2);

			victim.OnTakeDamage(DamageType.BagShot, 0, Vector4.zero);
			Assert.Equal(975, victim.stolenMoney.Value);
			victim.OnTakeDamage(DamageType.Bullet, 30, Vector4.zero);
			Assert.Equal(70, victim.health);

			victim.OnTakeDamage(DamageType.HeadShot, 10000, Vector4.zero);
			Assert.Equal(0, victim.health);
			Assert.False(victim.inGame);
			Assert.Equal(1, gc.thievesDied);
			Assert.Equal(GamePlayerEndState.Headshot, victim.gamePlayer.endState);

			var bag = Assert.Single(SignalGrid.List<Pickup>());
			Assert.Equal(PickupType.Money, bag.type);
			bag.OnAreaTriggerEnter(buddy.gameObject);
			Assert.Equal(1975, buddy.stolenMoney.Value);
			Assert.Empty(SignalGrid.List<Pickup>());
		}
	}
}
