using System.Globalization;
using DeltaDNA;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests {
	[Collection("Host")]
	public class DataTests {
		static T Fetch<T>(string productID) where T : Constants.Commodity {
			return Assert.IsAssignableFrom<T>(Constants.FetchCommodity(productID));
		}

		static TextBibleLookup Lookup(string volume, string key, bool withText = true) {
			var go = new GameObject("label");
			go.SetActive(false);
			var lookup = go.AddComponent<TextBibleLookup>();
			lookup.volume = volume;
			lookup.key = key;
			lookup.forceUppercase = true;
			if (withText)
				lookup.textRef = go.AddComponent<Text>();
			go.SetActive(true);
			Host.Step();
			return lookup;
		}

		// The game data object loads the text and the tables from the shipped CSVs: every
		// column is known and every id a row names is found (nothing logged); gadget rows become
		// the class their row names; the tables link to each other; a label looks its text up,
		// and a description is filled from the loaded stats.
		[Fact]
		public void GameDataLoadsTheTablesAndTheTextTheScreensShow() {
			Services.SignIn();
			Assert.True(Constants.loaded);
			Assert.True(Host.Exceptions.Count == 0 && !Host.Log.Exists(l => l.StartsWith("Error")), Services.Trace());

			Assert.Equal("ENERGY DRINK", Lookup("gadget_name_text", "gadget_stamina").textRef.text);

			var disguise = Fetch<DisguiseGadgetData>("gadget_disguise");
			Assert.Equal(DisguiseFlags.WalkUpright | DisguiseFlags.NoAdrenaline, disguise.flags);
			Assert.Equal(GadgetMode.Timeboxed | GadgetMode.Replicated, disguise.mode);
			Assert.Same(Fetch<RifleMod>("riflemod_scope"), Fetch<SniperGadgetData>("gadget_scope").mod);
			Assert.Equal(3f, Constants.areaEffects[Fetch<TrapGadgetData>("gadget_trap").areaEffectHash].duration);

			Assert.Equal(3, Constants.FetchBundle("b_combo_starter").GetQuantity(Fetch<GadgetData>("gadget_health")));
			var menagerie = Constants.FindMaskCollection("col_first");
			Assert.Equal(new[] { "mask_1", "mask_2", "mask_3", "mask_4" }, menagerie.masks.ConvertAll(m => m.productID));
			Assert.Same(Constants.FindAchievement("ach_collection_first"), menagerie.achievement);
			Assert.Equal(600, Constants.Currencies.FindGoldSKUBySuffix(Constants.GameGlobals.goldMostPopularSKU).amount);
			Assert.Equal(SniperBot.TargetPriority.Piggy, Constants.Sniper.GetBotDef("sniper_pro").priority);
			Assert.Equal(new[] { 0, 2, 4 }, Constants.GameGlobals.thiefGadgetLevelLocks);

			Assert.Equal("Capacity x1.25 (25%)", Fetch<BagMod>("bagmod_capacity").description.Replace(',', '.'));
		}

		// Text that is not there shows as a marker rather than failing; a label with no text to
		// fill says so; an unknown product is not found.
		[Fact]
		public void UnknownTextAndProductsShowAsMarkersOrNothing() {
			Services.Connect();
			var bible = TextBible.instance;
			Assert.Contains("NO_SUCH", bible.GetText("general_text", "NO_SUCH"));
			Assert.Contains("no_such_text", bible.GetText("no_such_text", "KEY"));
			Lookup("general_text", "LEVEL_SHORTEST", withText: false);
			Assert.Contains(Host.Log, l => l.StartsWith("Error") && l.Contains("No textRef specified for 'label'"));
			Constants.Load();
			Assert.Null(Constants.FetchCommodity("no_such_product"));
		}

		// Tuning pushed into the tuning data set, keyed by the table's first column (or first
		// $index columns), is read over the shipped row when the game data reloads: the bag
		// everyone holds changes in place, a gadget row takes its tuned values, and the untuned
		// columns and rows keep their values.
		[Fact]
		public void TunedValuesReloadIntoTheLoadedCommodity() {
			Services.SignIn();
			var meta = Meta.Instance;
			var sturdy = Constants.FindThiefBag("bag_sturdy");
			Assert.Equal(2000, sturdy.baseCapacity);

			Services.server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"" + meta.tuningData.uniqueId + "\"," +
				"\"bags\":{\"bag_sturdy\":{\"base capacity\":2500,\"tier\":3}}," +
				"\"thief_gadgets\":{\"$index\":2,\"StatModifierGadgetData|gadget_stamina\":{\"cooldown\":7,\"custom 1\":2.5}}}}");
			Host.Step();
			Assert.True(meta.SyncDirtyTuning());
			GameData.Instance.Initialise(true);
			Services.Until(() => GameData.Instance.Ready, 10);
			Assert.False(meta.SyncDirtyTuning());

			Assert.Same(sturdy, Constants.FindThiefBag("bag_sturdy"));
			Assert.Equal(2500, sturdy.baseCapacity);
			Assert.Equal(3, sturdy.tier);
			Assert.Equal(0.7f, sturdy.baseToughness);
			Assert.Equal(1000, Constants.FindThiefBag("bag_basic").baseCapacity);
			var stamina = Fetch<StatModifierGadgetData>("gadget_stamina");
			Assert.Equal(7f, stamina.coolDown);
			Assert.Equal(2.5f, stamina.modifier);
			var stats = new Bag();
			sturdy.CalculateBagStats(ref stats);
			Assert.Equal(2500, stats.capacity);
		}

		// The signed-in player's profile holds the level from its experience, the owned and
		// equipped gear with the mods' stats combined over the base ones; equipping another bag or
		// rifle from the store changes the match persona and tells the server and analytics; an
		// item the server names but the tables don't know stays out of the inventory.
		[Fact]
		public void EquippingGearAppliesItsModsToTheMatchPersona() {
			var profile = Services.SignIn(
				",\"gadget_8\":{\"productId\":\"bag_sturdy\",\"amount\":1,\"maxMods\":2,\"mods\":[\"bagmod_capacity\",\"\"]}" +
				",\"gadget_9\":{\"productId\":\"rifle_long\",\"amount\":1,\"maxMods\":2,\"mods\":[\"riflemod_stock\",\"riflemod_mag\"]}" +
				",\"gadget_10\":{\"productId\":\"no_such_product\",\"amount\":1}");
			Assert.Equal(2, profile.Level);
			Assert.False(profile.inventory.ContainsKey(10));
			Assert.Same(Constants.FindThiefBag("bag_basic"), profile.equippedBag.bag);
			Assert.Equal(1000, MatchPersona.GetLocalPersona(GameRole.Thief).stolenMoney);

			int recorded = DDNA.Instance.RecordedEvents.Count;
			profile.EquipBag(Constants.FindThiefBag("bag_sturdy"));
			Assert.Equal(2500, profile.upgradedBag.capacity);
			var thief = MatchPersona.GetLocalPersona(GameRole.Thief);
			Assert.Equal("bag_sturdy", thief.gearID);
			Assert.Equal(new[] { "bagmod_capacity" }, thief.gearMods);
			Assert.Equal(2500, thief.stolenMoney);
			Assert.Equal("equipBag", DDNA.Instance.RecordedEvents[recorded].Name);

			profile.EquipRifle(Constants.FindSniperRifle("rifle_long"));
			var rifle = profile.equippedRifle.rifle;
			Assert.Equal(35f, rifle.accuracy);
			Assert.Equal(6, rifle.ammoClip);
			Assert.Equal(12f, rifle.recoil, 3);
			var sniper = MatchPersona.GetLocalPersona(GameRole.Sniper);
			Assert.Equal("rifle_long", sniper.gearID);
			Assert.Equal(new[] { "riflemod_stock", "riflemod_mag" }, sniper.gearMods);
			Services.Until(() => Services.server.Last("change rifle") != null, 5);
			Assert.Equal(9L, TestServer.Field(Services.server.Last("change rifle"), "payload._custom.rifleID"));
		}

		// Levels and ranks follow the thresholds of their tables, and health follows the level.
		[Fact]
		public void LevelsAndRanksFollowTheThresholds() {
			Services.Connect();
			Constants.Load();
			Assert.Equal(0, Constants.ComputePlayerLevel(99));
			Assert.Equal(1, Constants.ComputePlayerLevel(100));
			Assert.Equal(5, Constants.ComputePlayerLevel(3000));
			Assert.Equal(130, Constants.GetHealthForPlayerLevel(Constants.ComputePlayerLevel(1500)));
			// Rank display counts down: no customers is the last rank, the top threshold is rank 1.
			Assert.Equal(5, Constants.ComputePlayerRankForDisplay(0));
			Assert.Equal(4, Constants.ComputePlayerRankForDisplay(299));
			Assert.Equal(3, Constants.ComputePlayerRankForDisplay(300));
			Assert.Equal(1, Constants.ComputePlayerRankForDisplay(5000));
			Assert.True(Constants.IsMaxRank(Constants.ComputePlayerRankIndex(1500)));
		}

		// Currency amounts shorten by magnitude.
		[Fact]
		public void CurrencyAmountsShortenByMagnitude() {
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			try {
				Services.Connect();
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
	}
}
