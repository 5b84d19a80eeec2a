using System.Collections.Generic;
using Brameren;
using UnityEngine;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class MatchTests {
		class Server : Brameren.ServerConnection {
			bool open;
			public override void Connect() { open = true; DoOpen(); }
			public override void Close() { open = false; DoClose(); }
			public override void Send(string message) { }
			public override bool IsOpen() { return open; }
			public override bool IsClosed() { return !open; }
			public override bool IsConnecting() { return false; }
			public override bool IsClosing() { return false; }
			public void Push(string text) { DoMessage(text); }
		}

		static readonly string[] Bones = {
			"Hips", "LeftUpperLeg", "LeftLowerLeg", "RightUpperLeg", "RightLowerLeg", "Chest",
			"LeftUpperArm", "LeftLowerArm", "RightUpperArm", "RightLowerArm", "Head", "RightHand", "LeftHand",
		};

		static Material Textured() {
			return new Material((Shader)null) { mainTexture = new Texture2D(1, 1) };
		}

		/// <summary>
		/// What the level's scenes and the asset bundle hold for a match: the game assets, the
		/// thief avatar, its bag and mask, the sniper bot and the sniper's trap.
		/// </summary>
		static void RegisterAssets() {
			Host.RegisterResource("AudioController", () => {
				var go = new GameObject("AudioController");
				var ac = go.AddComponent<AudioController>();
				ac.musicList = ScriptableObject.CreateInstance<MusicList>();
				ac.foleyBus = new AudioBus { spatialBlend = 1f, minDistance = 2f, maxDistance = 50f };
				return go;
			});
			Host.RegisterResource("GameAssets", () => {
				var a = ScriptableObject.CreateInstance<GameAssets>();
				a.heatmapMaterial = Textured();
				a.frozenThiefMaterial = Textured();
				a.physicProperties = new[] { ScriptableObject.CreateInstance<PhysicProperties>() };
				a.potionPrefab = new GameObject("potion");
				a.buttonPrefab = new GameObject("button");
				var money = new GameObject("dropped_money");
				money.AddComponent<Pickup>();
				a.droppedMoneyPrefab = money;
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
				bag._moneyDrip = new GameObject("drip").AddComponent<ParticleSystem>();
				bag._moneyDrip.transform.SetParent(go.transform, false);
				return go;
			});
			Host.RegisterResource("avatar_rook", () => {
				var go = new GameObject("thief");
				var bones = new Dictionary<string, Transform>();
				foreach (string name in Bones) {
					var b = new GameObject(name).transform;
					b.SetParent(go.transform, false);
					bones[name] = b;
				}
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
				var go = new GameObject("sniper");
				go.AddComponent<PhotonView>();
				var bot = go.AddComponent<SniperBot>();
				bot.laser = go.AddComponent<LineRenderer>();
				bot.observedTransform = go.transform;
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

		/// <summary>
		/// The services and game data, an offline room, and the level's match controller with a
		/// start cover, a cover and an exit (the scene's objects; the controller is kept asleep so
		/// the test runs the match's steps itself). profile: the signed-in player's data as the
		/// server sends it.
		/// </summary>
		static GameController StartMatch(bool profile = false) {
			Host.Reset();
			var server = new Server();
			var services = new GameObject("services");
			services.SetActive(false);
			services.AddComponent<ServerMessenger>().SetConnection(server);
			var meta = services.AddComponent<Meta>();
			foreach (string model in new[] { "tuning", "user", "clan", "houseads", "party" }) {
				var data = services.AddComponent<Dataset>();
				data.model = model;
				if (model == "tuning")
					meta.tuningData = data;
			}
			var bible = services.AddComponent<TextBible>();
			bible.chapters = new[] { "general_text", "gadget_name_text", "gadget_description_text", "masks_name_text" };
			bible._supportedCultures = new[] { "en-GB" };
			services.SetActive(true);
			Host.Step();
			Constants.Load();
			if (profile) {
				meta.FindDataSet("user").uniqueId = "1001";
				new GameObject("profile").AddComponent<PlayerProfile>();
				Host.Step();
				server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"1001\"," +
					"\"profile\":{\"nick\":\"Al\",\"nickChosen\":1,\"enabled\":1,\"xp\":320,\"customers\":120,\"gold\":40,\"cash\":9000," +
						"\"thief_bag\":1,\"mask\":2,\"avatar\":3}," +
					"\"clan\":{}," +
					"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
					"\"gadget_2\":{\"productId\":\"mask_1\",\"amount\":1}," +
					"\"gadget_3\":{\"productId\":\"avatar_rook\",\"amount\":1}}}");
				Assert.True(Host.RunUntil(() => PlayerProfile.initialized, 50));
			}

			RegisterAssets();
			if (!PhotonNetwork.inRoom) {
				PhotonNetwork.offlineMode = true;
				PhotonNetwork.CreateRoom("match", null, null);
			}

			var level = new GameObject("level");
			level.SetActive(false);
			level.AddComponent<PhotonView>();
			var gc = level.AddComponent<GameController>();
			GameController.instance = gc;
			gc.audio = AudioController.FindOrLoad();
			gc.network = NetworkController.FindOrCreate();
			gc.network.handlers.Add(gc);
			gc.leases = new Dictionary<byte, int>();
			gc.pings = new Dictionary<int, GamePing>();
			gc.thieves = new List<Thief>();
			gc.assetCache = new Dictionary<string, GameObject>();
			gc.scriptedObjects = new Scriptable[0];
			ObjectPoolAux.StartPool(gc);
			gc.sniperSpawnPoint = new GameObject("sniper spawn").transform;

			var start = Cover("start", CoverType.Start, 0, new Vector3(0, 0, 0));
			var middle = Cover("middle", CoverType.Normal, 1, new Vector3(0, 0, 10));
			var exit = Cover("exit", CoverType.FinalDestination, 2, new Vector3(0, 0, 20));
			start.destinations = new[] { middle };
			middle.destinations = new[] { exit };
			middle.previous = new[] { start };
			exit.destinations = new CoverPoint[0];
			gc.thiefSpawnPoints = new[] { start.transform, start.transform, start.transform, start.transform };

			GameController.parameters = new GameParameters {
				duration = 150f, staminaDrain = 0.5f, jumpStaminaDrain = 10f, staminaRegen = 5f, walkSpeed = 1f,
				jogSpeed = 1f, sprintSpeed = 1.6f, tipToeSpeed = 0.3f, trapDefuseRange = 2f, bagShotLeak = 1f,
				bagShotLoss = 0.5f, knockoutTime = 1f, knockoutPanicTime = 1f,
			};
			gc.state = GameState.Intro;
			GamePlayer.players.Clear();
			return gc;
		}

		static CoverPoint Cover(string name, CoverType type, int id, Vector3 at) {
			var go = new GameObject(name);
			go.transform.position = at;
			var cp = go.AddComponent<CoverPoint>();
			cp.type = type;
			cp.coverID = id;
			cp.GroundPosition = at;
			cp.destinations = new CoverPoint[0];
			return cp;
		}

		static MatchPersona ThiefPersona(int index) {
			return new MatchPersona {
				name = "thief" + index, role = GameRole.Thief, index = index, avatarID = "avatar_rook", maskID = "mask_1",
				gearID = "bag_basic", health = 100, stamina = 100, maxAdrenaline = 100f, stolenMoney = 1000, bagToughness = 0.5f,
			};
		}

		/// <summary>
		/// A thief joins as the match spawns it (GameController.SpawnThief): the avatar made in
		/// the room for its player, then a frame for it to start and take its controller.
		/// </summary>
		static Thief SpawnThief(GameController gc, MatchPersona persona, int playerID, GamePlayerWho who) {
			var player = new GamePlayer(persona, playerID, who);
			GamePlayer.players.Add(player);
			var go = gc.SpawnInScene(Constants.FindAvatar(persona.avatarID).prefab, gc.thiefSpawnPoints[0].position, Quaternion.identity, playerID);
			if (playerID >= 0)
				go.GetComponent<PhotonView>().TransferOwnership(playerID);
			Host.Run(2);
			var thief = go.GetComponent<Thief>();
			Assert.NotNull(thief.controller);
			return thief;
		}

		[Fact]
		public void ABotThiefRunsCoverToCoverToTheExitAndEscapesWithItsMoney() {
			var gc = StartMatch();
			var bot = SpawnThief(gc, ThiefPersona(0), -2, GamePlayerWho.AI);
			Assert.IsType<ThiefBot>(bot.controller);

			// The intro sends every thief to the first cover from its start; then play begins.
			gc.StartThiefIntro();
			gc.state = GameState.Play;

			Assert.True(Host.RunUntil(() => bot.escaped, 900));
			Assert.Equal(CoverType.FinalDestination, bot.controller.coverPoint.type);
			Assert.False(bot.inGame);
			Assert.Equal(1, gc.thievesEscaped);
			Assert.Equal(GameController.kNominalThiefCount - 1, gc.inGameThiefCount);
			var player = bot.gamePlayer;
			Assert.Equal(GamePlayerEndState.Escaped, player.endState);
			Assert.Equal(1000, player.cash);
			Assert.Equal(1000, gc.totalStolenMoney);
		}

		/// <summary>
		/// A gadget button of the thief's HUD, showing the gadget in the given slot.
		/// </summary>
		static GadgetBtn GadgetButton(GadgetSlot slot, int index) {
			var go = new GameObject("gadget button");
			go.SetActive(false);
			var button = go.AddComponent<GadgetBtn>();
			button.count = new GameObject("count").AddComponent<UnityEngine.UI.Text>();
			button.cooldown = new GameObject("cooldown").AddComponent<UnityEngine.UI.Image>();
			button.activeText = new GameObject("active");
			button.mainAnimator = go.AddComponent<Animator>();
			button.gadget = slot;
			button.gadgetIndex = index;
			go.SetActive(true);
			Host.Step();
			return button;
		}

		[Fact]
		public void APlayersGadgetFiresAfterItsPreparationThenCoolsDownAndRunsOut() {
			var gc = StartMatch(profile: true);
			var persona = ThiefPersona(0);
			persona.gadgetID0 = "gadget_stamina";
			persona.gadgetCount0 = 2;
			var thief = SpawnThief(gc, persona, PhotonNetwork.player.ID, GamePlayerWho.You);
			var player = Assert.IsType<ThiefPlayer>(thief.controller);
			Assert.Same(player, gc.localThief);
			gc.state = GameState.Play;
			var slot = thief.gadgetWheel.slots[0];
			var button = GadgetButton(slot, 0);
			player.stamina = 10f;

			// Pressed, the gadget is prepared first (a potion is drunk), then fires.
			button.UseGadget();
			Host.Step();
			Assert.True(thief.isUsingGadget);
			Assert.False(player.canUseGadgets);
			Assert.Equal(2, slot.numRemaining);
			Assert.True(Host.RunUntil(() => player.prepGadget == -1, 200));
			Host.Step();
			Assert.False(thief.isUsingGadget);
			Assert.Equal(1, slot.numRemaining);
			Assert.Equal("1", button.count.text);
			Assert.Equal(100f, player.stamina);
			Assert.Equal(thief.maxAdrenaline, player.adrenaline);
			Assert.Equal(1, thief.gamePlayer.gadgetsUsed);

			// While it cools down a press does nothing.
			Assert.True(slot.coolDownTimer > 0f);
			button.UseGadget();
			Assert.Equal(-1, player.prepGadget);

			// Cooled down, the last use goes; then the button has nothing left to give.
			Assert.True(Host.RunUntil(() => slot.coolDownTimer <= 0f, 2000));
			Host.Step();
			button.UseGadget();
			Assert.Equal(0, player.prepGadget);
			Assert.True(Host.RunUntil(() => player.prepGadget == -1, 200));
			Host.Step();
			Assert.Equal(0, slot.numRemaining);
			Assert.Equal(2, thief.gamePlayer.gadgetsUsed);
			button.UseGadget();
			Assert.Equal(-1, player.prepGadget);
		}

		[Fact]
		public void ASnipersTrapShotLaysATrapThatFreezesTheThiefWhoStepsIn() {
			var gc = StartMatch();
			var thief = SpawnThief(gc, ThiefPersona(0), -2, GamePlayerWho.AI);

			var sniperPersona = new MatchPersona { name = "sniper", role = GameRole.Sniper, gearID = "rifle_basic", gadgetID2 = "gadget_trap", gadgetCount2 = 2 };
			GamePlayer.players.Add(new GamePlayer(sniperPersona, -1, GamePlayerWho.AI));
			var sniper = gc.SpawnWithData(GameController.assets.sniperBot, gc.sniperSpawnPoint.position, Quaternion.identity, -1).GetComponent<SniperBot>();
			Host.Step();
			Assert.Same(sniper, gc.sniper);
			var slot = sniper.gadgetWheel.slots[Shooter.kTrapSlot];

			// The trap round lands on the floor beside the thief: every client lays the trap there.
			short netID = gc.AllocNetID();
			sniper.DamageFx(thief.transform.position + Vector3.right, Vector3.up, 0, Shooter.kTrapSlot, netID);
			var trap = Assert.Single(SignalGrid.List<SniperTrap>());
			Assert.Equal(netID, trap.netID);
			Assert.True(trap.isActive);
			Assert.Equal(1, slot.numRemaining);
			Assert.True(slot.coolDownTimer > 0f);

			// The thief walks into the trap's trigger.
			trap.areaTrigger.gameObject.SendMessage("OnTriggerEnter", thief.GetComponent<SphereCollider>());
			Host.Step();
			Assert.False(trap.isActive);
			Assert.True(thief.isFrozen);
			Assert.Equal(1, thief.gamePlayer.trapsTriggered);

			// The freeze wears off after the effect's time.
			Assert.True(Host.RunUntil(() => !thief.isFrozen, 200));
			Assert.True(thief.inGame);
		}

		[Fact]
		public void ABagShotCostsMoneyAndAHeadshotEndsTheThiefsRoundLeavingTheBagForAnother() {
			var gc = StartMatch();
			var victim = SpawnThief(gc, ThiefPersona(0), -2, GamePlayerWho.AI);
			var buddy = SpawnThief(gc, ThiefPersona(1), -3, GamePlayerWho.AI);

			// A shot in the bag loses a share of the money (half the loss with a half-tough bag).
			victim.OnTakeDamage(DamageType.BagShot, 0, Vector4.zero);
			Assert.Equal(750, victim.stolenMoney.Value);
			Assert.Equal(100, victim.health);

			victim.OnTakeDamage(DamageType.HeadShot, 10000, Vector4.zero);
			Assert.Equal(0, victim.health);
			Assert.False(victim.inGame);
			Assert.Equal(1, gc.thievesDied);
			Assert.Equal(GamePlayerEndState.Headshot, victim.gamePlayer.endState);

			// The dead thief's bag lies where it fell, for the other thief to pick up.
			var bag = Assert.Single(SignalGrid.List<Pickup>());
			Assert.Equal(PickupType.Money, bag.type);
			bag.OnAreaTriggerEnter(buddy.gameObject);
			Assert.Equal(1750, buddy.stolenMoney.Value);
			Assert.Equal(0, victim.stolenMoney.Value);
			Assert.Empty(SignalGrid.List<Pickup>());
		}
	}
}
