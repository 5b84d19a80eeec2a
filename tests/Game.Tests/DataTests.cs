using System;
using System.Collections.Generic;
using System.Globalization;
using Brameren;
using DeltaDNA;
using UnityEngine;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class DataTests {
		/// <summary>
		/// The game server's side of the services' messenger: it keeps what the client sends and
		/// pushes text to it.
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
		/// The services object as the boot has it: the messenger, Meta with its datasets (tuning
		/// among them) and the text bible, started by one frame.
		/// </summary>
		static Meta StartServices(Server server, params string[] models) {
			Host.Reset();
			var go = new GameObject("services");
			go.SetActive(false);
			go.AddComponent<ServerMessenger>().SetConnection(server);
			var meta = go.AddComponent<Meta>();
			foreach (string model in models) {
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
			Assert.True(meta.Started);
			Assert.True(bible.started);
			return meta;
		}

		static T Fetch<T>(string productID) where T : Constants.Commodity {
			return Assert.IsAssignableFrom<T>(Constants.FetchCommodity(productID));
		}

		[Fact]
		public void ConstantsLoadLinksTheShippedTables() {
			StartServices(new Server(), "tuning");
			Constants.Load();
			Assert.True(Constants.loaded);
			// Every row's columns are known and every id a row names is found: nothing logged.
			Assert.Empty(Host.Exceptions);
			Assert.DoesNotContain(Host.Log, line => line.StartsWith("Error") || line.StartsWith("Exception"));

			Assert.Equal(3, Constants.Maps.Count);
			Assert.True(Constants.IsGameMap(Constants.GameGlobals.tutorialLevel));
			Assert.DoesNotContain(Constants.GetMapInfo("level_tutorial"), Constants._availableMaps);
			Assert.Equal(50, Constants.GameGlobals.clanCreateCost);
			Assert.Equal(Constants.PaymentModel.Gold, Constants.GameGlobals.clanCreateCurrency);
			Assert.Equal(new[] { 0, 2, 4 }, Constants.GameGlobals.thiefGadgetLevelLocks);

			// Gadget rows become the class their row names, with its own columns read.
			var disguise = Fetch<DisguiseGadgetData>("gadget_disguise");
			Assert.Equal(DisguiseFlags.WalkUpright | DisguiseFlags.NoAdrenaline, disguise.flags);
			Assert.Equal(GadgetMode.Transient | GadgetMode.Timeboxed, disguise.mode);
			Assert.Same(Fetch<RifleMod>("riflemod_scope"), Fetch<SniperGadgetData>("gadget_scope").mod);
			Assert.Equal(3f, Constants.areaEffects[Fetch<TrapGadgetData>("gadget_trap").areaEffectHash].duration);

			// Bundles, stores and collections hold the commodities the other tables loaded.
			var combo = Constants.FetchBundle("b_combo_starter");
			Assert.Equal(3, combo.GetQuantity(Fetch<GadgetData>("gadget_health")));
			Assert.Equal(2, combo.contents.Count);
			Assert.Equal(2, Constants.GadgetToSalesGroup[Fetch<GadgetData>("gadget_stamina")].offerings.Count);
			Assert.Same(Fetch<Constants.GachaToken>("token_gold"), Constants.GachaStore[Constants.GameGlobals.gachaGroupGold].FindFirstCommodity<Constants.GachaToken>());
			var menagerie = Constants.FindMaskCollection("col_first");
			Assert.Equal(new[] { "mask_1", "mask_2", "mask_3", "mask_4" }, menagerie.masks.ConvertAll(m => m.productID));
			Assert.Equal(4, menagerie.masks[3].stampIndex);
			Assert.Same(Constants.FindAchievement("ach_collection_first"), menagerie.achievement);
			Assert.Same(Constants.FindAchievement("ach_played_2"), Constants.FindAchievement("ach_played_1").next);
			Assert.Same(Constants.KnownTitles["title_elite"], Constants.KnownTitles[Constants.GetSeason("season_2").eliteTitleID]);
			Assert.Equal(2, Constants.Currencies.GoldSKUs.Count);
			Assert.Equal(600, Constants.Currencies.FindGoldSKUBySuffix(Constants.GameGlobals.goldMostPopularSKU).amount);
			Assert.Equal(2, Assert.IsType<ThiefBotDef>(Constants.Thief.GetBotDef("thief_pro")).rank);
			Assert.Equal(SniperBot.TargetPriority.Piggy, Constants.Sniper.GetBotDef("sniper_pro").priority);

			// Descriptions fill the text table's placeholders from the loaded stats.
			Assert.Equal("Capacity x1.25 (25%)", Fetch<BagMod>("bagmod_capacity").description.Replace(',', '.'));
		}

		[Fact]
		public void TunedValuesReloadIntoTheLoadedCommodity() {
			var meta = StartServices(new Server(), "tuning");
			Constants.Load();
			var sturdy = Constants.FindThiefBag("bag_sturdy");
			Assert.Equal(2000, sturdy.baseCapacity);

			// Tuning for "bags" arrives in the tuning data set, keyed by the first column (pid).
			DataSection bags = meta.tuningData.CreateSection("bags");
			bags.GetOrCreate("bag_sturdy").Set(DataType.Dictionary, Parse.Tree("{\"base capacity\":2500,\"tier\":3}")[0].value);
			Constants.Load();

			// The bag that everyone holds is read again in place; the untuned bag keeps its row.
			Assert.Same(sturdy, Constants.FindThiefBag("bag_sturdy"));
			Assert.Equal(2500, sturdy.baseCapacity);
			Assert.Equal(3, sturdy.tier);
			Assert.Equal(0.7f, sturdy.baseToughness);
			Assert.Equal(1000, Constants.FindThiefBag("bag_basic").baseCapacity);
			var stats = new Bag();
			sturdy.CalculateBagStats(ref stats);
			Assert.Equal(2500, stats.capacity);
		}

		[Fact]
		public void LevelsAndRanksFollowTheThresholds() {
			StartServices(new Server(), "tuning");
			Constants.Load();

			Assert.Equal(0, Constants.ComputePlayerLevel(99));
			Assert.Equal(1, Constants.ComputePlayerLevel(100));
			Assert.Equal(4, Constants.ComputePlayerLevel(2999));
			Assert.Equal(5, Constants.ComputePlayerLevel(3000));
			Assert.Equal(5, Constants.ComputePlayerLevel(1000000));
			Assert.Equal(130, Constants.GetHealthForPlayerLevel(Constants.ComputePlayerLevel(1500)));

			// Rank display counts down: no customers is the last rank, the top threshold is rank 1.
			Assert.Equal(5, Constants.ComputePlayerRankForDisplay(0));
			Assert.Equal(4, Constants.ComputePlayerRankForDisplay(299));
			Assert.Equal(3, Constants.ComputePlayerRankForDisplay(300));
			Assert.Equal(1, Constants.ComputePlayerRankForDisplay(5000));
			Assert.True(Constants.IsMaxRank(Constants.ComputePlayerRankIndex(1500)));
		}

		[Fact]
		public void CurrencyAmountsShortenByMagnitude() {
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			try {
				StartServices(new Server(), "tuning");
				Assert.Equal("999", Constants.FormatCurrency(999));
				Assert.Equal("1.5K", Constants.FormatCurrency(1500));
				Assert.Equal("12.3K", Constants.FormatCurrency(12345));
				Assert.Equal("10K", Constants.FormatCurrency(10049));
				Assert.Equal("2M", Constants.FormatCurrency(2000000));
				Assert.Equal("$25.5M", Constants.FormatPrefixCashFigure(25500000));
			} finally {
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void EquippingABagAppliesItsModsToTheThiefPersona() {
			var server = new Server();
			var meta = StartServices(server, "tuning", "user", "clan", "houseads", "party");
			Constants.Load();
			var user = meta.FindDataSet("user");
			user.uniqueId = "1001";
			var profile = new GameObject("profile").AddComponent<PlayerProfile>();
			Host.Step();

			// The server pushes the player's data: profile, a basic bag equipped (inventory key 1),
			// a sturdy bag with a capacity mod, a rifle with two mods, a mask and an avatar.
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"1001\"," +
				"\"profile\":{\"nick\":\"Al\",\"nickChosen\":1,\"enabled\":1,\"xp\":320,\"customers\":120,\"gold\":40,\"cash\":9000," +
					"\"thief_bag\":1,\"sniper_rifle\":3,\"mask\":1,\"avatar\":5}," +
				"\"clan\":{}," +
				"\"gadget_1\":{\"productId\":\"bag_basic\",\"amount\":1,\"maxMods\":1,\"mods\":[]}," +
				"\"gadget_2\":{\"productId\":\"bag_sturdy\",\"amount\":1,\"maxMods\":2,\"mods\":[\"bagmod_capacity\",\"\"]}," +
				"\"gadget_3\":{\"productId\":\"rifle_basic\",\"amount\":1,\"maxMods\":2,\"mods\":[\"riflemod_stock\",\"riflemod_mag\"]}," +
				"\"gadget_4\":{\"productId\":\"mask_1\",\"amount\":1}," +
				"\"gadget_5\":{\"productId\":\"avatar_rook\",\"amount\":1}}}");
			Assert.True(Host.RunUntil(() => PlayerProfile.initialized, 50));

			Assert.Equal(2, profile.Level);
			Assert.Same(Constants.FindThiefBag("bag_basic"), profile.equippedBag.bag);
			Assert.Equal(1000, MatchPersona.GetLocalPersona(GameRole.Thief).stolenMoney);

			// The rifle's mods combine over its base stats.
			var rifle = profile.equippedRifle.rifle;
			Assert.Equal(25f, rifle.accuracy);
			Assert.Equal(7, rifle.ammoClip);
			Assert.Equal(16f, rifle.recoil, 3);

			// The gear store equips the other bag as the player picks it.
			int recorded = DDNA.Instance.RecordedEvents.Count;
			profile.EquipBag(Constants.FindThiefBag("bag_sturdy"));

			Assert.Same(Constants.FindThiefBag("bag_sturdy"), profile.equippedBag.bag);
			Assert.Equal(2500, profile.upgradedBag.capacity);
			var persona = MatchPersona.GetLocalPersona(GameRole.Thief);
			Assert.Equal("bag_sturdy", persona.gearID);
			Assert.Equal(new[] { "bagmod_capacity" }, persona.gearMods);
			Assert.Equal(2500, persona.stolenMoney);
			var equipped = Assert.Single(DDNA.Instance.RecordedEvents.GetRange(recorded, DDNA.Instance.RecordedEvents.Count - recorded));
			Assert.Equal("equipBag", equipped.Name);
			Assert.Equal("bag_sturdy", equipped.Parameters["productID"]);
		}
	}
}
