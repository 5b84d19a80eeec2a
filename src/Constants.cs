/*
 * Loads the game's meta data from named CSV tables through Meta.Instance.LoadCsv and publishes it
 * as static lists, dictionaries and lookup helpers for maps, globals, bombs, bets, challenges,
 * events, commodities, stores, role defaults, levels, ranks, seasons and achievements. Load runs
 * the loaders in a fixed order: achievements come before Thief.Load because mask collections look
 * achievements up, and every commodity loader comes before LinkCommodities, which indexes all
 * commodities by product ID. Product bundles then resolve their product_id cells through that
 * index, and stores resolve their bundle IDs through ProductBundles. Most row types implement
 * ConstantsDef and fill themselves column by column through a header switch, either into fresh
 * lists (LoadDefs) or into persistent dictionaries (UpdateCommodities), which re-parses a known
 * product ID into the existing object so outside references stay valid. The lookup helpers read
 * these static tables directly and expect Load to have completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Brameren;
using Debug = Brameren.Debug;

/// Load and maintain the game meta data.
public static class Constants {
    /// <summary>
    /// Category each Commodity reports through productType. GachaToken, MiscProduct, TitleDef,
    /// ThiefAvatar and ThiefMask return a fixed member, while CurrencySKU chooses Gold or Cash from
    /// its "key" column.
    /// </summary>
    public enum ProductType {
        SniperGadget,
        ThiefGadget,
        Bag,
        Rifle,
        RifleMod,
        BagMod,
        Mask,
        Avatar,
        Gold,
        Cash,
        Gacha,
        Title,
        Misc,
    }

    /// <summary>
    /// Quality tier parsed with Enum.Parse from "quality" columns, so the CSV text must match a
    /// member name exactly (for example "Silver"), or the whole load throws. MiscProduct always
    /// reports Bronze, and CurrencySKU uses Bronze when its row has no quality column.
    /// </summary>
    public enum CommodityQuality {
        Bronze,
        Silver,
        Gold,
        Platinum,
        Diamond,
    }

    /// <summary>
    /// Parsed by name from the titles CSV "variety" column into TitleDef, and carried on
    /// Title.variety for titles held at runtime.
    /// </summary>
    public enum TitleVariety {
        GenericChallenge,
        ThiefChallenge,
        SniperChallenge,
        MetaChallenge,
        Community,
    }

    /// <summary>
    /// Chooses what HasSufficientFundsFor compares. BlackMarket starts from blackMarketCost instead
    /// of baseCost. BookieEscrow compares against the balances that exclude bookie escrow. Default
    /// uses baseCost against the full cash or gold balance.
    /// </summary>
    public enum PurchaseType {
        Default,
        BookieEscrow,
        BlackMarket,
    }

    /// <summary>
    /// Parsed by name from the mask collections "spread" column. Unknown is the zero value, and
    /// MaskCollection.Read uses it to tell whether any row of the collection has set a spread yet.
    /// </summary>
    public enum SpreadType {
        Unknown,
        Single,
        Double,
    }

    /// Emote wheel entries that are not an emote sprite (emote sprites are indices from 0).
    public enum Emote {
        /// <summary>
        /// Negative so that it sits outside the range of sprite indices, which start at 0, and the
        /// two can share one int value on the wheel.
        /// </summary>
        OPEN_CHAT = -1,
    }

    /// A definition that loads itself from one CSV row.
    public interface ConstantsDef {
        /// <summary>
        /// Implementations consume every column of the current row by reading or skipping each
        /// header. LoadDefs and UpdateCommodities create instances with Activator.CreateInstance,
        /// so every implementing type needs a public parameterless constructor.
        /// </summary>
        void Load(ParseCsv csv);
    }

    // Loading Data
    //———————————————————————————————————————————————————————————————————————————

    private static void LoadDefs<T>(string csvFile, out List<T> list) where T : ConstantsDef {
        // NOTE: It's important to use a local list here. If we assign the out
        // param directly, any thread accessing the list while it is being loaded
        // will get corrupted data.
        var temp = new List<T>();
        // The callback walks the whole file. Because it is a do-while, one row is parsed before
        // csv.done is tested, so the file is expected to hold at least one data row.
        Meta.Instance.LoadCsv(
            csvFile,
            (csv) => {
                do {
                    // A fresh instance per row. Activator uses the parameterless constructor, so
                    // field initialisers such as BotDef.id = "default" or Achievement._available =
                    // true apply before the row is read.
                    var incoming = (T)Activator.CreateInstance(typeof(T));
                    // Load must consume the row's columns; the loop only stops on csv.done, so a
                    // Load that leaves the row unread would not advance the parser.
                    incoming.Load(csv);
                    temp.Add(incoming);
                } while (false == csv.done);
            },
            true
        );
        // Atomic assignment of data.
        list = temp;
    }

    /// Query/subscribe to loaded state.
    public static bool loaded {
        // False while Load is rebuilding the tables and true once every loader has returned. If a
        // loader throws (for example on a duplicate bomb hash or a bad enum name), the flag stays
        // false.
        get;
        private set;
    }

    /// Mark all CSV data for reload from disk.
    ///
    /// Will be async loaded as needed.
    public static void Load() {
        // Cleared before any table is replaced, so readers polling this flag see the data as not
        // ready for the whole rebuild.
        loaded = false;
        LoadMaps();
        // Globals load early because later code such as GetCurrentSeason and the black-market cost
        // read values from GameGlobals.
        GameGlobals.Load();
        LoadPlayerLevels();
        LoadPlayerRanks();
        LoadRankSeasons();
        LoadKnownTitles();
        // Area effects and bombs are keyed by name hash; a duplicate name aborts Load by
        // rethrowing.
        LoadAreaEffects();
        LoadBombs();
        // Must run before Thief.Load, whose mask collections resolve achievement_id cells through
        // FindAchievement and the achievement map built here.
        LoadAchievements();
        LoadChallenges();
        LoadSpecialChallenges();
        LoadDailyChallenges();
        LoadEvents();
        // Thief.Load loads thief defaults, gadgets, bags, bag mods, thief bots, masks, mask
        // collections and avatars. The mask and avatar lists it builds are needed by
        // LinkCommodities below.
        Thief.Load();
        Sniper.Load();
        // Builds the gold, cash and gacha-reward SKU lists that LinkCommodities indexes.
        Currencies.Load();
        LoadGachaTokens();
        LoadMiscProducts();

        // Must come after every commodity loader above and before LoadProductBundles, whose
        // product_id cells are resolved through FetchCommodity on the Commodities map built here.
        LinkCommodities();

        // Bundles must exist before LoadStoreData, because SalesGroup.Initialise looks each
        // bundle_id up in ProductBundles and logs unknown ones.
        LoadProductBundles();
        LoadStoreData();
        LoadSniperRating();
        // Set only after the last loader, so true means every table above has been rebuilt in this
        // pass.
        loaded = true;
    }

    /// <summary>
    /// Rebuilds only the event and event-reward tables (and lazily the bets of an active event);
    /// all other tables and the loaded flag are left as they are.
    /// </summary>
    public static void ReloadInflight() {
        LoadEvents();
    }

    // Game Maps
    //———————————————————————————————————————————————————————————————————————————

    public static List<MapInfo> Maps;
    /// <summary>
    /// The non work-in-progress subset that ChooseRandomMap draws from, in CSV order. Public
    /// despite its underscore name.
    /// </summary>
    public static List<MapInfo> _availableMaps;
    /// <summary>
    /// Sum of Weight over _availableMaps, which is the upper bound of the random draw in
    /// ChooseRandomMap.
    /// </summary>
    private static float _totalMapWeighting = 0;

    /// Load map data.
    ///
    /// Work-in-progress maps are kept out of the random selection.
    public static void LoadMaps() {
        Maps = new List<MapInfo>();
        LoadDefs<MapInfo>("maps", out Maps);
        // Sized to the full map count, the most it can hold.
        _availableMaps = new List<MapInfo>(Maps.Count);
        // Reset before summing so a reload does not add to the previous total.
        _totalMapWeighting = 0;
        for (var i = 0; i < Maps.Count; i++) {
            // Work-in-progress maps neither enter the pool nor add to the total weight, so they
            // can never be drawn.
            if (!Maps[i].WorkInProgress) {
                _availableMaps.Add(Maps[i]);
                _totalMapWeighting += Maps[i].Weight;
            }
        }
    }

    /// Pick a random map based on weighting.
    public static MapInfo ChooseRandomMap() {
        // Assumes 'Maps' not empty;
        var weighting = UnityEngine.Random.Range(0f, _totalMapWeighting);
        // Running sum of weights while walking the pool.
        var total = 0f;
        MapInfo selected = null;
        for (int i = 0, j = _availableMaps.Count; i < j; ++i) {
            var map = _availableMaps[i];
            total += map.Weight;
            // Picks the first map whose cumulative weight reaches the draw. Example: weights 1, 3
            // and 1 give a total of 5; a draw of 2.5 passes the first map (total 1) and stops at
            // the second (total 4), so each map's chance is its weight over 5.
            if (total >= weighting) {
                selected = map;
                break;
            }
        }

        // Fallback for a draw that ends above the final running total through float rounding. With
        // an empty pool the index is -1, so at least one non work-in-progress map must exist.
        return selected ?? _availableMaps[_availableMaps.Count - 1];
    }

    public static bool IsGameMap(string scene) {
        var res = false;
        // Returns false instead of dereferencing Maps when maps have not been loaded.
        if (null != Maps) {
            for (int i = 0, j = Maps.Count; i < j; i += 1) {
                if (Maps[i].SceneFile == scene) {
                    res = true;
                    break;
                }
            }
        }
        return res;
    }

    public static float GetDurationForMap(string scene) {
        // Unlike IsGameMap and GetMapInfo, this dereferences Maps without a null check, so maps
        // must be loaded first.
        for (int i = 0, j = Maps.Count; i < j; i += 1) {
            if (Maps[i].SceneFile == scene) {
                // The first row with a matching scene file wins if several rows share one.
                return Maps[i].GameDuration;
            }
        }
        return 150; // 2.5 minutes, default game duration.
    }

    public static MapInfo GetMapInfo(string scene) {
        // An unloaded map list is treated as empty, so the method then returns null.
        var length = null != Maps ? Maps.Count : 0;
        for (int i = 0; i < length; i += 1) {
            if (Maps[i].SceneFile == scene) {
                return Maps[i];
            }
        }
        return null;
    }

    /// <summary>
    /// One row of the maps CSV. Weight is derived in Load rather than read directly, so a missing
    /// or negative weight column still yields a usable value.
    /// </summary>
    public class MapInfo : ConstantsDef {
        public string SceneFile;
        public string LoadingImage;
        public string DisplayName;
        public float GameDuration;
        public float Weight { get; private set; }
        public bool WorkInProgress;

        public void Load(ParseCsv csv) {
            // -1 marks "weight column not read". A value that is read is clamped to at least 0, so
            // it can never be negative afterwards.
            var weight = -1.0f;
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    // The "disabled" column is consumed without effect here; rows are not filtered
                    // on it.
                    case "disabled":
                        csv.Skip();
                        break;
                    case "scene file":
                        csv.Read(ref SceneFile);
                        break;
                    case "loading image":
                        csv.Read(ref LoadingImage);
                        break;
                    case "display name":
                        csv.Read(ref DisplayName);
                        break;
                    case "duration":
                        csv.Read(ref GameDuration);
                        break;
                    case "wip":
                        csv.Read(ref WorkInProgress);
                        break;
                    case "weight":
                        csv.Read(ref weight);
                        // Negative weights clamp to 0 so they cannot lower the running total in
                        // ChooseRandomMap. Such a map is only picked when the draw lands exactly
                        // on the total accumulated before it.
                        weight = Mathf.Max(0f, weight);
                        break;
                    default:
                        // Unknown headers are logged and skipped so that the following columns
                        // stay aligned.
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );

            // Example: a row without a weight column keeps -1 and gets Weight 1; a weight of -3
            // was clamped to 0 and stays 0; a weight of 2.5 is kept as is.
            Weight = weight < 0f ? 1f : weight;
        }
    }

    // Commodity Lookups
    //———————————————————————————————————————————————————————————————————————————

    public static GadgetData FindGadget(string name) {
        // The as-cast returns null both for an unknown product ID and for an ID that names a
        // commodity of another type, such as a bag ID passed here.
        return FetchCommodity(name) as GadgetData;
    }

    public static UpgradableBag FindThiefBag(string name) {
        // Same lookup as FindGadget: a null result does not tell an unknown ID from a commodity of
        // another type.
        return FetchCommodity(name) as UpgradableBag;
    }

    /// Pick a random thief gadget of the given type; may pick no gadget.
    public static GadgetData GetRandomThiefGadget(GadgetType type) {
        // Built fresh on each call from the thief gadget list, which Thief.Load rebuilds.
        var candidates = new List<GadgetData>();
        for (int i = 0; i < Thief.gadgetList.Count; ++i) {
            var gadget = Thief.gadgetList[i];
            if (gadget.type == type) {
                candidates.Add(gadget);
            }
        }
        // Going without a gadget is one of the options.
        candidates.Add(null);
        // With n matching gadgets the list holds n+1 entries, and the int Random.Range excludes
        // its upper bound, so each gadget and the empty option are equally likely. Example: 2
        // matching gadgets give each outcome a one-in-three chance.
        var index = UnityEngine.Random.Range(0, candidates.Count);
        return candidates[index];
    }

    /// Pick a random sniper gadget of the given type.
    public static GadgetData GetRandomSniperGadget(GadgetType type) {
        // Collects every sniper gadget of the type. There is no empty option here.
        var candidates = new List<GadgetData>();
        for (int i = 0; i < Sniper.gadgetList.Count; ++i) {
            var gadget = Sniper.gadgetList[i];
            if (gadget.type == type) {
                candidates.Add(gadget);
            }
        }
        // Uniform over the matches. At least one sniper gadget of the requested type must exist,
        // because an empty list leaves nothing to index.
        var index = UnityEngine.Random.Range(0, candidates.Count);
        return candidates[index];
    }

    public static RifleMod FindRifleMod(string name) {
        // Null both when the ID is unknown and when it names something other than a RifleMod.
        return FetchCommodity(name) as RifleMod;
    }

    public static UpgradableRifle FindSniperRifle(string name) {
        return FetchCommodity(name) as UpgradableRifle;
    }

    public static BagMod FindBagMod(string name) {
        return FetchCommodity(name) as BagMod;
    }

    // Bots
    //———————————————————————————————————————————————————————————————————————————

    public class BotDef : ConstantsDef {
        /// <summary>
        /// Lower bound of the level range this bot definition covers. This base Load reads no
        /// columns, so both bounds stay 0 unless a derived definition fills them.
        /// </summary>
        public int minLevel;
        public int maxLevel;
        /// <summary>
        /// Matched against the id passed to GetBotDef, which does a linear search over the bot
        /// list.
        /// </summary>
        public string id = "default";

        // ConstantsDef »»————
        public virtual void Load(ParseCsv csv) {
        }
        // ConstantsDef ««————
    }

    // Game Globals
    //———————————————————————————————————————————————————————————————————————————

    public static class GameGlobals {
        /// <summary>
        /// Length of both gadget lock arrays. ReadGadgetLocks pads short lists with int.MaxValue
        /// and ignores extra entries, so the arrays always hold exactly this many levels.
        /// </summary>
        public const int NumGadgetLevelLocks = 3;
        /// <summary>
        /// Allocated fresh by Load and filled in place from the thief_gadget_level_locks row; if
        /// that row is absent it keeps zeros.
        /// </summary>
        public static int[] thiefGadgetLevelLocks;
        public static int[] sniperGadgetLevelLocks;

        /// <summary>
        /// The fields below are filled by Load from the game_globals rows and exposed through
        /// read-only properties. A key absent from the CSV leaves its field at the C# default (0,
        /// false or null) unless an initialiser below gives another value.
        /// </summary>
        private static float _resaleValue;
        private static float _probabilityGachaChat;
        private static int _levelMinChangeChat;
        private static int _levelIntervalChat;
        private static int _rankMinChangeChat;
        private static int _rankIntervalChat;
        private static int _matchmakingOp;
        private static string _gachaGroupBronze;
        private static string _gachaGroupSilver;
        private static string _gachaGroupGold;
        private static string _playStoreUrl;
        private static string _appStoreUrl;
        private static string _twitterUrl;
        private static string _facebookUrl;
        private static int _rankSeasonMinLevel;
        private static int _challengesMinLevel;
        private static string _tutorialLevel;
        private static float _skipChallenge25;
        private static float _skipChallenge50;
        private static float _skipChallenge75;
        private static int _clanMaxMembers;
        private static int _clanCreateMinLevel;
        private static int _clanDefaultMinLevel;
        private static int _clanCreateCost;
        private static PaymentModel _clanCreateCurrency;
        private static float _eorAdBonusMinMult;
        private static float _eorAdBonusMaxMult;
        private static int _minTimeBetweenInterstitials;
        private static int _minLevelForInterstitials;
        /// <summary>
        /// Replaced as a whole whenever the active_interstitials row is read; it stays null if that
        /// row is absent.
        /// </summary>
        private static List<string> _activeInterstitials;
        private static float _sniperAimSpeed;
        private static int _playerRenameFreeTries;
        private static string _playerRenameBundleID;
        private static string _cashMostPopularSKU;
        private static string _goldMostPouplarSKU;
        private static float _headshotMultiplier;
        private static float _escapeDistance;
        private static float _maxBagNRifleSale;
        private static int _blackmarketNotifyLevel;
        private static int _blackmarketNotifyMinRemainingTime;
        private static float _blackmarketGadgetDiscount;
        private static int _lootcaseNotifyTime;
        /// <summary>
        /// Number of localised hint texts per role. ChooseRandomHint draws below this count and
        /// GetHintKey rejects indices at or above it.
        /// </summary>
        public static int thiefHintCount;
        public static int sniperHintCount;
        /// <summary>
        /// -1 is kept when the pre_season_notify rows are missing from the CSV.
        /// </summary>
        private static int _preSeasonNotify_1 = -1;
        private static int _preSeasonNotify_2 = -1;
        /// <summary>
        /// Both countdown minimums default to one hour when their rows are missing.
        /// </summary>
        private static int _minSeasonCountdownHours = 1;
        private static int _minSeasonEndCountdownHours = 1;

        public static float sniperAimSpeed {
            get { return _sniperAimSpeed; }
        }

        public static float probabilityGachaChat {
            get { return _probabilityGachaChat; }
        }

        public static int levelMinChangeChat {
            get { return _levelMinChangeChat; }
        }

        public static int levelIntervalChat {
            get { return _levelIntervalChat; }
        }

        public static int rankMinChangeChat {
            get { return _rankMinChangeChat; }
        }

        public static int rankIntervalChat {
            get { return _rankIntervalChat; }
        }

        public static int matchmakingOp {
            get { return _matchmakingOp; }
        }

        public static float resaleValue {
            get { return _resaleValue; }
        }

        public static string gachaGroupBronze {
            get { return _gachaGroupBronze; }
        }

        public static string gachaGroupSilver {
            get { return _gachaGroupSilver; }
        }

        public static string gachaGroupGold {
            get { return _gachaGroupGold; }
        }

        public static string playStoreUrl {
            get { return _playStoreUrl; }
        }

        public static string appStoreUrl {
            get { return _appStoreUrl; }
        }

        public static string twitterUrl {
            get { return _twitterUrl; }
        }

        public static string facebookUrl {
            get { return _facebookUrl; }
        }

        public static int rankSeasonMinLevel {
            get { return _rankSeasonMinLevel; }
        }

        public static int challengesMinLevel {
            get { return _challengesMinLevel; }
        }

        public static string tutorialLevel {
            get { return _tutorialLevel; }
        }

        public static float challengeSkip25PercentDiscount {
            get { return _skipChallenge25; }
        }

        public static float challengeSkip50PercentDiscount {
            get { return _skipChallenge50; }
        }

        public static float challengeSkip75PercentDiscount {
            get { return _skipChallenge75; }
        }

        public static int clanMaxMembers {
            get { return _clanMaxMembers; }
        }

        public static int clanCreateMinLevel {
            get { return _clanCreateMinLevel; }
        }

        public static int clanDefaultMinLevel {
            get { return _clanDefaultMinLevel; }
        }

        public static int clanCreateCost {
            get { return _clanCreateCost; }
        }

        public static PaymentModel clanCreateCurrency {
            get { return _clanCreateCurrency;}
        }

        public static float eorAdBonusMinMult {
            get { return _eorAdBonusMinMult; }
        }

        public static float eorAdBonusMaxMult {
            get { return _eorAdBonusMaxMult; }
        }

        public static int minTimeBetweenInterstitials {
            get {return _minTimeBetweenInterstitials; }
        }

        public static int minLevelForInterstitials {
            get {return _minLevelForInterstitials; }
        }

        public static List<string> activeInterstitials {
            get {return _activeInterstitials; }
        }

        public static int playerRenameFreeTries {
            get { return _playerRenameFreeTries; }
        }

        public static string playerRenameBundleID	{
            get { return _playerRenameBundleID; }
        }

        public static string cashMostPopularSKU {
            get { return _cashMostPopularSKU; }
        }
        public static string goldMostPopularSKU {
            get { return _goldMostPouplarSKU; }
        }

        public static float headshotMultiplier {
            get { return _headshotMultiplier; }
        }

        public static float escapeDistance {
            get { return _escapeDistance; }
        }

        public static float maxBagNRifleSale {
            get { return _maxBagNRifleSale; }
        }

        public static int blackmarketNotifyLevel {
            get { return _blackmarketNotifyLevel; }
        }

        public static int blackmarketNotifyMinRemainingTime {
            get { return _blackmarketNotifyMinRemainingTime; }
        }

        public static float blackmarketGadgetDiscount {
            get { return _blackmarketGadgetDiscount; }
        }

        public static int preSeasonNotify1 {
            get {return _preSeasonNotify_1; }
        }

        public static int preSeasonNotify2 {
            get {return _preSeasonNotify_2; }
        }

        public static int minSeasonCountdownHours {
            get {return _minSeasonCountdownHours; }
        }

        public static int minSeasonEndCountdownHours {
            get {return _minSeasonEndCountdownHours; }
        }

        public static int lootcaseNotifyTime {
            get { return _lootcaseNotifyTime; }
        }

        /// <summary>
        /// Customer rewards and penalties, set through the camel-case keys of game_globals.
        /// Auto-properties cannot be passed by ref, hence the ReadInt helper.
        /// </summary>
        public static int customerGainEscapedThief { get; private set; }

        public static int customerLossContainedThief { get; private set; }

        public static int customerGainAllEscapedThief { get; private set; }

        /// <summary>
        /// Parsed from one cell as a comma-separated list by ReadIntArray, so its length follows
        /// the CSV.
        /// </summary>
        public static int[] customerGainThiefContainment { get; private set; }

        // Parse an int, assume current culture.
        private static int ReadInt(ParseCsv csv) {
            // Wraps csv.Read so the value can be assigned to an auto-property, which cannot be
            // passed by ref.
            int value = 0;
            csv.Read(ref value);
            return value;
        }

        // Parse an array of ints; caller passes delimiter. Assume current
        // culture; assume ints do not span the delimiter.
        private static int[] ReadIntArray(ParseCsv csv, char delimiter) {
            var contents = string.Empty;
            csv.Read(ref contents);
            // Example: the cell "1, 2 ,3" with ',' splits into "1", " 2 " and "3", which are
            // trimmed and parsed to {1, 2, 3}. An empty or non-numeric part makes int.Parse throw
            // and aborts the load.
            var parts = contents.Split(delimiter);
            var values = new int[parts.Length];
            for (int i = 0, j = parts.Length; i < j; ++i) {
                var trimmed = parts[i].Trim();
                values[i] = int.Parse(
                    trimmed,
                    System.Globalization.NumberStyles.Integer
                );
            }
            return values;
        }

        public static void Load() {
            // Both lock arrays are recreated before parsing, so a lock row absent from this load
            // leaves zeros rather than the previous values.
            thiefGadgetLevelLocks = new int[NumGadgetLevelLocks];
            sniperGadgetLevelLocks = new int[NumGadgetLevelLocks];
            Meta.Instance.LoadCsv(
                "game_globals",
                (csv) => {
                    // game_globals is a key/value table read positionally rather than by header:
                    // each row has a name column, a key column and one value column.
                    do {
                        // Skip the name column.
                        csv.Skip();
                        // Read to decode the current data.
                        var current = csv.ReadString();
                        // Every known key either reads or skips its value cell. Unknown keys are
                        // logged and their value skipped so the next row still starts in the right
                        // place.
                        switch (current) {
                        case "customerGainThiefContainment":
                            customerGainThiefContainment = ReadIntArray(csv, ',');
                            break;
                        case "customerGainEscapedThief":
                            customerGainEscapedThief = ReadInt(csv);
                            break;
                        case "customerLossContainedThief":
                            customerLossContainedThief = ReadInt(csv);
                            break;
                        case "customerGainAllEscapedThief":
                            customerGainAllEscapedThief = ReadInt(csv);
                            break;
                        case "tutorial_complete_reward":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "clan_default_min_level":
                            csv.Read(ref _clanDefaultMinLevel);
                            break;
                        case "clan_create_min_level":
                            csv.Read(ref _clanCreateMinLevel);
                            break;
                        case "clan_max_members":
                            csv.Read(ref _clanMaxMembers);
                            break;
                        case "clan_create_cost":
                            // Reuses current to hold the value. Example: "gold:250" splits into
                            // "gold" and "250", giving a cost of 250 paid in Gold; any other
                            // prefix, such as "cash", means Cash. A value without ':' fails on
                            // split[1].
                            csv.Read(ref current);
                            var split = current.Split(':');
                            _clanCreateCost = int.Parse(split[1]);
                            _clanCreateCurrency = split[0] == "gold" ? PaymentModel.Gold : PaymentModel.Cash;
                            break;
                        case "challenge_skip_25":
                            csv.Read(ref _skipChallenge25);
                            break;
                        case "challenge_skip_50":
                            csv.Read(ref _skipChallenge50);
                            break;
                        case "challenge_skip_75":
                            csv.Read(ref _skipChallenge75);
                            break;
                        case "resaleValue":
                            csv.Read(ref _resaleValue);
                            break;
                        case "probabilityGachaChat":
                            csv.Read(ref _probabilityGachaChat);
                            break;
                        case "levelMinChangeChat":
                            csv.Read(ref _levelMinChangeChat);
                            break;
                        case "levelIntervalChat":
                            csv.Read(ref _levelIntervalChat);
                            break;
                        case "rankMinChangeChat":
                            csv.Read(ref _rankMinChangeChat);
                            break;
                        case "rankIntervalChat":
                            csv.Read(ref _rankIntervalChat);
                            break;
                        case "matchmaking_op":
                            csv.Read(ref _matchmakingOp);
                            break;
                        case "bags_n_guns_sale_min":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "bags_n_guns_sale_time":
                            // Obsolete.
                            csv.Skip();
                            break;
                        // Keys like this one are matched only to consume their value; nothing in
                        // this class stores them.
                        case "free_gold_reward":
                            csv.Skip();
                            break;
                        case "gacha_group_bronze":
                            csv.Read(ref _gachaGroupBronze);
                            break;
                        case "gacha_group_silver":
                            csv.Read(ref _gachaGroupSilver);
                            break;
                        case "gacha_group_gold":
                            csv.Read(ref _gachaGroupGold);
                            break;
                        case "rank_season_min_level":
                            csv.Read(ref _rankSeasonMinLevel);
                            break;
                        case "challenges_min_level":
                            csv.Read(ref _challengesMinLevel);
                            break;
                        case "tutorial_level":
                            csv.Read(ref _tutorialLevel);
                            break;
                        case "appstore_url":
                            csv.Read(ref _appStoreUrl);
                            break;
                        case "playstore_url":
                            csv.Read(ref _playStoreUrl);
                             break;
                        case "twitter_url":
                             csv.Read(ref _twitterUrl);
                             break;
                        case "facebook_url":
                            csv.Read(ref _facebookUrl);
                             break;
                        // Multipliers for the end-of-round ad bonus, exposed unchanged through
                        // eorAdBonusMinMult and eorAdBonusMaxMult.
                        case "eor_min_bonus_mult":
                            csv.Read(ref _eorAdBonusMinMult);
                            break;
                        case "eor_max_bonus_mult":
                            csv.Read(ref _eorAdBonusMaxMult);
                            break;
                        case "eor_bonus_gacha_probability":
                            csv.Skip();
                            break;
                        case "eor_bonus_gacha_ranges":
                            csv.Skip();
                            break;
                        // The hint counts must match the number of THIEF_HINT_n and SNIPER_HINT_n
                        // texts, since GetHintKey builds keys from indices below them.
                        case "thief_hint_count":
                            csv.Read(ref thiefHintCount);
                            break;
                        case "sniper_hint_count":
                            csv.Read(ref sniperHintCount);
                            break;
                        case "review_request_base_delay":
                            csv.Skip();
                            break;
                        case "review_max_backoff":
                            csv.Skip();
                            break;
                        case "review_min_level":
                            csv.Skip();
                            break;
                        case "sniper_aim_speed":
                            csv.Read(ref _sniperAimSpeed);
                            break;
                        case "rank_season_customer_divisor":
                            csv.Skip();
                            break;
                        case "bot_rank_range":
                            csv.Skip();
                            break;
                        case "invite_reward":
                            csv.Skip();
                            break;
                        case "min_time_between_interstitials":
                            csv.Read(ref _minTimeBetweenInterstitials);
                            break;
                        case "min_level_for_interstitials":
                            csv.Read(ref _minLevelForInterstitials);
                            break;
                        case "active_interstitials":
                            // The key is passed along, but the list is built from the value cell
                            // alone.
                            ReadActiveInterstitials(current, csv);
                            break;
                        case "thief_gadget_level_locks":
                            // Fills the array allocated at the top of Load in place; the header is
                            // only used in the count-mismatch message.
                            ReadGadgetLocks(current, csv, thiefGadgetLevelLocks);
                            break;
                        case "sniper_gadget_level_locks":
                            ReadGadgetLocks(current, csv, sniperGadgetLevelLocks);
                            break;
                        case "player_rename_free_tries":
                            csv.Read(ref _playerRenameFreeTries);
                            break;
                        case "player_rename_bundle":
                            csv.Read(ref _playerRenameBundleID);
                            break;
                        case "cash_most_popular_sku":
                            csv.Read(ref _cashMostPopularSKU);
                            break;
                        case "gold_most_popular_sku":
                            csv.Read(ref _goldMostPouplarSKU);
                            break;
                        case "headshot_multiplier":
                            csv.Read(ref _headshotMultiplier);
                            break;
                        case "escape_distance":
                            csv.Read(ref _escapeDistance);
                            break;
                        case "bags_n_guns_sale_max":
                            csv.Read(ref _maxBagNRifleSale);
                            break;
                        case "blackmarketStockChatThreshold":
                            csv.Skip();
                            break;
                        case "blackmarketProbabilityChatThreshold":
                            csv.Skip();
                            break;
                        case "blackmarket_notify_level":
                            csv.Read(ref _blackmarketNotifyLevel);
                            break;
                        case "blackmarket_notify_min_remaining_time":
                            csv.Read(ref _blackmarketNotifyMinRemainingTime);
                            break;
                        // A percentage; ProductBundle.blackMarketCost divides it by 100 and
                        // applies it to gadget bundles only.
                        case "blackmarket_gadget_discount":
                            csv.Read(ref _blackmarketGadgetDiscount);
                            break;
                        case "maxGeneralChatRooms":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "xpAwardBaseThief":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "xpAwardThiefEscaped":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "xpAwardBaseSniper":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "xpAwardThiefKilled":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "xpAwardThiefContained":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "gachaTokenThiefEscape":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "gachaTokenCashCollected":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "gachaTokenFastestThief":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "gachaTokenMostStolenThief":
                            // Obsolete.
                            csv.Skip();
                            break;
                        case "minReputationLevel":
                            csv.Skip();
                            break;
                        case "dailyRewardRotation":
                            csv.Skip();
                            break;
                        case "pre_season_notify_1":
                            csv.Read(ref _preSeasonNotify_1);
                            break;
                        case "pre_season_notify_2":
                            csv.Read(ref _preSeasonNotify_2);
                            break;
                        case "min_season_count_down_hours":
                            csv.Read(ref _minSeasonCountdownHours);
                            break;
                        case "min_season_end_count_down_hours":
                            csv.Read(ref _minSeasonEndCountdownHours);
                            break;
                        case "lootcase_notify_time":
                            csv.Read(ref _lootcaseNotifyTime);
                            break;
                        case "tutorial_level_xp":
                            csv.Skip();
                            break;
                        default:
                            Debug.LogErrorf("Unknown csv: '{0}'", current);
                            csv.Skip();
                            break;
                        }
                    } while (false == csv.done);
                },
                true
            );
        }

        private static void ReadGadgetLocks(string header, ParseCsv csv, int[] levels) {
            // Holds the raw cell, for example "5,10,15".
            var gadgetLocksCSV = string.Empty;
            csv.Read(ref gadgetLocksCSV);
            var gadgetLocks = gadgetLocksCSV.Split(',');
            // A wrong count is logged but not fatal; parsing continues with the entries present.
            if (gadgetLocks.Length != NumGadgetLevelLocks) {
                Debug.LogErrorf("Unexpected number of locks in '{0}': found {1}, required {2}", header, gadgetLocks.Length, NumGadgetLevelLocks);
            }

            // Extra entries beyond NumGadgetLevelLocks are ignored.
            var toRead = Mathf.Min(NumGadgetLevelLocks, gadgetLocks.Length);
            var i = 0;
            for (; i < toRead; ++i) {
                // Each entry is trimmed before parsing, so "5, 10, 15" gives {5, 10, 15}; a
                // non-numeric entry throws.
                levels[i] = int.Parse(gadgetLocks[i].Trim());
            }

            // NOTE: In the situation where we don't find the right number of
            // încoming data, we probably do not want to pad 0s.
            // It is very unlikely that we reach this situation, and we do not
            // want to fabricate unlocked gadgets in any case.
            while (i < NumGadgetLevelLocks) {
                // Example: the cell "5,10" fills {5, 10, int.MaxValue}, so the third lock can
                // never be reached by level.
                levels[i++] = int.MaxValue;
            }
        }

        private static void ReadActiveInterstitials(string header, ParseCsv csv) {
            var csv_interstitialAdList = string.Empty;
            csv.Read(ref csv_interstitialAdList);
            // No trimming here: "a, b" yields "a" and " b" with the leading space kept, and an
            // empty cell yields one empty entry.
            var interstitialAdList = csv_interstitialAdList.Split(',');
            // A new list on every read, so a caller holding the old list keeps the previous
            // values.
            _activeInterstitials = new List<string>();
            for (int i = 0, j = interstitialAdList.Length; i < j; i += 1) {
                var value = interstitialAdList[i];
                _activeInterstitials.Add(value);
            }
        }

        /// <summary>
        /// Returns true only when a profile with stats exists, its nicknameChanges stat has reached
        /// playerRenameFreeTries, and TempStatsStandard (when present) holds no pending
        /// nicknameChanges entry. Example: with 2 free tries, a stat of 2 and no pending entry
        /// gives true; a stat of 1 gives false.
        /// </summary>
        public static bool ShouldChargeForRename() {
            var isFree = false;
            var profile = PlayerProfile.instance;
            if (null != profile && null != profile.stats) {
                var changesCount = profile.stats.GetStat("nicknameChanges");
                // Uses >=, so the call that has used exactly the number of free tries already
                // counts.
                isFree = changesCount >= playerRenameFreeTries;
                if (null != profile.TempStatsStandard) {
                    if (isFree) {
                        // A pending nicknameChanges entry in the temporary stats turns the result
                        // back to false.
                        isFree = !profile.TempStatsStandard.ContainsKey("nicknameChanges");
                    }
                }
            }
            return isFree;
        }

        /// <summary>
        /// Chooses the count for the role, then draws a uniform index in [0, count). With a count
        /// of 0, Random.Range(0, 0) returns 0 and GetHintKey logs and returns null.
        /// </summary>
        public static string ChooseRandomHint(GameRole role) {
            int count;
            switch (role) {
            case GameRole.Sniper:
                count = sniperHintCount;
                break;
            case GameRole.Thief:
                count = thiefHintCount;
                break;
            default:
                Debug.LogErrorf("Unsupported role: '{0}'", role);
                return null;
            }
            // GetHintKey validates the index again against the same count.
            return GetHintKey(role, UnityEngine.Random.Range(0, count));
        }

        /// <summary>
        /// Looks the key up in general_text and splits the text on ':', for example "Tip:Keep
        /// moving" gives {"Tip", "Keep moving"}. Returns null when the text is null or empty.
        /// </summary>
        public static string[] ResolveHint(string hintKey) {
            string[] parts = null;
            var text = TextBible.instance.GetText("general_text", hintKey);
            if (!string.IsNullOrEmpty(text)) {
                parts = text.Split(':');
            }
            return parts;
        }

        public static string GetHintKey(GameRole role, int index) {
            var format = null as string;
            var count = -1;
            switch (role) {
            case GameRole.Sniper:
                format = "SNIPER_HINT_{0}";
                count = sniperHintCount;
                break;
            case GameRole.Thief:
                format = "THIEF_HINT_{0}";
                count = thiefHintCount;
                break;
            default:
                Debug.LogErrorf("Unsupported role: '{0}'", role);
                return null;
            }
            // Valid indices run from 0 to count-1. Example: with sniperHintCount 5, index 4 gives
            // "SNIPER_HINT_4", while 5 or -1 is logged and yields null.
            if (0 > index || index >= count) {
                Debug.LogErrorf(
                    "Illegal hint index '{0}', for role {1}: should be in range [0,{2}]",
                    index,
                    role,
                    count-1
                );
                return null;
            }
            return string.Format(format, index);
        }
    }

    // Bombs
    //———————————————————————————————————————————————————————————————————————————

    static void LoadAreaEffects() {
        // The map is replaced before loading. If a duplicate throws, areaEffects keeps only the
        // entries added before the duplicate.
        areaEffects = new Dictionary<int, AreaEffectDef>();
        List<AreaEffectDef> result;
        LoadDefs("area_effects", out result);
        try {
            // Dictionary.Add throws on a repeated key. The key is the name's hash from
            // AreaEffectDef.Load, so two different names with equal hash codes also count as a
            // collision.
            result.ForEach(x => areaEffects.Add(x.hash, x));
        } catch {
            Debug.LogErrorf("LoadAreaEffects: hash collision detected");
            // Propagate the error, its simply a save against naming two
            // area_effect definitions with the same name (we hash the name
            // to get the map key)
            throw;
        }
    }

    static void LoadBombs() {
        // Same pattern as LoadAreaEffects: a fresh map, filled by hash, with duplicates rethrown
        // after logging.
        bombs = new Dictionary<int, BombDef>();
        List<BombDef> result;
        LoadDefs("bombs", out result);
        try {
            result.ForEach(x => bombs.Add(x.hash, x));
        } catch {
            Debug.LogErrorf("LoadBombs: hash collision detected");
            // Propagate the error, its simply a save against naming two
            // bomb definitions with the same name (we hash the name
            // to get the map key)
            throw;
        }
    }

    /// <summary>
    /// Keyed by name.GetHashCode(), not by the name, so a lookup must hash the name the same way.
    /// </summary>
    public static Dictionary<int, AreaEffectDef> areaEffects;
    public static Dictionary<int, BombDef> bombs;

    /// <summary>
    /// One row of area_effects. The name is kept both as text and as the hash used for the
    /// areaEffects key.
    /// </summary>
    public class AreaEffectDef : ConstantsDef {
        public string name;
        public int hash;
        /// <summary>
        /// Parsed with Enum.Parse from the "type" text; an unknown name throws and aborts the load.
        /// </summary>
        public AreaEffectType type;
        public float triggerRadius;
        public float effectRadius;
        public DamageType damageType;
        /// <summary>
        /// Stores only the hash of the underground effect name; the text itself is not kept.
        /// </summary>
        public int undergroundFX;
        public int damage;
        public float distanceAttenuation; // fraction: 1 => none, 0 => full
        public float innerRadius; // determines at what 'distance band' the distance attenuation starts
        /// <summary>
        /// delay, duration and frequency are read as plain floats; this class does not use them
        /// itself.
        /// </summary>
        public float delay;
        public float duration;
        public float frequency;
        public float custom; // for what you want

        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "name":
                        csv.Read(ref name);
                        // The hash is computed as soon as the name is read. A row without a name
                        // column leaves hash 0 and name null.
                        hash = name.GetHashCode();
                        break;
                    case "type":
                        type = (AreaEffectType)Enum.Parse(typeof(AreaEffectType), csv.ReadString());
                        break;
                    case "trig_r":
                        csv.Read(ref triggerRadius);
                        break;
                    case "fx_r":
                        csv.Read(ref effectRadius);
                        break;
                    case "dmg_t":
                        // Like "type", this must match a DamageType member name exactly.
                        damageType = (DamageType)Enum.Parse(typeof(DamageType), csv.ReadString());
                        break;
                    case "underground_fx":
                        var str = string.Empty;
                        csv.Read(ref str);
                        // An empty cell still hashes, giving the hash of the empty string rather
                        // than 0.
                        undergroundFX = str.GetHashCode();
                        break;
                    case "dmg":
                        csv.Read(ref damage);
                        break;
                    case "dist_a":
                        csv.Read(ref distanceAttenuation);
                        break;
                    case "in_r":
                        csv.Read(ref innerRadius);
                        break;
                    case "delay":
                        csv.Read(ref delay);
                        break;
                    case "dur":
                        csv.Read(ref duration);
                        break;
                    case "freq":
                        csv.Read(ref frequency);
                        break;
                    case "cust":
                        csv.Read(ref custom);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: {0}", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }

        public override string ToString() {
            return string.Format(
                "name={0} type={1} trig_r={2} fx_r={3} dmg_t={4} dmg={5} dur={6} freq={7}",
                name,
                type,
                triggerRadius,
                effectRadius,
                damageType,
                damage,
                duration,
                frequency
            );
        }
    }

    /// <summary>
    /// One row of bombs. explosionName holds the name of an area effect; it is stored as text here
    /// and not resolved against areaEffects.
    /// </summary>
    public class BombDef : ConstantsDef {
        public string name;
        public int hash;
        public string prefabName;
        public float lifeTime;
        public float disarmTime;
        public float disarmRange;
        public bool detectMotion;
        public string explosionName; // area effect

        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "name":
                        csv.Read(ref name);
                        // Same keying as AreaEffectDef: bombs are stored under the hash of this
                        // name.
                        hash = name.GetHashCode();
                        break;
                    case "p_name":
                        csv.Read(ref prefabName);
                        break;
                    case "life_t":
                        csv.Read(ref lifeTime);
                        break;
                    case "disarm_t":
                        csv.Read(ref disarmTime);
                        break;
                    case "disarm_r":
                        csv.Read(ref disarmRange);
                        break;
                    case "d_motion":
                        csv.Read(ref detectMotion);
                        break;
                    case "e_name":
                        csv.Read(ref explosionName);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: {0}", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }

        public override string ToString() {
            return String.Format(
                "name={0} p_name={1} life_t={2} disarm_t={3} disarm_r={4} d_motion={5} e_name={6}",
                name,
                prefabName,
                lifeTime,
                disarmTime,
                disarmRange,
                detectMotion,
                explosionName
            );
        }
    }

    // Bookie Bets
    //———————————————————————————————————————————————————————————————————————————

    public struct BetDef {
        /// <summary>
        /// Bets are matched by this id in FindBet, and 0 is what a failed lookup returns.
        /// </summary>
        public int id;
        public string what;
        public string crit;
        public string text;
        public string desc;
        public string pid;
        public int odds;

        // For sfx event tagging.
        public bool Accept(bool thief) {
            // Sorts a bet's "what" into the thief side (escape, use) or the other side (destroy,
            // kill, win). Any other value, including null, belongs to neither side.
            switch (what) {
            case "escape":
            case "use":
                return thief;
            case "destroy":
            case "kill":
            case "win":
                return !thief;
            }
            return false;
        }

        /// <summary>
        /// Builds "gold:&lt;cost&gt;" or "cash:&lt;cost&gt;" from the bundle; any payment model
        /// other than Gold, including Free, is written as cash. Example: a Gold bundle with
        /// baseCost 50 gives "gold:50", the same shape that clan_create_cost is parsed from.
        /// </summary>
        public string Ante(Constants.ProductBundle p) {
            return string.Format(
                "{0}:{1}",
                p.paymentModel == Constants.PaymentModel.Gold ? "gold" : "cash",
                p.baseCost
            );
        }

        private static string FormatText(string text, string crit) {
            var bible = TextBible.instance;
            // Keys ending in "_x" name templates whose {0} placeholder takes crit; other keys are
            // returned as looked up. Both text and desc go through this.
            return text.EndsWith("_x") ?
                string.Format(bible.GetText("bookie_text", text), crit) :
                    bible.GetText("bookie_text", text);
        }

        public string FormattedText() {
            return FormatText(text, crit);
        }

        public string FormattedDesc() {
            return FormatText(desc, crit);
        }
    }

    public static List<BetDef> bets;

    /// <summary>
    /// Linear search over bets, which LoadBets fills only when a bookie event loads its data, so
    /// bets may still be null. On a miss, bet is a default struct with id 0.
    /// </summary>
    public static bool FindBet(int id, out BetDef bet) {
        for (int i = 0, j = bets.Count; i < j; i += 1) {
            var x = bets[i];
            if (x.id == id) {
                bet = x;
                return true;
            }
        }
        bet = new BetDef{};
        return false;
    }

    /// Load bookie bet csv.
    public static void LoadBets() {
        // The capacity of 20 is only an initial size; the list grows as needed.
        bets = new List<BetDef>(20);
        Meta.Instance.LoadCsv(
            "bookie_bets",
            (csv) => {
                do {
                    // BetDef is a struct: each field is read by ref into this local and the
                    // finished copy is appended after the row.
                    var bet = new BetDef{};
                    csv.ReadAll(
                        (x) => {
                            switch (x) {
                            case "id":
                                csv.Read(ref bet.id);
                                break;
                            case "what":
                                csv.Read(ref bet.what);
                                break;
                            case "crit":
                                csv.Read(ref bet.crit);
                                break;
                            case "text":
                                csv.Read(ref bet.text);
                                break;
                            case "desc":
                                csv.Read(ref bet.desc);
                                break;
                            case "pid":
                                csv.Read(ref bet.pid);
                                break;
                            case "odds":
                                csv.Read(ref bet.odds);
                                break;
                            default:
                                // Unknown columns are skipped silently here, unlike most loaders
                                // in this file, which log them.
                                csv.Skip();
                                break;
                            }
                        }
                    );
                    bets.Add(bet);
                } while (false == csv.done);
            },
            true
        );
    }

    // Challenges
    //———————————————————————————————————————————————————————————————————————————

    public class ChallengeBase : ConstantsDef {
        string _rewards;
        /// <summary>
        /// Parsed again on every access, so callers that loop should keep the result. Example:
        /// "gold:5,cash:100" gives {gold: 5, cash: 100}; a repeated id keeps the last count, and a
        /// pair without ':' or with a non-numeric count throws.
        /// </summary>
        public Dictionary<string, int> rewards {
            get {
                string[] pairs = _rewards.Split(',');
                var data_out = new Dictionary<string, int>();
                for (int i = 0; i < pairs.Length; i++) {
                    var splitIt = pairs[i].Split(':');
                    data_out[splitIt[0]] = int.Parse(splitIt[1]);
                }

                return data_out;
        
            }
        }

        string _id;
        public string id {
            get { return _id; }
        }

        /// <summary>
        /// Comparison text stored as read; this class does not interpret it.
        /// </summary>
        string _comparator;
        public string comparator {
            get { return _comparator; }
        }

        /// <summary>
        /// Stored as text, unlike Achievement.value, which is read as an int.
        /// </summary>
        string _value;
        public string value {
            get { return _value; }
        }

        string _itemId;
        public string itemID {
            get{ return _itemId; }
        }

        string _stat_to_watch;
        public string stat {
            get { return _stat_to_watch; }
        }

        string _profile_to_watch;
        public string profile_stat {
            get { return _profile_to_watch; }
        }

        AchievementProgressFormat _progressFormat;
        public AchievementProgressFormat progressFormat {
            get { return _progressFormat; }
        }

        /// <summary>
        /// Returns the first non-null value in dictionary enumeration order, or null when every
        /// value is null or the dictionary is empty.
        /// </summary>
        public static ChallengeMessage FindActiveChallenge(Dictionary<int, ChallengeMessage> challengeMessages) {
            foreach(var kvp in challengeMessages){
                if (kvp.Value != null) {
                    return kvp.Value;
                }
            }
            return null;
        }

        public static int GetCurrentAmount(Dictionary<string, int> dictionary, Constants.ChallengeBase challenge) {
            // When stat is "consumed", the count comes from the inventory slot that holds itemID:
            // the key is "gadget_" plus the slot key, and a missing key counts as 0.
            if (false == string.IsNullOrEmpty(challenge.stat) && challenge.stat == "consumed") {
                foreach (var kvp in PlayerProfile.instance.inventory) {
                    if (kvp.Value.commodity.productID == challenge.itemID) {
                        var key = string.Concat("gadget_", kvp.Key);
                        // Only the first matching inventory slot is consulted.
                        return dictionary.ContainsKey(key) ? dictionary[key] : 0;
                    }
                }
            } else if (false == string.IsNullOrEmpty(challenge.profile_stat)) {
                // Profile stats bypass the dictionary: only lastLevel and lastRank are supported,
                // and anything else is logged and counts as 0.
                switch (challenge.profile_stat) {
                case "lastLevel":
                    return PlayerProfile.instance.lastLevel;
                case "lastRank":
                    return PlayerProfile.instance.lastRank;
                }
                Debug.LogErrorf("INVALID PROFILE STAT: {0} NOT SUPPORTED YET", challenge.profile_stat);
                return 0;
            } else {
                // The default path reads the stat by name, giving 0 when the dictionary has no
                // entry for it.
                return dictionary.ContainsKey(challenge.stat) ? dictionary[challenge.stat] : 0;
            }

            // Reached only when stat is "consumed" but no inventory slot holds itemID.
            return 0;
        }

        // ConstantsDef »»————
        public void Load(ParseCsv csv) {
            // Each header is routed through HandleElement, so derived classes add columns by
            // overriding it and delegating the rest to this switch.
            csv.ReadAll(
                (x) => {
                    HandleElement(x, csv);
                }
            );
        }

        /// <summary>
        /// Derived classes match their own headers first and pass the others down; an override must
        /// still consume the cell for every header it handles.
        /// </summary>
        protected virtual void HandleElement(string x, ParseCsv csv) {
            switch (x) {
            case "disabled":
                csv.Skip();
                break;
            case "allow_old":
            // allow_old and inactive are consumed but not stored, so inactive rows are still
            // loaded.
            case "inactive":
                csv.Skip();
                break;
            case "id":
                csv.Read(ref _id);
                break;
            case "stat_to_watch":
                csv.Read(ref _stat_to_watch);
                break;
            case "profile_to_watch":
                csv.Read(ref _profile_to_watch);
                break;
            case "itemid":
                csv.Read(ref _itemId);
                break;
            case "comparator":
                csv.Read(ref _comparator);
                break;
            case "value":
                csv.Read(ref _value);
                break;
            case "rewards":
                csv.Read(ref _rewards);
                break;
            case "progress_format":
                var fmt = string.Empty;
                csv.Read(ref fmt);
                // An empty cell means Default; otherwise the text must name an
                // AchievementProgressFormat member or the load throws.
                if (string.IsNullOrEmpty(fmt)) {
                    _progressFormat = AchievementProgressFormat.Default;
                } else {
                    _progressFormat = (AchievementProgressFormat)(Enum.Parse(typeof(AchievementProgressFormat), fmt));
                }
                break;
            default:
            Debug.LogErrorf("Unknown csv: '{0}'", x);
                csv.Skip();
                break;
            }
        }
        // ConstantsDef ««————
    }

    /// <summary>
    /// Adds no fields; it only consumes the time_to_complete column so the base class does not log
    /// it as unknown.
    /// </summary>
    public class SpecialChallenge : ChallengeBase {
        // ChallengeBase »»————
        protected override void HandleElement(string x, ParseCsv csv) {
            switch (x) {
            case "time_to_complete":
                // A little smell: Column not used by special challenge.
                csv.Skip();
                break;
            default:
                base.HandleElement(x, csv);
                break;
            }
        }
        // ChallengeBase ««————
    }

    public class DailyChallenge : ChallengeBase {
        /// <summary>
        /// The daily challenge level is kept as text, as read from the CSV.
        /// </summary>
        string _level;
        public string level {
            get { return _level; }
        }

        // ChallengeBase »»————
        protected override void HandleElement(string x, ParseCsv csv) {
            switch (x) {
            case "level":
                csv.Read(ref _level);
                break;
            default:
                base.HandleElement(x, csv);
                break;
            }
        }
        // ChallengeBase ««————
    }

    public class StaticChallenge : ChallengeBase {
        /// <summary>
        /// Read from the skip_cost column and exposed as skipCost.
        /// </summary>
        int _cost;
        public int skipCost {
            get { return _cost; }
        }

        // ChallengeBase »»————
        protected override void HandleElement(string x, ParseCsv csv) {
            switch (x) {
            case "skip_cost":
                csv.Read(ref _cost);
                break;
            default:
                base.HandleElement(x, csv);
                break;
            }
        }
        // ChallengeBase ««————

    }

    /// <summary>
    /// Replaced wholesale by each LoadChallenges call through LoadDefs.
    /// </summary>
    public static List<StaticChallenge> Challenges;

    public static void LoadChallenges() {
        LoadDefs<StaticChallenge>("challenge_standard", out Challenges);
    }

    public static List<SpecialChallenge> SpecialChallenges;

    public static void LoadSpecialChallenges() {
        LoadDefs<SpecialChallenge>("challenge_special", out SpecialChallenges);
    }

    public static List<DailyChallenge> DailyChallenges;

    public static void LoadDailyChallenges() {
        LoadDefs<DailyChallenge>("challenge_daily", out DailyChallenges);
    }

    /// <summary>
    /// Returns the first challenge with the id, or null; SpecialChallenges must be loaded.
    /// </summary>
    public static SpecialChallenge FindSpecialChallenge(string id) {
        // Little smell: Linear search of loaded data.
        foreach (var challenge in SpecialChallenges) {
            if (challenge.id == id) {
                 return challenge;
            }
        }
        return null;
    }

    public static DailyChallenge FindDailyChallenge(string id) {
        // Little smell: Linear search of loaded data.
        foreach (var challenge in DailyChallenges) {
            if (challenge.id == id) {
                 return challenge;
            }
        }
        return null;
    }

    // Events
    //———————————————————————————————————————————————————————————————————————————

    public struct EventDef {
        /// <summary>
        /// A positive id marks a real event; the default struct returned by failed lookups has id
        /// 0.
        /// </summary>
        public int id;
        public EventTag tag;
        public DateTime start;
        public DateTime end;
        public string text;

        public bool valid {
            // Only the id is checked; the dates do not affect validity.
            get { return (id > 0); }
        }

        public bool IsActiveAt(DateTime t) {
            // Both ends are inclusive, so an event whose end equals now is still active. A zero id
            // is never active, whatever its dates.
            return (id > 0) && start <= t && t <= end;
        }
    }

    /// <summary>
    /// Both spellings map to 0, so Enum.Parse accepts either from the CSV and the two compare equal
    /// in switches.
    /// </summary>
    public enum EventTag {
        bookie_bets = 0,
        BOOKIE_BETS = 0,
    }

    /// <summary>
    /// Loads the data an event depends on, on demand. Bookie bets are loaded once: later calls do
    /// nothing while bets is non-null.
    /// </summary>
    static void LoadEventData(EventTag tag) {
        switch (tag) {
        case EventTag.bookie_bets:
            if (null == bets) {
                LoadBets();
            }
            break;
        }
    }

    /// <summary>
    /// rewards is parsed from the row's "rewards" cell by StringToIntTable.
    /// </summary>
    public struct EventRewardDef {
        public EventTag tag;
        public int minwin;
        public int topx;
        public string text;
        public string wintext;
        public Dictionary<string, int> rewards;
    }

    public static List<EventDef> events;
    public static List<EventRewardDef> eventRewards;

    /// Find first active event.
    public static bool GetCurrentEvent(out EventDef e) {
        // Returns the first event, in CSV order, that is active at the current time, and makes
        // sure its data is loaded. On no match, e is a default struct with id 0.
        var now = Brameren.TimeHelper.nowDT;
        if (null != events) {
            for (int i = 0, j = events.Count; i < j; i += 1) {
                var x = events[i];
                if (x.IsActiveAt(now)) {
                    LoadEventData(x.tag);
                    e = x;
                    return true;
                }
            }
        }
        e = new EventDef{};
        return false;
    }

    /// <summary>
    /// Like GetCurrentEvent but filtered by tag, with the data loaded on a hit; an event that is
    /// not loaded or not active returns false.
    /// </summary>
    public static bool IsCurrentEvent(EventTag tag) {
        var now = Brameren.TimeHelper.nowDT;
        if (null != events) {
            for (int i = 0, j = events.Count; i < j; i += 1) {
                var x = events[i];
                if (x.tag == tag) {
                    if (x.IsActiveAt(now)) {
                        LoadEventData(tag);
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// Load event schema.
    public static void LoadEvents() {
        // The lists are replaced rather than cleared, so a reader still holding the old lists
        // keeps a consistent view.
        events = new List<EventDef>(20);
        eventRewards = new List<EventRewardDef>(60);
        Meta.Instance.LoadCsv(
            "event_season",
            (csv) => {
                do {
                    var current = new EventDef{};
                    csv.ReadAll(
                        (x) => {
                            switch (x) {
                            case "id":
                                csv.Read(ref current.id);
                                break;
                            case "tag":
                                current.tag = (EventTag)Enum.Parse(typeof(EventTag), csv.ReadString());
                                break;
                            case "start":
                                // The timestamp must be exactly 12 digits (year, month, day, hour,
                                // minute) or ParseExact throws. The null provider means the
                                // current culture is used.
                                current.start = DateTime.ParseExact(
                                    csv.ReadString(), "yyyyMMddHHmm", null
                                );
                                break;
                            case "end":
                                current.end = DateTime.ParseExact(
                                    csv.ReadString(), "yyyyMMddHHmm", null
                                );
                                break;
                            case "text":
                                csv.Read(ref current.text);
                                break;
                            default:
                                csv.Skip();
                                break;
                            }
                        }
                    );
                    // Rows are kept even when their id is 0; such events are never valid or
                    // active.
                    events.Add(current);
                } while (false == csv.done);
            },
            true
        );

        Meta.Instance.LoadCsv(
            "event_rewards",
            (csv) => {
                do {
                    var current = new EventRewardDef{};
                    csv.ReadAll(
                        (x) => {
                            switch (x) {
                            case "tag":
                                current.tag = (EventTag)Enum.Parse(typeof(EventTag), csv.ReadString());
                                break;
                            case "minwin":
                                csv.Read(ref current.minwin);
                                break;
                            case "topx":
                                csv.Read(ref current.topx);
                                break;
                            case "text":
                                csv.Read(ref current.text);
                                break;
                            case "wintext":
                                csv.Read(ref current.wintext);
                                break;
                            case "rewards":
                                current.rewards = StringToIntTable(
                                    csv.ReadString(string.Empty)
                                );
                                break;
                            default:
                                csv.Skip();
                                break;
                            }
                        }
                    );
                    eventRewards.Add(current);
                } while (false == csv.done);
            },
            true
        );

        // Loads the data of events already active at load time, so bets are ready before the first
        // GetCurrentEvent call.
        var now = Brameren.TimeHelper.nowDT;
        for (int i = 0, j = events.Count; i < j; i += 1) {
            var x = events[i];
            if (x.IsActiveAt(now)) {
                LoadEventData(x.tag);
            }
        }
    }

    /// <summary>
    /// Converts a rewards cell into a key to int map using the Brameren tokenizer. The result is
    /// never null: an empty or unparsable cell gives an empty map.
    /// </summary>
    static unsafe Dictionary<string, int> StringToIntTable(string s) {
        var table = new Dictionary<string, int>();

        Brameren.Parse.Text(s, (str, end) => {
            while (true) {
                Brameren.ParseValue value;
                var next = Brameren.Parse.Token(out value, str, end);
                // An optional comma between entries is consumed before the next key.
                if (next == Brameren.ParseToken.Comma) {
                    next = Brameren.Parse.Token(out value, str, end);
                }
                // Each entry must start with a Let token that carries the key; any other token
                // ends parsing, which is also how the end of the text stops the loop.
                if (next != Brameren.ParseToken.Let) {
                    break;
                }
                var key = value.ToString(next);
                next = Brameren.Parse.Token(out value, str, end);
                // The value token is converted with 0 as its fallback, and a repeated key
                // overwrites the earlier value.
                table[key] = value.ToInt(next, 0);
            }
        });

        return table;
    }

    // Gacha
    //———————————————————————————————————————————————————————————————————————————

    public class GachaToken : Commodity, ConstantsDef {
        string _productID;
        bool _available;
        CommodityQuality _quality;
        int _minRank;
        int _tariff;
        string _icon;

        // Commodity »»————
        public override string productID {
            get { return _productID; }
        }

        public override bool available {
            get { return _available; }
        }

        /// <summary>
        /// The human-readable name is the localised description, looked up on every access.
        /// </summary>
        public override string humanReadableID {
            get { return description; }
        }

        public override ProductType productType {
            get { return ProductType.Gacha; }
        }

        public override CommodityQuality quality {
            get { return _quality; }
        }

        public override int minRank {
            get { return _minRank; }
        }

        public override string icon {
            get { return _icon; }
        }

        public override string description {
            get { return TextBible.instance.GetText("gacha_tokens_description_text", _productID); }
        }
        // Commodity ««————

        public int tariff {
            // Tokens needed per key; HaveGachaKeyFor divides the available token count by this.
            get { return _tariff; }
        }

        // ConstantsDef »»————
        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "pid":
                        csv.Read(ref _productID);
                        break;
                    case "available":
                        csv.Read(ref _available);
                        break;
                    case "quality":
                        var qualString = default(string);
                        csv.Read(ref qualString);
                        _quality = (CommodityQuality)Enum.Parse(typeof(CommodityQuality), qualString);
                        break;
                    case "minrank":
                        csv.Read(ref _minRank);
                        break;
                    case "tariff":
                        csv.Read(ref _tariff);
                        break;
                    case "icon":
                        csv.Read(ref _icon);
                        break;
                    // These columns are consumed but not stored on the token.
                    case "table":
                    case "multidraw":
                    case "draws":
                        csv.Skip();
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: {0}", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    public static List<GachaToken> GachaTokens;

    static void LoadGachaTokens() {
        LoadDefs<GachaToken>("gacha_tokens", out GachaTokens);
    }

    /// <summary>
    /// typeIndex is a position in GachaTokens, which is CSV row order. The result is true when the
    /// available tokens divided by the tariff is positive.
    /// </summary>
    public static bool HaveGachaKeyFor(int typeIndex) {
        var def = GachaTokens[typeIndex];
        return (PlayerProfile.instance.GetAvailableTokens(def) / def.tariff) > 0;
    }

    // Misc Products
    //———————————————————————————————————————————————————————————————————————————

    public class MiscProduct : Commodity, ConstantsDef {
        /// <summary>
        /// Only the product ID and availability come from the CSV; every other Commodity member
        /// returns a fixed value.
        /// </summary>
        string _productID;
        bool _available;

        // Commodity »»————
        public override string productID {
            get { return _productID; }
        }

        public override bool available {
            get { return _available; }
        }

        public override string humanReadableID {
            get { return string.Empty; }
        }

        public override ProductType productType {
            get { return ProductType.Misc; }
        }

        public override CommodityQuality quality {
            get { return CommodityQuality.Bronze; }
        }

        public override int minRank {
            get { return 0; }
        }

        public override string icon {
            get { return string.Empty; }
        }

        public override string description {
            get { return string.Empty; }
        }
        // Commodity ««————

        // ConstantsDef »»————
        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "pid":
                        csv.Read(ref _productID);
                        break;
                    case "available":
                        csv.Read(ref _available);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: {0}", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    public static List<MiscProduct> MiscProducts;

    static void LoadMiscProducts() {
        // MiscProducts are indexed by LinkCommodities like every other commodity.
        LoadDefs<MiscProduct>("misc_products", out MiscProducts);
    }

    // Titles
    //———————————————————————————————————————————————————————————————————————————

    public class Title {
        /// <summary>
        /// A product ID from the titles CSV for known titles; EncodeTitleStyling checks it against
        /// KnownTitles.
        /// </summary>
        public string id;
        
        string _style;
        public string style {
            get {
                // An explicitly assigned style wins; otherwise the localised styling for id is
                // looked up on every read.
                return _style ?? TextBible.instance.GetText("titles_stylings_text", id);
            }

            set {
                _style = value;
            }
        }

        string _description;
        public string description {
            get {
                // Same fallback as style: a set description wins, otherwise the localised
                // description for id.
                return _description ?? TextBible.instance.GetText("titles_descriptions_text", id);
            }

            set {
                _description = value;
            }
        }

        public TitleDef def;
        public Constants.TitleVariety variety;
        public Constants.CommodityQuality quality;
        /// <summary>
        /// Stored with the title; nothing here sets it.
        /// </summary>
        public DateTime awarded;
    }

    public class TitleDef : Commodity, ConstantsDef {
        // This is the productID as defined by Meta
        string _pid;
        CommodityQuality _quality;
        TitleVariety _variety;

        // Commodity »»————
        public override string productID {
            get { return _pid; }
        }

        public override bool available {
            // Titles are always available, whatever the CSV says.
            get { return true; }
        }

        public override string humanReadableID {
            // The human-readable name is the localised styling text.
            get { return style; }
        }

        public override ProductType productType {
            get { return ProductType.Title; }
        }

        public override CommodityQuality quality {
            get { return _quality; }
        }

        public override int minRank {
            // -1 sits below any rank, so a bundle containing a title gets a minRank of -1 through
            // ProductBundle.minRank.
            get { return -1; }
        }

        public override string icon {
            get { return string.Empty; }
        }

        public override string description {
            get { return TextBible.instance.GetText("titles_descriptions_text", _pid); }
        }
        // Commodity ««————

        public TitleVariety variety {
            get { return _variety; }
        }

        public string style {
            get { return TextBible.instance.GetText("titles_stylings_text", _pid); }
        }

        // ConstantsDef »»————
        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "pid":
                        csv.Read(ref _pid);
                        break;
                    case "quality":
                        var qualString = string.Empty;
                        csv.Read(ref qualString);
                        _quality = (CommodityQuality)Enum.Parse(typeof(CommodityQuality), qualString);
                        break;
                    case "variety":
                        var varString = string.Empty;
                        csv.Read(ref varString);
                        _variety = (TitleVariety)Enum.Parse(typeof(TitleVariety), varString);
                        break;
                    // Consumed but not stored.
                    case "minbotlevel":
                        csv.Skip();
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    /// <summary>
    /// Known titles keyed by pid. Encode and decode use this to tell CSV titles from custom ones.
    /// </summary>
    public static Dictionary<string, TitleDef> KnownTitles;


    public static void LoadKnownTitles() {
        List<TitleDef> titles;
        LoadDefs<TitleDef>("titles", out titles);
        var count = titles.Count;
        KnownTitles = new Dictionary<string, TitleDef>(count);
        for (int i = 0; i < count; ++i) {
            var definition = titles[i];
            // Dictionary.Add throws on a repeated pid, which aborts Load.
            KnownTitles.Add(definition.productID, definition);
        }
    }

    public static string EncodeTitleStyling(Constants.Title title) {
        // Note, problem domain
        //    * We want to encode a titleDef as a title
        //    * TitleDef.styling has text from loc, and is therefore out of scope
        // Encoding output allows us to recreate title def object
        // If titleDef loaded from file, use that, otherwise its a custom, just send Title.styling as is
        var encodeTitleOutput = string.Empty;
        // A null title encodes as the empty string.
        if (null != title) {
            if (KnownTitles.ContainsKey(title.id)) {
                // Known titles travel as their id so the receiver can localise the styling itself.
                encodeTitleOutput = title.id;
            } else {
                // Custom titles send their style text as is.
                encodeTitleOutput = title.style;
            }
        }
        return encodeTitleOutput;
    }

    /// <summary>
    /// Mirrors EncodeTitleStyling: a known id becomes its localised styling, and anything else,
    /// such as custom style text, is returned unchanged.
    /// </summary>
    public static string DecodeTitleStyling(string id) {
        // Note, problem domain
        // Decode reverses the EncodeTitleStyling, the only dependency is the TextBible
        // if not in TextBible, just return as is

        var decodeTitleStyle = string.Empty;
        TitleDef title;
        if(KnownTitles.TryGetValue(id, out title)){
            decodeTitleStyle = TextBible.instance.GetText("titles_stylings_text", id);
        } else {
            decodeTitleStyle = id;
        }
        return decodeTitleStyle;
    }

    // Player Levels
    //———————————————————————————————————————————————————————————————————————————

    public class PlayerLevel : ConstantsDef {
        /// <summary>
        /// The experience threshold of this level. ComputePlayerLevel relies on the rows being
        /// sorted by ascending xp.
        /// </summary>
        long _xp;
        public long xp {
            get { return _xp; }
        }

        int _stamina;
        public int stamina {
            get { return _stamina; }
        }

        int _health;
        public int health {
            get { return _health; }
        }

        float _maxAdrenaline;
        public float maxAdrenaline {
            get { return _maxAdrenaline; }
        }

        float _sniperLossScale;
        public float sniperLossScale {
            get { return _sniperLossScale; }
        }

        float _sniperGainScale;
        public float sniperGainScale {
            get { return _sniperGainScale; }
        }

        // ConstantsDef »»————
        public void Load(Brameren.ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "xp":
                        // Read as a long, so thresholds may exceed the int range.
                        csv.Read(ref _xp);
                        break;
                    case "stamina":
                        csv.Read(ref _stamina);
                        break;
                    case "health":
                        csv.Read(ref _health);
                        break;
                    case "max_adrenaline":
                        csv.Read(ref _maxAdrenaline);
                        break;
                    case "sniper_loss_scale":
                        csv.Read(ref _sniperLossScale);
                        break;
                    case "sniper_gain_scale":
                        csv.Read(ref _sniperGainScale);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    /// <summary>
    /// One row per level in ascending xp order. The index of a row is the level value used by the
    /// helpers below.
    /// </summary>
    public static List<PlayerLevel> PlayerLevels;

    public static int ComputePlayerLevel(long xp) {
        // Binary search over the sorted level thresholds.
        var b = PlayerLevels.Count - 1;
        // The loop narrows a window that starts at a and spans b more rows, looking for the first
        // row whose threshold is not below xp.
        var a = 0;
        while (0 < b) {
            var m = a;
            var x = b / 2;
            m += x;
            var data = PlayerLevels[m];
            // When the middle row is below xp, the window moves past it; otherwise it shrinks to
            // the lower half.
            if (data.xp < xp) {
                a = m + 1;
                b -= x + 1;
            } else {
                b = x;
            }
        }

        // Check against the case that we find the 'next' level item instead.
        var match = PlayerLevels[a];
        // Steps back when the row found is above xp, giving the last level whose threshold is at
        // most xp. Example with thresholds 0, 100, 300 and 600: xp 150 gives 1, xp 300 gives 2, xp
        // 1000 gives 3, and negative xp gives 0. The table must hold at least one row.
        if (0 < a && match.xp > xp) {
            --a;
        }
        // A zero-based index into PlayerLevels.
        return a;
    }

    public static int GetStaminaForPlayerLevel(int level) {
        // Out-of-range levels clamp to the first or last row; for example level 99 with 50 rows
        // reads row 49, and -3 reads row 0.
        level = Mathf.Clamp(level, 0, PlayerLevels.Count - 1);
        return PlayerLevels[level].stamina;
    }

    public static int GetHealthForPlayerLevel(int level) {
        level = Mathf.Clamp(level, 0, PlayerLevels.Count - 1);
        return PlayerLevels[level].health;
    }

    public static float GetMaxAdrenalineForPlayerLevel(int level) {
        level = Mathf.Clamp(level, 0, PlayerLevels.Count - 1);
        return PlayerLevels[level].maxAdrenaline;
    }

    public static long GetExperienceForPlayerLevel(int level) {
        level = Mathf.Clamp(level, 0, PlayerLevels.Count - 1);
        // The xp threshold of the clamped level, i.e. the same values ComputePlayerLevel searches.
        return PlayerLevels[level].xp;
    }

    public static void LoadPlayerLevels() {
        LoadDefs<PlayerLevel>("levels", out PlayerLevels);
    }

    // Player Ranks
    //———————————————————————————————————————————————————————————————————————————

    public class PlayerRank : ConstantsDef {
        // Customers required for this rank.
        int _customers;
        /// <summary>
        /// Customer threshold of this rank. ComputePlayerRankIndex needs these ascending by row.
        /// </summary>
        public int customers {
            get { return _customers; }
        }

        // Bots from this level of ranks expect this min level opponent.
        int _min_expected_level;
        public int minExpectedLevel {
            get { return _min_expected_level; }
        }

        // Bots from this level of ranks expect this max level opponent.
        int _max_expected_level;
        public int maxExpectedLevel {
            get { return _max_expected_level; }
        }

        // ConstantsDef »»————
        public void Load(Brameren.ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "customers":
                        csv.Read(ref _customers);
                        break;
                    case "min_expected_level":
                        csv.Read(ref _min_expected_level);
                        break;
                    case "max_expected_level":
                        csv.Read(ref _max_expected_level);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    /// <summary>
    /// Rank rows in ascending customer order. Bot lookups in Thief and Sniper also pair these rows
    /// with bot rows by index.
    /// </summary>
    public static List<PlayerRank> PlayerRanks;

    public static int ComputePlayerRankIndex(int customers) {
        // Binary search over the sorted rank thresholds.
        var b = PlayerRanks.Count - 1;
        // The same search as ComputePlayerLevel, over customer thresholds.
        var a = 0;
        while (0 < b) {
            var m = a;
            var x = b / 2;
            m += x;
            var data = PlayerRanks[m];
            if (data.customers < customers) {
                a = m + 1;
                b -= x + 1;
            } else {
                b = x;
            }
        }

        // Check against the case that we find the 'next' rank item instead.
        var match = PlayerRanks[a];
        // Example with thresholds 0, 10 and 50: 25 customers give index 1, 50 give 2, and 500 give
        // 2.
        if (0 < a && match.customers > customers) {
            --a;
        }
        return a;
    }

    public static int TransformPlayerRank(int value) {
        // Turns an index into a display rank where higher indices read lower. Example with 20
        // ranks: index 19 shows as 1 and index 0 shows as 20.
        return PlayerRanks.Count - value;
    }

    /// Compute rank as 'value' for UI display.
    ///
    /// This is a [1,Ømega] rank, where 1 is the max rank.
    /// - This is different from player prestige value.
    /// - The game was changed to be 'a worse score is better'.
    ///
    /// At display time, find result index in [0,N] then apply transform; or do
    /// it the other way around. This method encapsulates both.
    public static int ComputePlayerRankForDisplay(int customers) {
        // Example with thresholds 0, 10 and 50 (three ranks): 25 customers give index 1, which
        // displays as 2.
        return TransformPlayerRank(ComputePlayerRankIndex(customers));
    }

    public static int GetCustomersForRank(int rankIndex) {
        // Indices outside the table clamp to the first or last rank.
        rankIndex = Mathf.Clamp(rankIndex, 0, PlayerRanks.Count - 1);
        return PlayerRanks[rankIndex].customers;
    }

    public static bool IsMaxRank(int rankIndex) {
        // Also true for any index beyond the table.
        return (PlayerRanks.Count - 1) <= rankIndex;
    }

    public static void LoadPlayerRanks() {
        LoadDefs<PlayerRank>("ranks", out PlayerRanks);
    }

    // Rank Seasons
    //———————————————————————————————————————————————————————————————————————————

    public static List<RankSeason> RankSeasons;

    /// <summary>
    /// One rank season row. Both start and end must be present, because Load parses them into
    /// DateTimes once the row is read.
    /// </summary>
    public class RankSeason : ConstantsDef {
        string _id;
        public string id {
            get { return _id; }
        }

        public string title {
            get { return TextBible.instance.GetText("rank_season_titles_text", _id); }
        }

        public string description {
            get { return TextBible.instance.GetText("rank_season_description_text", _id); }
        }

        string _startsOn;
        public string startsOn {
            get { return _startsOn; }
        }

        string _endsOn;
        public string endsOn {
            get { return _endsOn; }
        }

        int _participationRank;
        public int participationRank {
            get { return _participationRank; }
        }

        /// <summary>
        /// Raw rewards text, stored unparsed; elite rewards and promos are kept the same way.
        /// </summary>
        string _rewards;
        public string rewards {
            get { return _rewards; }
        }

        string _eliteRewards;
        public string eliteRewards {
            get { return _eliteRewards; }
        }

        string _eliteTitleID;
        public string eliteTitleID {
            get { return _eliteTitleID; }
        }

        string _elitePromos;
        public string elitePromos {
            get { return _elitePromos; }
        }

        DateTime _startsOnDT;
        public DateTime startsOnDT {
            get { return _startsOnDT; }
        }

        DateTime _endsOnDT;
        public DateTime endsOnDT {
            get { return _endsOnDT; }
        }

        // ConstantsDef »»————
        public void Load(Brameren.ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "id":
                        csv.Read(ref _id);
                        break;
                    case "startson":
                        csv.Read(ref _startsOn);
                        break;
                    case "endson":
                        csv.Read(ref _endsOn);
                        break;
                    case "participationrank":
                        csv.Read(ref _participationRank);
                        break;
                    case "rewards":
                        csv.Read(ref _rewards);
                        break;
                    case "eliterewards":
                        csv.Read(ref _eliteRewards);
                        break;
                    case "elitetitle":
                        csv.Read(ref _eliteTitleID);
                        break;
                    case "elitepromos":
                        csv.Read(ref _elitePromos);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );

            // The CSV expects game server date format.
            _startsOnDT = DateTime.ParseExact(_startsOn, "yyyyMMddHHmm", null);
            // A row missing startson or endson leaves the text null and ParseExact throws, failing
            // the load; the format needs exactly 12 digits.
            _endsOnDT = DateTime.ParseExact(_endsOn, "yyyyMMddHHmm", null);
        }

        /// <summary>
        /// Both ends are inclusive and checked against TimeHelper.nowDT on every read.
        /// </summary>
        public bool isActive {
            get {
                var now = Brameren.TimeHelper.nowDT;
                return _startsOnDT <= now && now <= _endsOnDT;
            }
        }

        // ConstantsDef ««————
    }

    public static void LoadRankSeasons() {
        LoadDefs("rank_season", out RankSeasons);
    }

    public static RankSeason GetSeason(string seasonID) {
        // Little smell: Linear search of loaded CSV data.
        RankSeason result = null;
        // Linear scan that returns the first season with the id, or null.
        for (int i = 0; i < RankSeasons.Count; ++i) {
            var f = RankSeasons[i];
            if (f.id == seasonID) {
                result = f;
                break;
            }
        }
        return result;
    }

    public static RankSeason GetCurrentSeason() {
        // Little smell: Linear search of loaded CSV data.
        // Little smell: Encapsulate 'level' as a concern of rank seasons.

        RankSeason result = null;
        // Players below rankSeasonMinLevel see no season at all. Otherwise this returns the first
        // active season in CSV order.
        if (GameGlobals.rankSeasonMinLevel <= PlayerProfile.instance.Level) {
            for (int i = 0; i < RankSeasons.Count; ++i) {
                var season = RankSeasons[i];
                if (season.isActive) {
                    result = season;
                    break;
                }
            }
        }
        return result;
    }

    public static RankSeason GetLastSeason() {
        // Little smell: Linear seach of loaded CSV data.
        // Little smell: Better way to check 'is expired'

        RankSeason result = null;
        if (GameGlobals.rankSeasonMinLevel <= PlayerProfile.instance.Level) {
            // Seasons that ended 1000 days or more ago are never picked, because a candidate must
            // be strictly closer than this.
            var delta = TimeSpan.FromDays(1000);
            var now = TimeHelper.nowDT;
            for (int i = 0; i < RankSeasons.Count; ++i) {
                var season = RankSeasons[i];
                // Picks the ended season whose end is nearest to now; for example, seasons that
                // ended 2 and 10 days ago yield the 2-day one.
                if (!season.isActive && season.endsOnDT < now) {
                    var diff = now - season.endsOnDT;
                    // A tie keeps the earlier row, since only a strictly smaller gap replaces the
                    // choice.
                    if (diff < delta) {
                        delta = diff;
                        result = season;
                    }
                }
            }
        }
        return result;
    }

    public static RankSeason GetNextSeason() {
        // Little smell: Linear search of loaded CSV data.

        RankSeason result = null;
        if (GameGlobals.rankSeasonMinLevel <= PlayerProfile.instance.Level) {
            var delta = TimeSpan.FromDays(1000);
            var now = TimeHelper.nowDT;
            for (int i = 0; i < RankSeasons.Count; ++i) {
                var season = RankSeasons[i];
                // The mirror of GetLastSeason: the upcoming season whose start is nearest, also
                // limited to within 1000 days.
                if (!season.isActive && now < season.startsOnDT) {
                    var diff = season.startsOnDT - now;
                    if (diff < delta) {
                        delta = diff;
                        result = season;
                    }
                }
            }
        }
        return result;
    }

    // Sniper Rating
    //———————————————————————————————————————————————————————————————————————————

    public class SniperRating : ConstantsDef {
        /// <summary>
        /// Must equal the number of thieves stopped exactly for this row to match.
        /// </summary>
        int _num_thieves_stopped;
        public int numThievesStopped {
            get { return _num_thieves_stopped; }
        }

        /// <summary>
        /// A fraction of the match in [0, 1], compared against the played share with a strict
        /// greater-than.
        /// </summary>
        float _min_pct_time;
        public float minPCTTime {
            get { return _min_pct_time; }
        }

        int _rating;
        public int rating {
            get { return _rating; }
        }

        // ConstantsDef »»————
        public void Load(Brameren.ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "num_thieves_stopped":
                        csv.Read(ref _num_thieves_stopped);
                        break;
                    case "min_pct_time":
                        csv.Read(ref _min_pct_time);
                        break;
                    case "rating":
                        csv.Read(ref _rating);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    public static List<SniperRating> SniperRatings;

    public static void LoadSniperRating() {
        LoadDefs<SniperRating>("sniper_rating", out SniperRatings);
    }

    public static int GetSniperRating(int numStopped, float matchDuration, float playTime) {
        int result = 0;
        // Share of the match played, clamped to [0, 1]; for example 90 seconds played of 150 gives
        // 0.6.
        var percentage = Mathf.Min(Mathf.Max(0f, playTime/matchDuration), 1.0f);
        var level = PlayerProfile.instance.Level;

        for (int i = 0; i < SniperRatings.Count; ++i) {
            var data = SniperRatings[i];
            // The first row in CSV order whose stop count matches exactly and whose minimum share
            // is strictly below the played share wins. Example: rows (2, 0.5, rating 3) then (2,
            // 0.0, rating 1) give 3 at a share of 0.6 and 1 at 0.4. No match gives 0.
            if (numStopped == data.numThievesStopped && percentage > data.minPCTTime) {
                result = data.rating;
                break;
            }
        }
        return result;
    }

    // General formatter for currencies (attempting to abstract 'cash' formatting).
    public static string FormatCurrency(int amount) {
        // Chooses a localised general_text key by magnitude, then formats the scaled value into
        // that text.
        var key = string.Empty;
        var val = 0f;
        var floor = 0f;
        const string key_whole = "BALANCE_FULL";

       // Each band divides down and uses a _ZERO key when the fraction is negligible; the plain
       // key otherwise shows decimals.
       if (1000000000 <= amount) {
            val = amount / 1000000000.0f;
            floor = Mathf.Floor(val);
            // Example: 2,500,000,000 gives 2.5 and BALANCE_BILLION; 3,004,000,000 gives 3.004,
            // whose fraction below 0.01 selects BALANCE_BILLION_ZERO.
            key = (val - floor) < 0.01 ? "BALANCE_BILLION_ZERO" : "BALANCE_BILLION";
        } else if (10000000 <= amount) {
            val = amount / 1000000.0f;
            floor = Mathf.Floor(val);
            // The ten-million band tolerates a fraction below 0.1: 12,050,000 gives 12.05 and
            // BALANCE_10MILLION_ZERO, while 12,340,000 gives BALANCE_10MILLION.
            key = (val - floor) < 0.1 ? "BALANCE_10MILLION_ZERO" : "BALANCE_10MILLION";
        } else if (1000000 <= amount) {
            val = amount / 1000000.0f;
            floor = Mathf.Floor(val);
            key = (val - floor) < 0.01 ? "BALANCE_MILLION_ZERO" : "BALANCE_MILLION";
        } else if (10000 <= amount) {
            val = amount / 1000.0f;
            floor = Mathf.Floor(val);
            // Example: 15,000 gives 15.0 and BALANCE_10THOUSAND_ZERO; 12,500 gives 12.5 and
            // BALANCE_10THOUSAND.
            key = (val - floor) < 0.1 ? "BALANCE_10THOUSAND_ZERO" : "BALANCE_10THOUSAND";
        } else if (1000 <= amount) {
            val = amount / 1000.0f;
            floor = Mathf.Floor(val);
            // Example: 2,500 gives 2.5 and BALANCE_THOUSAND; 2,005 gives 2.005, whose fraction
            // below 0.01 selects BALANCE_THOUSAND_ZERO.
            key = ((val - floor) < 0.01) ? "BALANCE_THOUSAND_ZERO" : "BALANCE_THOUSAND";
        } else {
            // Amounts below 1,000, including zero and negatives, use the raw number.
            key = key_whole;
            val = amount;
        }

        // The selected key is replaced by its localised text, which then serves as the format
        // string with the scaled value as {0}.
        key = TextBible.instance.GetText("general_text", key);
        return string.Format(key, val);
    }

    // general wrapper for currency formatting to support approx. +$<amount>, and $<amount>
    public static string FormatPrefixCashFigure(int amount) {
        // The CASH_CODE text wraps the already formatted amount as its {0}.
        var key = TextBible.instance.GetText("general_text", "CASH_CODE");
        return string.Format(key, FormatCurrency(amount));
    }

    // SKUs
    //———————————————————————————————————————————————————————————————————————————

    public class CurrencySKU : Commodity, ConstantsDef {
        const float InvalidPrice = 0f;

        /// <summary>
        /// The SKU object built at the end of Load. productID, title, price and description are all
        /// read through it.
        /// </summary>
        Brameren.IAP.SKU _shared;
        int _amount;
        ProductType _productType;
        string _iconName;
        string _bonusBundleID;
        string _uiPrefab;
        bool _available;
        CommodityQuality _quality;

        // Commodity »»————
        public override string productID {
            get { return _shared.sku; }
        }

        public override bool available {
            get { return _available; }
        }

        public override string humanReadableID {
            get { return _shared.title; }
        }

        public override ProductType productType {
            get { return _productType; }
        }

        public override CommodityQuality quality {
            get { return _quality; }
        }

        public override int minRank {
            get { return 0; }
        }

        public override string icon {
            get { return _iconName; }
        }
        // Commodity ««————

        public Brameren.IAP.SKU sku {
            get { return _shared; }
        }

        public int amount {
            get { return _amount; }
        }

        public string price {
            get { return _shared.price; }
        }

        public float priceAmount {
            get { return _shared.priceAmount; }
        }

        public string iconName {
            get { return _iconName; }
        }

        public override string description {
            get { return _shared.description; }
        }

        public string bonusBundleID {
            get { return _bonusBundleID; }
        }

        public string uiPrefab {
            get { return _uiPrefab; }
        }

        /// <summary>
        /// True only with a SKU object whose priceAmount is positive. ValidGoldSKUS counts these
        /// and GoldSellingReady needs at least one.
        /// </summary>
        public bool Validated {
            get { return null != _shared && 0f < _shared.priceAmount; }
        }

        // ConstantsDef »»————
        public void Load(Brameren.ParseCsv csv) {
            var skuID = default(string);
            var key = default(string);
            // Quality stays Bronze when the row has no quality column.
            var dataQuality = CommodityQuality.Bronze;
            csv.ReadAll(
                (x) => {
                    switch (x) {
                        case "disabled":
                            csv.Skip();
                            break;
                        case "available":
                            csv.Read(ref _available);
                            break;
                        case "sku":
                            csv.Read(ref skuID);
                            break;
                        case "key":
                            csv.Read(ref key);
                            break;
                        case "amount":
                            csv.Read(ref _amount);
                            break;
                        case "icon_name":
                            csv.Read(ref _iconName);
                            break;
                        case "quality":
                            var q = string.Empty;
                            csv.Read(ref q);
                            dataQuality = (CommodityQuality)Enum.Parse(typeof(CommodityQuality), q);
                            break;
                        case "bonus_bundle":
                            csv.Read(ref _bonusBundleID);
                            break;
                        case "ui_prefab":
                            csv.Read(ref _uiPrefab);
                            break;
                        default:
                            Debug.LogErrorf("Unknown csv: {0}", x);
                            csv.Skip();
                            break;
                    }
                }
            );

            // Quality is only assigned once the whole row is read.
            _quality = dataQuality;
            var shopText = string.Empty;
            // The key "gold" marks a Gold SKU with "$$$" as shop text; any other key, including
            // none, gives Cash with empty shop text.
            if ("gold" == key) {
                _productType = ProductType.Gold;
                shopText = "$$$";
            } else {
                _productType = ProductType.Cash;
            }

            // The title and description are localised by SKU id at load time and frozen into the
            // SKU object.
            var localisedTitle = TextBible.instance.GetText("cash_gold_sku_name_text", skuID);
            var localisedDescription = TextBible.instance.GetText("cash_gold_sku_description_text", skuID);

            _shared = new
                Brameren.IAP.SKU(skuID, null, amount, shopText, localisedTitle, localisedDescription, 0, "USD");
        }
        // ConstantsDef ««————
    }

    public static class Currencies {
        /// <summary>
        /// Persistent maps keyed by product ID. UpdateCommodities re-parses known IDs into the
        /// existing objects, so a SKU object stays the same across reloads.
        /// </summary>
        private static readonly Dictionary<string, CurrencySKU> _goldSKUs = new Dictionary<string, CurrencySKU>();

        private static readonly Dictionary<string, CurrencySKU> _cashSKUs = new Dictionary<string, CurrencySKU>();

        private static readonly Dictionary<string, CurrencySKU> _gachaReward = new Dictionary<string, CurrencySKU>();

        /// Unmarshal raw CSV data to a transient list of currency objects.
        private static List<CurrencySKU> UpdateCurrency(string filename, Dictionary<string, CurrencySKU> skus) {
            // Fills or updates the persistent map, then copies its values into a new list for
            // callers.
            UpdateCommodities<CurrencySKU>(filename, skus);

            // I don't want to expose a dictionary to outside callers.
            // This might be a roundabout way of doing it though.
            List<CurrencySKU> result = new List<CurrencySKU>(skus.Count);
            // The list follows dictionary enumeration order.
            result.AddRange(skus.Values);

            return result;
        }

        public static List<CurrencySKU> GoldSKUs;

        public static List<CurrencySKU> CashSKUs;

        public static List<CurrencySKU> GachaRewards;

        /// <summary>
        /// Counts over the whole gold dictionary, including SKUs that Load filters out of GoldSKUs.
        /// </summary>
        public static int ValidGoldSKUS {
            get {
                var res = 0;
                foreach (var sku in _goldSKUs) {
                    if (sku.Value.Validated) {
                        res += 1;
                    }
                }
                return res;
            }
        }

        public static bool GoldSellingReady {
            get {
                bool result = true;
                // Without an in-app purchase service, readiness rests on the SKU count alone.
                if (null != GameData.Instance && null != GameData.Instance.InAppPurchases) {
                    result = GameData.Instance.InAppPurchases.Ready;
                }

                return result && 0 < ValidGoldSKUS;
            }
        }

        public static CurrencySKU FindGoldSKUBySuffix(string suffix) {
            // Note, it is important to use a string comparison instead of ==.
            // The default compare will return different results on Mobile and
            // Web!
            CurrencySKU result = null;
            // Returns the first gold SKU in list order whose product ID ends with the suffix, or
            // null.
            for (int i = 0, j = GoldSKUs.Count; i < j; ++i) {
                var g = GoldSKUs[i];
                if (g.productID.EndsWith(suffix, StringComparison.InvariantCulture)) {
                    result = g;
                    break;
                }
            }
            return result;
        }

        public static void Load() {
            GoldSKUs = UpdateCurrency("gold_purchase", _goldSKUs);

            // Keep only the SKUs with the expected store prefix.
            const string targetIdPrefix = "com.galrenix.svt";
            // Walks backwards so RemoveAt does not shift entries still to be visited. Only the
            // list is filtered; the gold dictionary keeps every SKU.
            for (var i = GoldSKUs.Count - 1; i >= 0; --i) {
                var item = GoldSKUs[i];
                // The comparison is ordinal-free but culture-invariant, matching the suffix search
                // above.
                if (!item.sku.sku.StartsWith(targetIdPrefix, StringComparison.InvariantCulture)) {
                    GoldSKUs.RemoveAt(i);
                }
            }

            // Cash and gacha-reward SKUs are not filtered by prefix.
            CashSKUs = UpdateCurrency("cash_purchase", _cashSKUs);
            GachaRewards = UpdateCurrency("gacha_currency_rewards", _gachaReward);
        }
    }


    // Avatars
    //———————————————————————————————————————————————————————————————————————————

    public class ThiefAvatar : Commodity, ConstantsDef {
        /// <summary>
        /// Asset names read from the prefab and icon_name columns.
        /// </summary>
        public string prefab { get { return _prefab; } }
        public string iconName { get { return _iconName; } }
        string _prefab;
        string _iconName;

        // Commodity Definition
        string _productID;
        public override string productID {
            get { return _productID; }
        }

        bool _available;
        public override bool available {
            get { return _available; }
        }

        string _description;
        /// <summary>
        /// The display name column doubles as both human-readable ID and description.
        /// </summary>
        public override string humanReadableID {
            get { return _description; }
        }

        public override ProductType productType {
            get { return ProductType.Avatar; }
        }

        CommodityQuality _quality;
        public override CommodityQuality quality {
            get { return _quality; }
        }

        public override int minRank {
            get { return 0; }
        }

        public override string icon {
            get { return _iconName; }
        }

        public override string description {
            get { return _description; }
        }

        // ConstantsDef »»————
        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "pid":
                        csv.Read(ref _productID);
                        break;
                    case "available":
                        csv.Read(ref _available);
                        break;
                    case "display name":
                        csv.Read(ref _description);
                        break;
                    case "quality":
                        var qualString = string.Empty;
                        csv.Read(ref qualString);
                        _quality = (CommodityQuality)Enum.Parse(typeof(CommodityQuality), qualString);
                        break;
                    case "prefab":
                        csv.Read(ref _prefab);
                        break;
                    case "icon_name":
                        csv.Read(ref _iconName);
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: {0}", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————
    }

    /// <summary>
    /// Persistent map keyed by product ID, updated in place by UpdateCommodities so avatar objects
    /// survive reloads.
    /// </summary>
    static readonly Dictionary<string, ThiefAvatar> ThiefAvatars
        = new Dictionary<string, ThiefAvatar>();

    static List<ThiefAvatar> ThiefAvatarList;

    static void LoadAvatars() {
        UpdateCommodities<ThiefAvatar>("thief_avatars", ThiefAvatars);
        // The list is rebuilt from the map after each load, for LinkCommodities.
        ThiefAvatarList = new List<ThiefAvatar>(ThiefAvatars.Count);
        ThiefAvatarList.AddRange(ThiefAvatars.Values);
    }

    public static ThiefAvatar FindAvatar(string productId) {
        ThiefAvatar result;
        // Unknown IDs are logged and yield null.
        if (!ThiefAvatars.TryGetValue(productId, out result)) {
            Debug.LogErrorf("Could not find avatar id {0}", productId);
        }

        return result;
    }


    // Masks
    //———————————————————————————————————————————————————————————————————————————

    public class ThiefMask : Commodity, ConstantsDef {
        /// <summary>
        /// Public field behind the read-only asset property.
        /// </summary>
        public string _asset;
        public string asset { get { return _asset; } }

        string _iconName;

        /// <summary>
        /// Set by LoadMaskCollections from the sorted collection order. Masks in no collection keep
        /// 0.
        /// </summary>
        public int stampIndex { get; set; }
        // We cache the value from the subordinate color because we use it a lot.
        public Color stampBackgroundColour { get; private set; }
        /// <summary>
        /// Like the background colour, this keeps its default (all zero, transparent black) when
        /// the cell is empty or missing.
        /// </summary>
        public Color stampNameplateColour { get; private set; }

        /// <summary>
        /// Each value comes from its column on the row; a row without that column leaves 0 (false
        /// for botWearable).
        /// </summary>
        public float dodgeStaminaMult { get; private set; }
        public float dodgeAdrenaline { get; private set; }
        public bool botWearable { get; private set; }

        // Commodity »»————
        string _productID;
        public override string productID {
            get { return _productID; }
        }

        bool _available;
        public override bool available {
            get { return _available; }
        }

        /// <summary>
        /// The name and description are localised by product ID on every access.
        /// </summary>
        public override string humanReadableID {
            get { return TextBible.instance.GetText("masks_name_text", _productID); }
        }

        public override ProductType productType {
            get { return ProductType.Mask; }
        }

        CommodityQuality _quality;
        public override CommodityQuality quality {
            get { return _quality; }
        }

        public override int minRank {
            get { return 0; }
        }

        public override string icon {
            get { return _iconName; }
        }

        public override string description {
            get { return TextBible.instance.GetText("masks_description_text", _productID); }
        }
        // Commodity ««————

        public void Load(ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    case "pid":
                        csv.Read(ref _productID);
                        break;
                    case "available":
                        csv.Read(ref _available);
                        break;
                    case "quality":
                        var qualString = string.Empty;
                        csv.Read(ref qualString);
                        _quality = (CommodityQuality)Enum.Parse(typeof(CommodityQuality), qualString);
                        break;
                    case "asset":
                        csv.Read(ref _asset);
                        break;
                    case "icon_name":
                        csv.Read(ref _iconName);
                        break;
                    case "stamp_bg_colour":
                        var bg = string.Empty;
                        csv.Read(ref bg);
                        // Only a non-empty cell sets the colour, so the default stays in place
                        // otherwise.
                        if (!string.IsNullOrEmpty(bg)) {
                            stampBackgroundColour = ConvertRGBString(bg);
                        }
                        break;
                    case "stamp_nameplate_colour":
                        var nameplate = string.Empty;
                        csv.Read(ref nameplate);
                        if (!string.IsNullOrEmpty(nameplate)) {
                            stampNameplateColour = ConvertRGBString(nameplate);
                        }
                        break;
                    case "dodge_stamina_mult":
                        // The local starts at 1.0 and is copied to the property after the read, so
                        // the property always reflects this column when it is present.
                        var dodgeStaminaMult = 1.0f;
                        csv.Read(ref dodgeStaminaMult);
                        this.dodgeStaminaMult = dodgeStaminaMult;
                        break;
                    case "dodge_adrenaline":
                        var dodgeAdrenaline = 1.0f;
                        csv.Read(ref dodgeAdrenaline);
                        this.dodgeAdrenaline = dodgeAdrenaline;
                        break;
                    case "bot_wear":
                        var botWearable = true;
                        csv.Read(ref botWearable);
                        this.botWearable = botWearable;
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: {0}", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
    }

    // Courtesy conversion function.
    // Accepts "#RRGGBB" by turning the '#' into a hex prefix.
    static Color ConvertRGBString(string str) {
        // Inefficient operation, but this shouldn't be performed in real-time.
        str = str.Replace("#", "0x");

        // "#FF8000" becomes "0xFF8000", which Convert.ToInt32 accepts in base 16, giving 16744448.
        // Text that is not hex throws.
        var tempValue = System.Convert.ToInt32(str, 16);

        // The shifts pull out red, green and blue bytes, so 16744448 becomes (255, 128, 0) with
        // alpha always 255; Color32 converts to Color by dividing each channel by 255.
        Color32 result = new Color32((byte)((tempValue >> 16) & 255), (byte)((tempValue >> 8) & 255), (byte)(tempValue & 255), (byte)255);
        return result;
    }

    /// <summary>
    /// Persistent map of masks by product ID, updated in place across reloads.
    /// </summary>
    static readonly Dictionary<string, ThiefMask> ThiefMasks
        = new Dictionary<string, ThiefMask>();

    static List<ThiefMask> ThiefMaskList;

    static void LoadMasks() {
        // The masks must be in the map first, because mask collections resolve item_id cells
        // through FindMask.
        UpdateCommodities<ThiefMask>("thief_masks", ThiefMasks);
        ThiefMaskList = new List<ThiefMask>(ThiefMasks.Count);
        ThiefMaskList.AddRange(ThiefMasks.Values);

        // Also relies on achievements already loaded, since collections look up achievement_id.
        LoadMaskCollections();
    }

    /// <summary>
    /// Unknown IDs are logged and yield null.
    /// </summary>
    public static ThiefMask FindMask(string productId) {
        ThiefMask result;
        if (!ThiefMasks.TryGetValue(productId, out result)) {
            Debug.LogErrorf("Could not find mask id {0}", productId);
        }
        return result;
    }

    public static ThiefMask ChooseRandomMask(ref int seed) {
        // Draws from every loaded mask, including unavailable ones and ones not bot-wearable. The
        // seed is passed by ref to PRandom.IntRange.
        return ThiefMaskList[PRandom.IntRange(0, ThiefMaskList.Count, ref seed)];
    }

    // Mask Collections
    //———————————————————————————————————————————————————————————————————————————

    public class MaskCollection {
        /// <summary>
        /// Initial capacity of the mask and offset lists; it is not enforced as a limit.
        /// </summary>
        public const int MaxMasks = 6;

        public MaskCollection(string cid) {
            id = cid;
        }

        public string id { get; private set; }

        // little smell: Enum 'best practice' updates to Meta may be difficult.
        public SpreadType spreadType { get; private set; }

        /// <summary>
        /// Masks in the order their item_id cells were read across every row of the collection.
        /// </summary>
        readonly List<ThiefMask> _masks = new List<ThiefMask>(MaskCollection.MaxMasks);
        public List<ThiefMask> masks {
            get { return _masks; }
        }

        /// <summary>
        /// One entry per offset cell read, in read order. Empty or malformed cells still add
        /// Vector3.zero, so the count tracks the offset cells.
        /// </summary>
        readonly List<Vector3> _offsets = new List<Vector3>(MaskCollection.MaxMasks);
        public List<Vector3> offsets {
            get { return _offsets; }
        }

        public Color collectionBackgroundColour { get; private set; }

        /// <summary>
        /// Sort key for MaskCollections. Stays 0 unless a positive value is read.
        /// </summary>
        public int sequence { get; private set; }

        public string description {
            get { return TextBible.instance.GetText(
                "mask_collections_text", id
            ); }
        }

        public Achievement achievement { get; private set; }

        /// <summary>
        /// True when any mask of the collection appears in GadgetsSeen with a count of 0. Masks
        /// missing from that map do not count as new, and no map at all returns false.
        /// </summary>
        public bool ContainsNewItem() {
            var profile = PlayerProfile.instance.GadgetsSeen;
            if (null == profile) {
                return false;
            }

            for (int i = 0, j = masks.Count; i < j; ++i) {
                int seenCount;

                if (profile.TryGetValue(masks[i].productID, out seenCount) && 0 == seenCount) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums the player's available count of each mask, so duplicates count more than once.
        /// </summary>
        public int CountOwnedMasks() {
            var result = 0;
            var profile = PlayerProfile.instance;

            // Doesn't like foreach
            for (int i = 0, j = _masks.Count; i < j; ++i) {
                var mask = _masks[i];
                result += profile.GetAvailableItems(mask);
            }
            return result;
        }

        /// <summary>
        /// Handles one column of a collection row and returns the mask most recently set by
        /// item_id. The caller threads that value through later columns and rows; here it is used
        /// only in offset error messages.
        /// </summary>
        public ThiefMask Read(ThiefMask current, string h, ParseCsv csv) {
            switch (h) {
            case "item_id":
                var maskID = default(string);
                csv.Read(ref maskID);
                if (!string.IsNullOrEmpty(maskID)) {
                    // FindMask logs unknown IDs itself. An unknown ID leaves current null and adds
                    // nothing to the collection.
                    current = FindMask(maskID);
                    if (null == current) {
                        Debug.LogErrorf("Failed to retrieve mask: '{0}'", maskID);
                    }
                    else {
                        _masks.Add(current);
                    }
                } else {
                    Debug.LogErrorf("Mask collection {0} contains an empty mask field", id);
                }
                break;
            case "spread":
                var spreadTypeString = default(string);
                csv.Read(ref spreadTypeString);
                if (!string.IsNullOrEmpty(spreadTypeString)) {
                    spreadType = (SpreadType)(Enum.Parse(typeof(SpreadType), spreadTypeString));
                } else if (SpreadType.Unknown == spreadType) {
                    Debug.LogErrorf("Mask collection {0} contains an empty spread field", id);
                }
                break;
            case "sequence":
                var nextSeq = 0;
                csv.Read(ref nextSeq);
                // Non-positive values are logged only while no sequence is set, and are never
                // stored. A later positive value overwrites an earlier one.
                if (0 >= nextSeq && 0 == sequence) {
                    Debug.LogErrorf("Mask collection {0}: unexpected sequence value {1}", id, nextSeq);
                }
                if (0 < nextSeq) {
                    sequence = nextSeq;
                }
                break;
            case "collection_title_colour":
                var collectionBackground = string.Empty;
                csv.Read(ref collectionBackground);
                if (!string.IsNullOrEmpty(collectionBackground)) {
                    collectionBackgroundColour = ConvertRGBString(collectionBackground);
                }
                break;
            case "achievement_id":
                var achievementID = string.Empty;
                csv.Read(ref achievementID);
                if (!string.IsNullOrEmpty(achievementID)) {
                    // Relies on LoadAchievements having run before Thief.Load.
                    achievement = FindAchievement(achievementID);
                    if (null == achievement) {
                        Debug.LogErrorf("Could not find mask collection achievement '{0}'", achievementID);
                    }
                }
                break;

            // NOTE: It is easier to have the offsets defined per collection instead of per mask. since most collections have the same number of parts.
            case "offset":
                var offsetString = string.Empty;
                var currentVector = Vector3.zero;
                csv.Read(ref offsetString);
                if (!string.IsNullOrEmpty(offsetString)) {
                    var offsets = offsetString.Split(',');
                    // Example: "0.5,1,-2" gives (0.5, 1, -2). float.Parse uses the current
                    // culture. Any other number of parts is logged and leaves the zero vector.
                    if (offsets.Length == 3) {
                        currentVector.x = float.Parse(offsets[0]);
                        currentVector.y = float.Parse(offsets[1]);
                        currentVector.z = float.Parse(offsets[2]);
                    }
                    else {
                        Debug.LogErrorf(
                            "{0} ({1}) offset format error in '{2}'",
                            id,
                            (null == current) ? "NULL" : current.humanReadableID,
                            offsetString
                        );
                    }
                }
                // Added for every offset cell, including empty or malformed ones.
                _offsets.Add(currentVector);
                break;
            default:
                csv.Skip();
                break;
            }
            return current;
        }
    }

    static Dictionary<string, MaskCollection> MaskCollectionMap;

    public static List<MaskCollection> MaskCollections;

    static void LoadMaskCollections() {
        // Rebuilt from scratch on every load; collections are not kept across reloads.
        MaskCollectionMap = new Dictionary<string, MaskCollection>();
        Meta.Instance.LoadCsv("mask_collections",
            (csv) => {
                // Declared outside the row loop, so the current mask carries across rows into
                // later offset messages.
                ThiefMask currentMask = null;
                do {
                    MaskCollection current = null;
                    // Reset to false for each row. The available column must therefore come before
                    // collection_id and the data columns, because those are skipped while this is
                    // false.
                    var isMaskCollectionActive = false;

                    csv.ReadAll(
                        (x) => {
                            switch (x) {
                            case "disabled":
                                csv.Skip();
                                break;
                            case "available":
                                csv.Read(ref isMaskCollectionActive);
                                break;
                            case "collection_id":
                                if (isMaskCollectionActive) {
                                    var collectionID = default(string);
                                    csv.Read(ref collectionID);
                                    // Rows sharing a collection_id merge into one collection, each
                                    // row appending its masks and offsets.
                                    if (false == MaskCollectionMap.TryGetValue(collectionID, out current)) {
                                        current = new MaskCollection(collectionID);
                                        if (isMaskCollectionActive) {
                                            MaskCollectionMap.Add(collectionID, current);
                                        }
                                    }
                                } else {
                                    csv.Skip();
                                }
                                break;
                            default:
                                if (isMaskCollectionActive) {
                                    // current is set by the collection_id column, so in an active
                                    // row that column must come before the other data columns.
                                    currentMask = current.Read(currentMask, x, csv);
                                } else {
                                    csv.Skip();
                                }
                                break;
                            }
                        }
                    );
                } while (false == csv.done);
            },
            true
        );

        var count = MaskCollectionMap.Count;
        // The list is built from the map; the order is then fixed by the sort below.
        var maskCollections = MaskCollections = new List<MaskCollection>(count);
        foreach (var mc in MaskCollectionMap) {
            maskCollections.Add(mc.Value);
        }

        // little smell(sm): sort collections by sequence
        maskCollections.Sort(
            (c1, c2) => { return c1.sequence - c2.sequence; }
        );

        // Must set up stamp indices after previous collection sorting.
        var index = 0;
        // Stamp indices are 1-based and run on across collections in sorted order: collections
        // with 3 and 2 masks number them 1, 2, 3 and then 4, 5. A mask in two collections keeps
        // the later number. List.Sort is not stable, so collections with equal sequence may end up
        // in either order.
        for(var i = 0; i < count; ++i) {
            var masks = maskCollections[i].masks;
            for (int j = 0, k = masks.Count; j < k; ++j) {
                masks[j].stampIndex = ++index;
            }
        }
    }

    public static MaskCollection FindMaskCollection(string id) {
        // The indexer throws for an unknown ID, unlike FindMask, which logs and returns null.
        return MaskCollectionMap[id];
    }

    // Commodity Updates
    //———————————————————————————————————————————————————————————————————————————

    static unsafe void UpdateCommodities<T>(string csvFile, IDictionary<string, T> cached)
    where T : Commodity, ConstantsDef {
        Meta.Instance.LoadCsv(csvFile,
            (csv) => {
                // Captures the parser start position once, before any row, so a later pass can
                // restart the same file at an earlier row.
                var start = *csv.end;
                do {
                    var incoming = (T)(Activator.CreateInstance(typeof(T)));
                    // Position, result and tuner cookie just before this row, saved so the row can
                    // be parsed a second time.
                    var cur = *csv.end;
                    var res = csv.result;
                    MetaCsvTunerCookie c;
                    ((MetaCsvTuner)csv.modifier).GetCookie(out c);

                    // Always parsed into a fresh instance first, because the product ID is only
                    // known after reading the row.
                    incoming.Load(csv);

                    T oldDef;
                    // When the ID is already cached (on a reload, or a repeated ID in the file), a
                    // second LoadCsv pass restores the saved state and re-parses this row into the
                    // existing object. The fresh instance is dropped, so references to the cached
                    // object stay valid and see the new values.
                    if (cached.TryGetValue(incoming.productID, out oldDef)) {
                        // Re-read the row into the existing definition.
                        Meta.Instance.LoadCsv(csvFile,
                            (c1) => {
                                ((MetaCsvTuner)c1.modifier).SetCookie(c);
                                *c1.end = cur;
                                *c1.start = start;
                                c1.result = res;

                                oldDef.Load(c1);

                                // Unavailable items are only warned about; the reloaded definition
                                // stays in the map.
                                if (false == oldDef.available) {
                                    Debug.LogWarningf("Level gating is not supported in Patch Cabin - {0} [{1}]",
                                        oldDef.productID, oldDef.humanReadableID);
                                }
                            },
                            true
                        );
                    } else {
                        // First sighting: the new instance becomes the cached definition.
                        cached.Add(incoming.productID, incoming);
                    }
                } while (false == csv.done);
            },
            true
        );
    }

    // Generic Store CSV
    //———————————————————————————————————————————————————————————————————————————

    static void LoadStoreData(string storeName, out IDictionary<string, SalesGroup> salesGroup)
    {
        var created = new Dictionary<string, SalesGroup>();
        Meta.Instance.LoadCsv(
            storeName,
            (csv) => {
                do {
                    // Null until the row's pid column is read, so pid must come before the data
                    // columns or Initialise runs on null.
                    var currentGroup = default(SalesGroup);
                    // Resets to true for each row and is passed with every data column.
                    // SalesGroup.Initialise overwrites available on each call, so the last value
                    // passed wins.
                    var available = true;
                    csv.ReadAll(
                        (x) => {
                            switch (x) {
                            case "disabled":
                                csv.Skip();
                                break;
                            case "pid":
                                var groupID = default(string);
                                csv.Read(ref groupID);
                                // Rows sharing a pid accumulate their bundles into one SalesGroup.
                                if (false == created.TryGetValue(groupID, out currentGroup)) {
                                    currentGroup = new SalesGroup(groupID);
                                    created.Add(groupID, currentGroup);
                                }
                                break;
                            case "available":
                                csv.Read(ref available);
                                break;
                            default:
                                currentGroup.Initialise(x, available, csv);
                                break;
                            }
                        }
                    );
                } while (false == csv.done);
            },
            true
        );
        // Assigned only after parsing, so the out dictionary is never seen partly filled.
        salesGroup = created;
    }

    // Sorts the offers of a store by the min rank of their first commodity,
    // keeping groups of three consecutive offers together.
    static void LoadStoreDataSorted(string storeName, out IDictionary<string, SalesGroup> salesGroup) {
        IDictionary<string, SalesGroup> d;
        // Groups are chunked and reordered below, then written back into this same dictionary.
        LoadStoreData(storeName, out d);

        // Extract 3 consecutive groups:  (1,2,3) (4,5,6) ....
        var arr = new List<List<SalesGroup>>((d.Count - 1 + 3) / 3);
        // Chunks groups in enumeration order: 7 groups become (1, 2, 3), (4, 5, 6), (7). The
        // capacity above equals the number of chunks, 3 in this case.
        var i = d.GetEnumerator();
        {
            var group = new List<SalesGroup>(3);
            while (i.MoveNext()) {
                group.Add(i.Current.Value);
                if (3 == group.Count) {
                    arr.Add(group);
                    group = new List<SalesGroup>(3);
                }
            }
            // A final short chunk is kept rather than dropped.
            if (0 < group.Count) {
                arr.Add(group);
            }
        }

        // Sort by min rank
        arr.Sort(
            (a,b) => {
                // Expect group to have (a) up to 3 items each, we need only a[0].
                // Expect item to have (b) some commodity, we need only b[0].
                var sgA = a[0];
                // A chunk sorts by the minRank of the first commodity in the first bundle of its
                // first group, so each chunk's leading group needs at least one offering with a
                // commodity.
                var commodityA = sgA.offerings[0].FindFirstCommodity<Commodity>();
                var sgB = b[0];
                var commodityB = sgB.offerings[0].FindFirstCommodity<Commodity>();

                // Commodity == compares product IDs, so the same commodity on both sides counts as
                // a tie.
                if (commodityA == commodityB) {
                    return 0;
                }

                // Example: minRank 2 against 5 gives -1, so the chunk keyed 2 comes first. Only
                // the sign of the difference is returned.
                var diff = commodityA.minRank - commodityB.minRank;
                if (0 > diff) {
                    return -1;
                }
                return 0 == diff ? 0 : 1;
            }
        );

        // The same dictionary is cleared and refilled chunk by chunk in sorted order; callers
        // receive it through salesGroup.
        d.Clear();
        for (int j = 0, k = arr.Count; j < k; ++j) {
            var group = arr[j];
            for (int h = 0, l = group.Count; h < l; ++h) {
                var sg = group[h];
                d.Add(sg.id, sg);
            }
        }

        salesGroup = d;
    }

    // Store Data
    //———————————————————————————————————————————————————————————————————————————

    static void LoadStoreData() {
        // Only the two gadget stores are sorted by rank in chunks of three; every other store
        // keeps its load order.
        LoadStoreDataSorted("store_thief_gadgets", out ThiefGadgetStore);
        LoadStoreDataSorted("store_sniper_gadgets", out SniperGadgetStore);
        LoadStoreData("store_gacha", out GachaStore);
        LoadStoreData("store_bags", out BagStore);
        LoadStoreData("store_rifles", out RifleStore);
        LoadStoreData("store_masks", out MaskStore);
        LoadStoreData("store_mods", out ModsStore);
        LoadStoreData("store_misc", out MiscStore);

        // Rebuilt from the two gadget stores on each load.
        GadgetToSalesGroup = new Dictionary<GadgetData, SalesGroup>();

        AddGadgetsToSalesGroup(ThiefGadgetStore);
        AddGadgetsToSalesGroup(SniperGadgetStore);

        // Construct a catchall panel of all PlayerProfile stores
        // This is a little close to data-driven UI, which is a nice-to-have, but dormant feature.

        AllStores = new List<IDictionary<string, SalesGroup>>(8);
        // FindSalesGroup checks the stores in this order and stops at the first hit, so an ID
        // present in several stores resolves to the earliest one listed here.
        AllStores.Add(SniperGadgetStore);
        AllStores.Add(ThiefGadgetStore);
        AllStores.Add(GachaStore);
        AllStores.Add(BagStore);
        AllStores.Add(RifleStore);
        AllStores.Add(MaskStore);
        AllStores.Add(ModsStore);
        AllStores.Add(MiscStore);
    }

    /// <summary>
    /// Maps each sales group's first GadgetData to that group. When several groups carry the same
    /// gadget, the first one enumerated keeps it. Groups without a gadget are logged.
    /// </summary>
    static void AddGadgetsToSalesGroup(IDictionary<string, SalesGroup> store) {
        foreach (var kvp in store) {
            var salesGroup = kvp.Value;
            var gadgetFromSalesGroup = salesGroup.FindFirstCommodity<GadgetData>();

            if (null != gadgetFromSalesGroup) {
                if (!GadgetToSalesGroup.ContainsKey(gadgetFromSalesGroup)) {
                    GadgetToSalesGroup.Add(gadgetFromSalesGroup, salesGroup);
                }
                continue;
            }
            Debug.LogErrorf("salesGroup {0} did not contain GadgetData", salesGroup.description);
        }
    }

    //———————————————————————————————————————————————————————————————————————————

    public static Constants.SalesGroup FindSalesGroup(string sgid) {
        // TryGetValue writes null on a miss, so result ends null when no store holds the ID, and
        // that case is logged.
        Constants.SalesGroup result = null;
        for (int i = 0; i < AllStores.Count; ++i) {
            var store = AllStores[i];
            if (store.TryGetValue(sgid, out result)) {
                break;
            }
        }

        if (null == result) {
            Debug.LogErrorf("Could not find salesGroup {0}", sgid);
        }
        return result;
    }

    // Store Data
    //———————————————————————————————————————————————————————————————————————————

    public static IDictionary<string, SalesGroup> ThiefGadgetStore;
    public static IDictionary<string, SalesGroup> SniperGadgetStore;
    public static IDictionary<string, SalesGroup> GachaStore;
    public static IDictionary<string, SalesGroup> BagStore;
    public static IDictionary<string, SalesGroup> RifleStore;
    public static IDictionary<string, SalesGroup> MaskStore;
    public static IDictionary<string, SalesGroup> ModsStore;
    public static IDictionary<string, SalesGroup> MiscStore;
    /// <summary>
    /// The eight stores in lookup order, built by LoadStoreData and used only by FindSalesGroup.
    /// </summary>
    private static IList<IDictionary<string, Constants.SalesGroup>> AllStores;
    /// <summary>
    /// Maps a gadget to the sales group that sells it; filled from the thief and sniper gadget
    /// stores.
    /// </summary>
    public static IDictionary<GadgetData, Constants.SalesGroup> GadgetToSalesGroup;

    // Bags N Guns Consts
    //———————————————————————————————————————————————————————————————————————————
    public static readonly float defaultMinMoneyDripEmissionRate = 1.0f;
    public static readonly float defaultMaxMoneyDripEmissionRate = 10.0f;
    public static readonly int maxBagCapacity = 1000000;
    public static readonly float maxBagToughness = 1.0f;
    public static readonly float maxBagDripRate = 0.0f;

    // Misc Consts
    //———————————————————————————————————————————————————————————————————————————
    public static readonly int maxNumMods = 4;
    public static readonly int maxRifleDamage = 5000;
    public static readonly float maxRifleAccuracy = 50.0f;
    public static readonly byte maxRifleAmmoClip = byte.MaxValue;
    /// <summary>
    /// These three minimums have no initialiser, so they hold 0.
    /// </summary>
    public static readonly float minRifleReloadRate;
    public static readonly float minRifleDrift;
    public static readonly float minRifleRecoil;
    public static readonly float maxRifleZoom = 100.0f;
    public static readonly float maxFireRate = 10;
    public const int MillisecondsInSecond = 1000;
    /// <summary>
    /// One shared instance used as the "no sale" value.
    /// </summary>
    public static readonly PlayerProfile.SalesInfo NO_SALE = new PlayerProfile.SalesInfo();

    // Weapon Data: Product Bundles
    //———————————————————————————————————————————————————————————————————————————

    /// The meta category of a bundle 'SKU'.
    public enum BundleType {
        /// <summary>
        /// Parsed by name from the product_bundles category column. SortedProductBundles groups
        /// bundles by this value.
        /// </summary>
        InitialItem,
        Gadget,
        Bag,
        Rifle,
        RifleUpgrade,
        BagUpgrade,
        Vanity,
        Mod,
        Currency,
        Gacha,
        ComboPack,
        Reward
    }

    public enum PaymentModel {
        /// <summary>
        /// Parsed from payment_model. HasSufficientFundsFor handles only Free, Cash and Gold, so
        /// Rewarded and RewardedHidden bundles are never reported as affordable; IsCashPurchase
        /// treats everything except Gold as cash.
        /// </summary>
        Free,
        Cash,
        Gold,
        RewardedHidden,
        Rewarded
    }

    public enum PackType {
        thief,
        sniper,
        either
    }

    /// Bundle member metadata.
    ///
    /// Tying member quantity against a bundle, does not influence the uniqueness
    /// of the members product ID. The producer of some content is free to pair
    /// all the same items under a differently defined bundle.
    ///
    /// Quantity (and level) here is used to describe the on-purchase
    /// granularity.
    public struct BundleContents {
        /// <summary>
        /// Per-commodity amounts within one bundle. quantity and level arrive as separate columns
        /// and are merged by ProductBundle.Initialise.
        /// </summary>
        public int quantity;
        public int level;
    }

    /// Anything that can be sold or granted, identified by its product ID.
    public abstract class Commodity {
        public abstract string productID { get; }
        public abstract bool available { get; }
        public abstract string humanReadableID { get; }
        public abstract ProductType productType { get; }
        public abstract CommodityQuality quality { get; }
        public abstract int minRank { get; }
        public abstract string icon { get; }
        public abstract string description { get; }

        /// <summary>
        /// Two commodities are equal when their product IDs match, so distinct instances with one
        /// ID act as one dictionary key. GetHashCode hashes the same product ID to stay consistent
        /// with this.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            var other = obj as Commodity;
            if ((object)other == null) {
                return false;
            }
            return productID == other.productID;
        }

        public override int GetHashCode() {
            return productID.GetHashCode();
        }

        public static bool operator ==(Commodity a, Commodity b) {
            // The same reference, or both null, is equal without any product ID check.
            if (object.ReferenceEquals(a, b)) {
                return true;
            }
            if ((object)a == null || (object)b == null) {
                return false;
            }
            // Distinct instances sharing a product ID are reported.
            var same = a.productID == b.productID;
            if (same) {
                // A match between two distinct instances is logged but still reported as equal.
                Debug.LogErrorf("ERROR comparing Commodities: {0}: {1}", a.productID, a.humanReadableID);
            }
            return same;
        }

        public static bool operator !=(Commodity a, Commodity b) {
            return !(a == b);
        }
    }

    public class ProductBundle {
        /// <summary>
        /// The ID from the bundle_id column; a later bundle_id column in Initialise can overwrite
        /// it.
        /// </summary>
        public ProductBundle(string id) {
            _id = id;
        }

        string _id;
        public string id {
            get { return _id; }
        }

        BundleType _category;
        public BundleType category {
            get { return _category; }
        }

        bool _available;
        public bool available {
            get { return _available; }
        }

        /// <summary>
        /// Keyed by commodity, which Commodity equality compares by product ID.
        /// </summary>
        readonly Dictionary<Commodity, BundleContents> _contents = new Dictionary<Commodity, BundleContents>();
        public Dictionary<Commodity, BundleContents> contents {
            get { return _contents; }
        }

        PaymentModel _paymentModel;
        public PaymentModel paymentModel {get {return _paymentModel;}}

        int _baseCost;
        public int baseCost {get {return _baseCost;}}

        /// <summary>
        /// Gadget bundles get blackmarketGadgetDiscount percent off, rounded to the nearest int.
        /// Example: base 200 with a discount of 15 gives 170. Other categories pay the base cost.
        /// </summary>
        public int blackMarketCost {
            get {
                int cost = baseCost;
                if (category == BundleType.Gadget) {
                    cost = Mathf.RoundToInt(cost * (1.0f - GameGlobals.blackmarketGadgetDiscount / 100.0f));
                }
                return cost;
            }
        }

        string _icon;
        public string icon {
            get {
                // An icon column on the bundle wins.
                if (null != _icon) {
                    return _icon;
                }
                // Otherwise the icon of the first commodity in dictionary order.
                if (null != _contents && 0 < _contents.Count) {
                    // HACK: Only works for single-item products
                    var comms = new List<Commodity>(_contents.Keys);
                    return (null != comms) ? comms[0].icon : null;
                }
                return null;
            }
        }

        string _featureImage;
        public string featureImage { get{ return _featureImage; } }

        /// Soft-coded logic for special handling a cash purchase.
        public bool IsCashPurchase() {
            // Card charges are cash purchases as far as the backend is
            // concerned. We need a hook to present these as a different
            // category of user interactions within the game client.
            return PaymentModel.Gold != paymentModel;
        }

        /// Print the paymentModel icon, plus formatted price.
        public string CreatePricingString(bool blackMarket = false, int quantity = 1, float salePCT = 0.0f) {
            // The sale fraction is floored off the unit price before multiplying. Example: base 99
            // with salePCT 0.25 gives 99 - 24 = 75, and quantity 3 gives 225. Here salePCT is a
            // fraction, while HasSufficientFundsFor takes saleAmt as a percent.
            var amount = !blackMarket ? baseCost : blackMarketCost;
            amount -= Mathf.FloorToInt(amount * salePCT);
            amount *= quantity;
            // Only the number is formatted; no currency symbol is chosen from the payment model
            // here.
            return Constants.FormatCurrency(amount);
        }

        public string CreateMultiplicityString(Commodity commodity) {
            var fmt = TextBible.instance.GetText("general_text", "ITEM_MULT_FMT");
            return string.Format(fmt, GetQuantity(commodity));
        }

        /// This models the intention the bundle is defining a commodity for a
        /// certain rank-or-more.
        public int minRank {
            // The smallest minRank among the contents, or 0 for an empty bundle. Example: a title
            // (-1) with a rank-3 gadget gives -1.
            get {
                int result;
                if (0 == contents.Count) {
                    result = 0;
                } else {
                    result = int.MaxValue;
                    foreach (var c in contents) {
                        result = Mathf.Min(c.Key.minRank, result);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// 0 when the commodity is not part of this bundle.
        /// </summary>
        public int GetQuantity(Commodity commodity) {
            BundleContents existing;
            var result = 0;
            if (_contents.TryGetValue(commodity, out existing)) {
                result = existing.quantity;
            }
            return result;
        }

        public int GetLevel(Commodity commodity) {
            BundleContents existing;
            var result = 0;
            if (_contents.TryGetValue(commodity, out existing)) {
                result = existing.level;
            }
            return result;
        }

        /// <summary>
        /// Returns the first commodity of type T in dictionary enumeration order, or null.
        /// </summary>
        public T FindFirstCommodity<T>() where T : Commodity {
            T result = null;
            foreach (var kvp in contents) {
                var candidate = kvp.Key as T;
                if (null != candidate ) {
                    result = candidate;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Handles one column of a product_bundles row. current is the commodity from the most
        /// recent product_id cell, threaded by the caller through later columns and rows, so
        /// quantity and level apply to it.
        /// </summary>
        public Commodity Initialise(Commodity current, string h, ParseCsv csv) {
            switch (h) {
            case "disabled":
                csv.Skip();
                break;
            case "bundle_id":
                csv.Read(ref _id);
                break;
            case "category":
                var typeString = default(string);
                csv.Read(ref typeString);
                // An empty category cell leaves the previous value, InitialItem by default.
                if (!string.IsNullOrEmpty(typeString)) {
                    _category = (BundleType)(Enum.Parse(typeof(BundleType), typeString));
                }
                break;
            case "available":
                csv.Read(ref _available);
                break;
            case "product_id":
                var commodityName = default(string);
                csv.Read(ref commodityName);
                // An empty product_id cell keeps the commodity from an earlier column or row.
                if (!string.IsNullOrEmpty(commodityName)) {
                    // Unknown IDs are logged and leave current null.
                    current = Constants.FetchCommodity(commodityName);
                    if (null == current) {
                        Debug.LogErrorf("Failed to retrieve commodity: '{0}'", commodityName);
                    }
                }
                break;
            case "payment_model":
                var modelString = default(string);
                csv.Read(ref modelString);
                if (!string.IsNullOrEmpty(modelString)) {
                    _paymentModel = (PaymentModel)(Enum.Parse(typeof(PaymentModel), modelString));
                }
                break;
            case "base_cost":
                csv.Read(ref _baseCost);
                break;
            case "black_market_cost":
                // Little smell: Obsolete
                csv.Skip();
                break;
            case "quantity":
                var quantity = 0;
                csv.Read(ref quantity);

                BundleContents q;
                // Upsert, because quantity and level arrive as separate columns for the same
                // entry. BundleContents is a struct, so the changed copy is written back. Example:
                // quantity 5 then level 2 gives {5, 2}.
                if (_contents.TryGetValue(current, out q)) {
                    q.quantity = quantity;
                    _contents[current] = q;
                } else {
                    q.quantity = quantity;
                    _contents.Add(current, q);
                }
                break;
            case "level":
                var level = 0;
                csv.Read(ref level);

                BundleContents l;
                if (_contents.TryGetValue(current, out l)) {
                    l.level = level;
                    _contents[current] = l;
                } else {
                    l.level = level;
                    _contents.Add(current, l);
                }
                break;
            case "description":
                // Little smell: Column not used by bundle.
                csv.Skip();
                break;
            case "icon":
                csv.Read(ref _icon);
                break;
            case "featureimage":
                csv.Read(ref _featureImage);
                break;
            default:
                csv.Skip();
                break;
            }
            return current;
        }

        public void Dump() {
        }
    }

    // Store CSV
    //———————————————————————————————————————————————————————————————————————————

    public static Dictionary<string, ProductBundle> ProductBundles;
    /// <summary>
    /// Bundles grouped by category for FindBundles, rebuilt after every product bundle load.
    /// </summary>
    static Dictionary<BundleType, IList<ProductBundle>> SortedProductBundles;

    /// Index the *entire* store against product ID.
    public static void LoadProductBundles() {
        // Rebuilt from scratch; bundle objects are not kept across reloads.
        ProductBundles = new Dictionary<string, ProductBundle>();

        Meta.Instance.LoadCsv(
            "product_bundles",
            (csv) => {
                // Lives outside the row loop, so a row without a product_id cell keeps adding to
                // the previous row's commodity.
                Commodity currentCommodity = null;
                do {
                    // Set by the bundle_id column, which must therefore come before the other
                    // columns of the row.
                    ProductBundle currentBundle = null;
                    csv.ReadAll(
                        (x) => {
                            switch (x) {
                            case "disabled":
                                csv.Skip();
                                break;
                            case "bundle_id":
                                var bundleID = default(string);
                                csv.Read(ref bundleID);

                                // Rows sharing a bundle_id merge into one bundle, which is how
                                // multi-item bundles are built.
                                if (!ProductBundles.TryGetValue(bundleID, out currentBundle)) {
                                    currentBundle = new ProductBundle(bundleID);
                                    ProductBundles.Add(bundleID, currentBundle);
                                }
                                break;
                            default:
                                currentCommodity = currentBundle.Initialise(currentCommodity, x, csv);
                                break;
                            }
                        }
                    );
                } while (false == csv.done);
            },
            true
        );

        // Index into sorted lists for UI controllers
        SortedProductBundles = new Dictionary<BundleType, IList<ProductBundle>>();
        // Bundles are listed per category in ProductBundles enumeration order.
        foreach (var kvp in ProductBundles) {
            var cat = kvp.Value.category;
            IList<ProductBundle> list;
            if (!SortedProductBundles.TryGetValue(cat, out list)) {
                list = new List<ProductBundle>();
                SortedProductBundles.Add(cat, list);
            }
            list.Add(kvp.Value);
        }
    }

    public static ProductBundle FetchBundle(string productId) {
        ProductBundle retVal;
        // A miss leaves retVal null, which is returned as is.
        ProductBundles.TryGetValue(productId, out retVal);
        return retVal;
    }

    public static IList<ProductBundle> FindBundles(BundleType category) {
        IList<ProductBundle> result = null;
        // Returns null, not an empty list, when no bundle has the category.
        SortedProductBundles.TryGetValue(category, out result);
        return result;
    }

    /// Create list of potential multi-pack purchases that involve the
    /// specified commodity. The client may decide to query the commodity for
    /// a purchase as an option.
    public static IList<ProductBundle> FindExclusiveBundles(
        BundleType category, Constants.Commodity commodity
    ) {
        var exclusives = new List<ProductBundle>();
        var available = FindBundles(category);
        foreach (var index in available) {
            // Little smell: Do not show multi-pack with uselss multiplicity value, but show multi-pill with mulitplicity.
            if (index.contents.Count == 1){
                foreach (var c in index.contents) {
                    // Matched by product ID, so a bundle counts when its only commodity is the
                    // requested one.
                    if (c.Key.productID == commodity.productID) {
                        exclusives.Add(index);
                    }
                }
            }
        }
        return exclusives;
    }

    public static bool HasSufficientFundsFor(
        ProductBundle bundle, PurchaseType type, PlayerProfile.SalesInfo sale
    ) {
        var result = false;
        var profile = PlayerProfile.instance;
        // BlackMarket starts from the discounted gadget price; every other type starts from
        // baseCost.
        var cost = type == PurchaseType.BlackMarket ? bundle.blackMarketCost : bundle.baseCost;
        // The sale percentage is always taken of baseCost, even for black-market purchases.
        // Example: base 200, black-market cost 170 and a 10% sale give 170 - 20 = 150. No sale, or
        // an inactive one, subtracts 0.
        cost -= Mathf.FloorToInt(bundle.baseCost * ((null == sale || !sale.IsSaleActive()) ? 0f : sale.saleAmt / 100.0f));
        if (PurchaseType.BookieEscrow == type) {
            // Escrow purchases compare against balances that exclude bookie escrow.
            switch (bundle.paymentModel) {
            case PaymentModel.Free:
                result = true; // Everything is always free.
                break;
            case PaymentModel.Cash:
                result = profile.cashExceptBookieEscrow >= cost;
                break;
            case PaymentModel.Gold:
                result = profile.goldExceptBookieEscrow >= cost;
                break;
            }
        } else {
            switch (bundle.paymentModel) {
            case PaymentModel.Free:
                result = true; // Everything is always free.
                break;
            case PaymentModel.Cash:
                result = profile.cash >= cost;
                break;
            case PaymentModel.Gold:
                result = profile.gold >= cost;
                break;
            }
        }
        return result;
    }

    // Commodities
    //———————————————————————————————————————————————————————————————————————————

    public static Dictionary<string, Commodity> Commodities;

    public static Commodity FetchCommodity(string productId) {
        Commodity result;
        // A miss leaves result null. Commodities must have been built by LinkCommodities.
        Commodities.TryGetValue(productId, out result);
        return result;
    }

    /// Index every loaded commodity against its product ID.
    public static void LinkCommodities() {
        // Rebuilt on every Load. The call order below sets precedence: the first registration of a
        // product ID wins and later duplicates are logged and dropped.
        Commodities = new Dictionary<string, Commodity>();
        LinkCommodities<GadgetData>(Thief.gadgets);
        LinkCommodities<GadgetData>(Sniper.gadgets);
        LinkCommodities<UpgradableRifle>(Sniper.rifles);
        LinkCommodities<RifleMod>(Sniper.rifleMods);
        LinkCommodities<UpgradableBag>(Thief.bags);
        LinkCommodities<BagMod>(Thief.bagMods);
        LinkCommodities<ThiefMask>(ThiefMaskList);
        LinkCommodities<ThiefAvatar>(ThiefAvatarList);
        LinkCommodities<CurrencySKU>(Currencies.GoldSKUs);
        LinkCommodities<CurrencySKU>(Currencies.CashSKUs);
        LinkCommodities<CurrencySKU>(Currencies.GachaRewards);
        LinkCommodities<GachaToken>(GachaTokens);
        // Titles are indexed from the values of KnownTitles.
        LinkCommodities<TitleDef>(KnownTitles.Values);
        LinkCommodities<MiscProduct>(MiscProducts);
    }

    static void LinkCommodities<T>(IEnumerable<T> commodities) where T : Commodity {
        foreach (var commodity in commodities) {
            // Commodities without a product ID are logged and left out of the index.
            if (string.IsNullOrEmpty(commodity.productID)) {
                Debug.LogErrorf("'{0}'' has no product ID", commodity.productID);
            } else if (Commodities.ContainsKey(commodity.productID)) {
                var existing = Commodities[commodity.productID];
                Debug.LogErrorf("{0} has a duplicated ID (cf {1})", commodity.productID, existing.productID);
            } else {
                Commodities.Add(commodity.productID, commodity);
            }
        }
    }

    /// <summary>
    /// Dictionary overload: the key is ignored and each value's own productID is used.
    /// </summary>
    static void LinkCommodities<T>(IDictionary<string, T> commodities) where T : Commodity {
        foreach (var kvp in commodities) {
            var commodity = kvp.Value;
            if (string.IsNullOrEmpty(commodity.productID)) {
                Debug.LogErrorf("'{0}'' has no product ID", commodity.productID);
            } else if (Commodities.ContainsKey(commodity.productID)) {
                var existing = Commodities[commodity.productID];
                Debug.LogErrorf("{0} has a duplicated ID (cf {1})", commodity.productID, existing.productID);
            } else {
                Commodities.Add(commodity.productID, commodity);
            }
        }
    }

    // SalesGroup CSV
    //———————————————————————————————————————————————————————————————————————————

    public class SalesGroup {
        /// <summary>
        /// The pid of the store rows; name and description fall back to the first commodity when no
        /// localised text exists for it.
        /// </summary>
        public SalesGroup(string id) {
            _id = id;
        }

        readonly string _id;
        public string id {
            get { return _id; }
        }

        public string name {
            get {
                // Uses localised text when present; otherwise the human-readable ID of the first
                // commodity of the first offering, so at least one offering is needed.
                return (!TextBible.instance.HasText("sales_group_name_text", _id)
                    ? _offerings[0].FindFirstCommodity<Commodity>().humanReadableID
                    : TextBible.instance.GetText("sales_group_name_text", _id));
            }
        }

        public string description {
            get {
                return (!TextBible.instance.HasText("sales_group_description_text", _id)
                    ? _offerings[0].FindFirstCommodity<Commodity>().description
                    : TextBible.instance.GetText("sales_group_description_text", _id));
            }
        }

        readonly IList<ProductBundle> _offerings = new List<ProductBundle>();
        public IList<ProductBundle> offerings {
            get { return _offerings; }
        }

        /// <summary>
        /// Overwritten on every Initialise call, so it ends with the value of the last column
        /// processed.
        /// </summary>
        public bool available { get; private set; }

        /// <summary>
        /// Searches offerings in order and returns the first commodity of type T, or null.
        /// </summary>
        public T FindFirstCommodity<T>() where T : Commodity {
            T result = null;
            foreach (var offering in _offerings) {
                result = offering.FindFirstCommodity<T>();
                if (null != result) {
                    break;
                }
            }
            return result;
        }

        public void Initialise(string h, bool available, ParseCsv csv) {
            // This is all in the act of 'loading an csv':good time to set up some
            // other stuff for the game client controller to read back later.
            this.available = available;

            switch (h) {
            case "disabled":
                csv.Skip();
                break;
            case "bundle_id":
                var bid = default(string);
                csv.Read(ref bid);
                ProductBundle pb;
                // ProductBundles must already be loaded; unknown bundle IDs are logged and
                // skipped.
                if (ProductBundles.TryGetValue(bid, out pb)) {
                    _offerings.Add(pb);
                } else {
                    Debug.LogErrorf("Could not find bundle id '{0}'", bid);
                }
                break;
            case "description":
                // Little smell: Column not used by csv.
                csv.Skip();
                break;
            default:
                csv.Skip();
                break;
            }
        }
    }

    // Thief and Sniper Role Data
    //———————————————————————————————————————————————————————————————————————————

    public static class Thief {
        /// <summary>
        /// Role defaults filled from the thief_defaults rows; a key missing from the CSV leaves its
        /// field at 0.
        /// </summary>
        public static byte defaultStamina;
        public static float defaultStaminaDrain;
        public static float defaultJumpStaminaDrain;
        public static float defaultStaminaRecovery;
        public static float defaultTauntStaminaMult;

        public static int defaultHealth;
        public static int defaultMaxHealthBoostMult;
        public static int defaultMaxStaminaBoostMult;

        public static float defaultAdrenalineGain;
        public static float defaultAdrenalineGainStopped;
        public static float defaultAdrenalineGainStoppedHeadVisible;
        public static float defaultAdrenalineRestDrain;
        public static float defaultAdrenalineRunDrain;
        public static float defaultAdrenalineDrainDelay;

        public static float defaultPickUpDistance;

        public static float defaultMinMoneyLeakRate;
        public static float defaultMaxMoneyLeakRate;
        public static float defaultMoneyPickupRadius;

        public static float defaultKnockoutTime;
        public static float defaultKnockoutPanicTime;

        public static float defaultNonLethalBaseExplosiveStrength;
        public static float defaultNonLethalExplosiveDamageFactor;
        public static float defaultNonLethalBaseExplosiveStrengthMax;

        public static float defaultLethalBaseExplosiveStrength;
        public static float defaultLethalExplosiveDamageFactor;
        public static float defaultLethalBaseExplosiveStrengthMax;

        public static int defaultVehicularCollisionDamage;

        // Default bag shot leak / loss values.
        public static float defaultBagShotLeak;
        public static float defaultBagShotLoss;

        public static float defaultTipToeSpeed;
        public static float defaultSneakSpeed;
        public static float defaultWalkSpeed;
        public static float defaultJogSpeed;
        public static float defaultSprintSpeed;

        public static float defaultTrapDefuseRange;

        public static float defaultMaxBagWeight;
        public static float defaultMinWeightMult;
        public static float defaultMaxWeightMult;

        /// <summary>
        /// Persistent map; existing gadgets are updated in place across reloads.
        /// </summary>
        private static readonly Dictionary<string, GadgetData> _gadgets = new Dictionary<string, GadgetData>();
        public static Dictionary<string, GadgetData> gadgets {
            get { return _gadgets; }
        }
        /// <summary>
        /// Rebuilt from the map after each load; GetRandomThiefGadget draws from it.
        /// </summary>
        public static List<GadgetData> gadgetList { get; private set; }

        public static readonly Dictionary<string, UpgradableBag> bags =
            new Dictionary<string, UpgradableBag>();

        public static readonly Dictionary<string, BagMod> bagMods =
            new Dictionary<string, BagMod>();

        /// <summary>
        /// Order matters: GetBotDef uses rows 0 to 2 during the tutorial, and the rank and level
        /// lookups fall back to row 1.
        /// </summary>
        public static List<ThiefBotDef> thiefBots;

        public static void Load() {
            Meta.Instance.LoadCsv("thief_defaults",
                (csv) => {
                    // thief_defaults is read positionally like game_globals: a name column, a key
                    // column and one value column per row.
                    do {
                        // Skip the name column.
                        csv.Skip();
                        // Read to decode the current data.
                        var current = csv.ReadString();
                        switch (current) {
                            case "stamina":
                                csv.Read(ref defaultStamina);
                                break;
                            case "staminaDrain":
                                csv.Read(ref defaultStaminaDrain);
                                break;
                            case "jumpStaminaDrain":
                                csv.Read(ref defaultJumpStaminaDrain);
                                break;
                            case "staminaRecovery":
                                csv.Read(ref defaultStaminaRecovery);
                                break;
                            case "tauntStaminaMult":
                                csv.Read(ref defaultTauntStaminaMult);
                                break;
                            case "health":
                                csv.Read(ref defaultHealth);
                                break;
                            case "maxHealthBoostMult":
                                csv.Read(ref defaultMaxHealthBoostMult);
                                break;
                            case "maxStaminaBoostMult":
                                csv.Read(ref defaultMaxStaminaBoostMult);
                                break;
                            case "adrenalineGain":
                                csv.Read(ref defaultAdrenalineGain);
                                break;
                            case "adrenalineGainStopped":
                                csv.Read(ref defaultAdrenalineGainStopped);
                                break;
                            case "adrenalineGainStoppedHeadVisible":
                                csv.Read(ref defaultAdrenalineGainStoppedHeadVisible);
                                break;
                            case "adrenalineRestDrain":
                                csv.Read(ref defaultAdrenalineRestDrain);
                                break;
                            case "adrenalineRunDrain":
                                csv.Read(ref defaultAdrenalineRunDrain);
                                break;
                            case "adrenalineDrainDelay":
                                csv.Read(ref defaultAdrenalineDrainDelay);
                                break;
                            case "pickupDistance":
                                csv.Read(ref defaultPickUpDistance);
                                break;
                            case "minMoneyLeakRate":
                                csv.Read(ref defaultMinMoneyLeakRate);
                                break;
                            case "maxMoneyLeakRate":
                                csv.Read(ref defaultMaxMoneyLeakRate);
                                break;
                            case "moneyPickupRadius":
                                csv.Read(ref defaultMoneyPickupRadius);
                                break;
                            case "knockoutTime":
                                csv.Read(ref defaultKnockoutTime);
                                break;
                            case "knockoutPanicTime":
                                csv.Read(ref defaultKnockoutPanicTime);
                                break;
                            case "nonLethalBaseExplosiveStrength":
                                csv.Read(ref defaultNonLethalBaseExplosiveStrength);
                                break;
                            case "nonLethalExplosiveDamageFactor":
                                csv.Read(ref defaultNonLethalExplosiveDamageFactor);
                                break;
                            case "nonLethalBaseExplosiveStrengthMax":
                                csv.Read(ref defaultNonLethalBaseExplosiveStrengthMax);
                                break;
                            case "lethalBaseExplosiveStrength":
                                csv.Read(ref defaultLethalBaseExplosiveStrength);
                                break;
                            case "lethalExplosiveDamageFactor":
                                csv.Read(ref defaultLethalExplosiveDamageFactor);
                                break;
                            case "lethalBaseExplosiveStrengthMax":
                                csv.Read(ref defaultLethalBaseExplosiveStrengthMax);
                                break;
                            case "vehicularCollisionDamage":
                                csv.Read(ref defaultVehicularCollisionDamage);
                                break;
                            case "bagShotLeak":
                                csv.Read(ref defaultBagShotLeak);
                                break;
                            case "bagShotLoss":
                                csv.Read(ref defaultBagShotLoss);
                                break;
                            case "tipToeSpeed":
                                csv.Read(ref defaultTipToeSpeed);
                                break;
                            case "sneakSpeed":
                                csv.Read(ref defaultSneakSpeed);
                                break;
                            case "walkSpeed":
                                csv.Read(ref defaultWalkSpeed);
                                break;
                            case "jogSpeed":
                                csv.Read(ref defaultJogSpeed);
                                break;
                            case "sprintSpeed":
                                csv.Read(ref defaultSprintSpeed);
                                break;
                            case "trapDefuseRange":
                                csv.Read(ref defaultTrapDefuseRange);
                                break;
                            case "maxBagWeight":
                                csv.Read(ref defaultMaxBagWeight);
                                break;
                            case "minWeightMult":
                                csv.Read(ref defaultMinWeightMult);
                                break;
                            case "maxWeightMult":
                                csv.Read(ref defaultMaxWeightMult);
                                break;
                            default:
                                Debug.LogErrorf("Unknown csv: '{0}'", current);
                                csv.Skip();
                                break;
                        }
                    } while (false == csv.done);
                },
                true
            );
            Meta.Instance.LoadCsv("thief_gadgets",
                (csv) => {
                    do {
                        Dictionary<string, object> debugRecon;
                        // The factory builds a new gadget from the row and returns the raw values
                        // in debugRecon.
                        GadgetData incoming = GadgetDataFactory.Create(csv, out debugRecon);

                        GadgetData current;
                        // A known product ID updates the existing gadget from the raw values, so
                        // references stay valid; a new ID is added.
                        if (gadgets.TryGetValue(incoming.productID, out current)) {
                            current.Update(debugRecon);
                        } else {
                            gadgets.Add(incoming.productID, incoming);
                        }
                    } while (false == csv.done);
                },
                true
            );
            gadgetList = new List<GadgetData>(gadgets.Count);
            gadgetList.AddRange(gadgets.Values);

            // Bags and bag mods go through UpdateCommodities, which re-parses known IDs into the
            // existing objects.
            UpdateCommodities<UpgradableBag>("bags", bags);
            UpdateCommodities<BagMod>("bag_mods", bagMods);

            LoadDefs<ThiefBotDef>("thiefbots", out thiefBots);

            // The masks are loaded here because masks are currently how we determine what's available to a thief to wear.
            LoadMasks();

            // Avatar loading
            LoadAvatars();
        }

        public static BotDef GetBotDef(string id) {
            // During the tutorial, the bots are fixed by tutorial progress.
            BotDef result = null;
            // While tutorial gates remain, the bot follows tutorial progress: row 0 until the
            // first sniper match, row 1 until the second, row 2 until the first thief match.
            // Otherwise null, whatever the id.
            if ((null != Tutorial.TutorialManager.instance) &&
                !Tutorial.TutorialManager.instance.AreAllGatesCleared()) {
                if (!Tutorial.TutorialManager.instance.IsGateCleared(Tutorial.TutorialGate.FirstSniperMatchComplete)) {
                    result = thiefBots[0];
                } else if (!Tutorial.TutorialManager.instance.IsGateCleared(Tutorial.TutorialGate.SecondSniperMatchComplete)) {
                    result = thiefBots[1];
                } else if (!Tutorial.TutorialManager.instance.IsGateCleared(Tutorial.TutorialGate.FirstThiefMatchComplete)) {
                    result = thiefBots[2];
                }
                return result;
            }
            // Outside the tutorial, or without a tutorial manager, this is a linear search by id,
            // returning null on a miss.
            for (int i = 0; i < thiefBots.Count; ++i) {
                var thiefBot = thiefBots[i];
                if (thiefBot.id == id) {
                    result = thiefBot;
                    break;
                }
            }
            return result;
        }

        public static ThiefBotDef FindBotDefForRank(int rank) {
            // Needs at least two bot rows, because row 1 is read as the fallback before the
            // search.
            var index = thiefBots.Count;
            var result = thiefBots[1];
            // Walks from the last row down and returns the first bot whose rank is at or below the
            // given rank. Example: bot ranks 0, 0, 5 and 10 with rank 7 give row 2.
            while (0 < index--) {
                var incoming = thiefBots[index];
                if (incoming.rank <= rank) {
                    result = incoming;
                    break;
                }
            }
            return result;
        }

        public static ThiefBotDef FindBotDefForlevel(int level) {
            // Walks rank rows from the highest down and pairs a rank row with the bot row of the
            // same index. The first rank whose expected level range contains level and has a bot
            // at that index wins; row 1 is the fallback.
            var index = Constants.PlayerRanks.Count;
            var result = thiefBots[1];
            while (0 < index--) {
                var rankData = Constants.PlayerRanks[index];
                if (rankData.minExpectedLevel <= level && rankData.maxExpectedLevel >= level && index < thiefBots.Count) {
                    result = thiefBots[index];
                    break;
                }
            }
            return result;
        }
    }

    public class Sniper {
        /// <summary>
        /// Order matters: FindBotDefForRank falls back to row 0 and FindBotDefForlevel to row 1.
        /// </summary>
        public static List<SniperBotDef> sniperBots;

        private static readonly Dictionary<string, GadgetData> _gadgets = new Dictionary<string, GadgetData>();
        public static Dictionary<string, GadgetData> gadgets {
            get { return _gadgets; }
        }
        public static List<GadgetData> gadgetList { get; private set; }

        public static readonly Dictionary<string, UpgradableRifle> rifles =
            new Dictionary<string, UpgradableRifle>();

        public static readonly Dictionary<string, RifleMod> rifleMods =
            new Dictionary<string, RifleMod>();

        public static void Load() {
            Meta.Instance.LoadCsv("sniper_gadgets",
                (csv) => {
                    do {
                        Dictionary<string, object> debugRecon;
                        GadgetData incoming = GadgetDataFactory.Create(csv, out debugRecon);

                        GadgetData current;
                        // A known product ID updates the existing gadget in place; a new one is
                        // added.
                        if (gadgets.TryGetValue(incoming.productID, out current)) {
                            current.Update(debugRecon);
                        } else {
                            gadgets.Add(incoming.productID, incoming);
                        }
                    } while (false == csv.done);
                },
                true
            );
            gadgetList = new List<GadgetData>(gadgets.Count);
            gadgetList.AddRange(gadgets.Values);

            // Rifles and rifle mods are updated in place across reloads through UpdateCommodities.
            UpdateCommodities<UpgradableRifle>("rifles", rifles);
            UpdateCommodities<RifleMod>("rifle_mods", rifleMods);

            LoadDefs<SniperBotDef>("sniperbots", out sniperBots);
        }

        /// <summary>
        /// Linear search by id, with null on a miss; unlike the thief version, no tutorial gating.
        /// </summary>
        public static SniperBotDef GetBotDef(string id) {
            SniperBotDef result = null;
            for (int i = 0; i < sniperBots.Count; ++i) {
                var sniperBot = sniperBots[i];
                if (sniperBot.id == id) {
                    result = sniperBot;
                    break;
                }
            }
            return result;
        }

        public static SniperBotDef FindBotDefForRank(int rank) {
            var index = sniperBots.Count;
            // Falls back to row 0, so one bot row is enough here, unlike the thief version.
            var result = sniperBots[0];
            while (0 < index--) {
                var incoming = sniperBots[index];
                if (incoming.rank <= rank) {
                    result = incoming;
                    break;
                }
            }
            return result;
        }

        public static SniperBotDef FindBotDefForlevel(int level) {
            var index = Constants.PlayerRanks.Count;
            // Reads row 1 as the fallback, so at least two sniper bots are needed.
            var result = sniperBots[1];
            while (0 < index--) {
                var rankData = Constants.PlayerRanks[index];
                if (rankData.minExpectedLevel <= level && rankData.maxExpectedLevel >= level && index < sniperBots.Count) {
                    result = sniperBots[index];
                    break;
                }
            }
            return result;
        }
    }

    // Achievements
    //———————————————————————————————————————————————————————————————————————————

    public class Achievement : ConstantsDef {
        private string _rewards;
        /// <summary>
        /// Parsed again on every access with the same "id:count" rules as ChallengeBase.rewards; a
        /// malformed pair throws.
        /// </summary>
        public Dictionary<string, int> rewards {
            get {
                string[] pairs = _rewards.Split(',');
                var data_out = new Dictionary<string, int>();
                for (int i = 0; i < pairs.Length; i++) {
                    var splitIt = pairs[i].Split(':');
                    data_out[splitIt[0]] = int.Parse(splitIt[1]);
                }

                return data_out;
        
            }
        }

        string _unlockedMsg;
        public string unlockedMessage {
            get {
                // An assigned message wins; otherwise the localised completed text for the id.
                return _unlockedMsg ?? TextBible.instance.GetText(
                    "achievements_completed_text",
                    _id
                );
            }
            set {
                _unlockedMsg = value;
            }
        }

        string _description;
        public string description {
            get {
                return _description ?? TextBible.instance.GetText(
                    "achievements_descriptions_text", 
                    _id
                );
            }

            set {
                _description = value;
            }
        }

        string _id;
        public string id {
            get { return _id; }
        }
        
        /// <summary>
        /// True when the row has no available column.
        /// </summary>
        bool _available = true;
        public bool available {
            get { return _available; }
        }

        AchievementType _category;
        public AchievementType category {
            get { return _category; }
        }

        CommodityQuality _quality;
        public CommodityQuality quality {
            get { return _quality; }
        }

        /// <summary>
        /// Resolved into next by Link after all rows are loaded; an unknown ID is logged and leaves
        /// next null.
        /// </summary>
        string _next_id;
        public Achievement next {get; private set;}

        string _stat_to_watch;
        public string stat {
            get { return _stat_to_watch; }
        }

        string _profile_to_watch;
        public string profile_stat {
            get { return _profile_to_watch; }
        }

        string _collection_to_watch;
        public string collection_to_watch {
            get { return _collection_to_watch; }
        }

        /// <summary>
        /// Comparator values that FormatProgress clamps on: GT caps current at the threshold and LT
        /// raises it to the threshold; EQ leaves current unchanged.
        /// </summary>
        public const string GT = "greater than";
        public const string EQ = "equals";
        public const string LT = "less than";
        string _comparator;
        public string comparator {
            get { return _comparator; }
        }

        /// <summary>
        /// Read as an int, unlike the text value of challenges.
        /// </summary>
        int _value;
        public int value {
            get { return _value; }
        }

        AchievementProgressFormat _progressFormat;
        public AchievementProgressFormat progressFormat {
            get { return _progressFormat; }
        }

        // ConstantsDef »»————
        public void Load(Brameren.ParseCsv csv) {
            csv.ReadAll(
                (x) => {
                    switch (x) {
                    case "disabled":
                        csv.Skip();
                        break;
                    // Consumed but not stored; the message comes from localisation through
                    // unlockedMessage.
                    case "message":
                        csv.Skip();
                        break;
                    case "rewards":
                        csv.Read(ref _rewards);
                        break;
                    case "id":
                        csv.Read(ref _id);
                        break;
                    case "available":
                        csv.Read(ref _available);
                        break;
                    case "category":
                        var category = default(string);
                        csv.Read(ref category);
                        _category = (AchievementType)Enum.Parse(typeof(AchievementType), category);
                        break;
                    case "quality":
                        var quality = default(string);
                        csv.Read(ref quality);
                        _quality = (CommodityQuality)Enum.Parse(typeof(CommodityQuality), quality);
                        break;
                    case "next_id":
                        csv.Read(ref _next_id);
                        break;
                    case "stat_to_watch":
                        csv.Read(ref _stat_to_watch);
                        break;
                    case "profile_to_watch":
                        csv.Read(ref _profile_to_watch);
                        break;
                    case "collection_to_watch":
                        csv.Read(ref _collection_to_watch);
                        break;
                    case "comparator":
                        csv.Read(ref _comparator);
                        break;
                    case "value":
                        csv.Read(ref _value);
                        break;
                    case "progress_format":
                        var fmt = string.Empty;
                        csv.Read(ref fmt);
                        if (string.IsNullOrEmpty(fmt)) {
                            _progressFormat = AchievementProgressFormat.Default;
                        } else {
                            _progressFormat = (AchievementProgressFormat)(Enum.Parse(typeof(AchievementProgressFormat), fmt));
                        }
                        break;
                    case "reward_message":
                        csv.Skip();
                        break;
                    case "itemid":
                        // Little smell: Column not used by Achievements CSV
                        csv.Skip();
                        break;
                    default:
                        Debug.LogErrorf("Unknown csv: '{0}'", x);
                        csv.Skip();
                        break;
                    }
                }
            );
        }
        // ConstantsDef ««————

        public void Link(IDictionary<string, Achievement> map) {
            // Rows without a next_id have no successor.
            if (!string.IsNullOrEmpty(_next_id)) {
                Achievement other;
                if (map.TryGetValue(_next_id, out other)) {
                    next = other;
                } else {
                    Debug.LogErrorf("Achievement '{0}' linked to unknown achievement '{1}'", id, _next_id);
                }
            }
        }
    }

    static List<Achievement> _achievements;
    static Dictionary<string, Achievement> _achievementMap;

    public static List<Achievement> Achievements {
        get { return _achievements; }
    }

    public static void LoadAchievements() {
        LoadDefs<Achievement>("achievements", out _achievements);

        // Dictionary.Add below throws on a repeated id, which aborts Load.
        _achievementMap = new Dictionary<string, Achievement>(Achievements.Count);
        var count = Achievements.Count;
        for (int i = 0; i < count; ++i) {
            var achievement = Achievements[i];
            _achievementMap.Add(achievement.id, achievement);
        }

        // A second pass, so a next_id may refer to a row that comes later in the file.
        for (int i = 0; i < count; ++i) {
            Achievements[i].Link(_achievementMap);
        }
    }

    public static Achievement FindAchievement(string id) {
        Achievement retVal;
        // A miss leaves retVal null.
        _achievementMap.TryGetValue(id, out retVal);

        return retVal;
    }

    static string GetAchievementsText(string key) {
        return TextBible.instance.GetText("achievements_text", key);
    }

    /// <summary>
    /// Returns the progress text and sets pct. Nothing is formatted when current is negative or
    /// threshold is not positive: the text is empty and pct is 0.
    /// </summary>
    public static string FormatProgress(AchievementProgressFormat formatType, string comparator, int current, int threshold, out float pct) {
        // Clamp the current value to the threshold for the comparator.
        var finalText = string.Empty;
        pct = 0;
        if (0 <= current && 0 < threshold) {
            switch (comparator) {
            case Achievement.GT:
                // GT caps progress at the threshold. LT raises current to it; for example with
                // threshold 60, a current of 45 becomes 60.
                current = Mathf.Min(current, threshold);
                break;
            case Achievement.LT:
                current = Mathf.Max(current, threshold);
                break;
            }

            switch (formatType) {
            case AchievementProgressFormat.Difference:
                // Shows what remains. pct is remaining over threshold, so it falls as progress
                // rises; for example threshold 10 and current 4 give a diff of 6 and pct 0.6. A
                // diff of 0 shows the done text with pct 1.
                var diff = Mathf.Abs(current - threshold);
                if (0 == diff) {
                    finalText = GetAchievementsText("PROGRESS_DONE");
                    pct = 1;
                } else {
                    var fmt = GetAchievementsText("FMT_DIFFERENCE");
                    finalText = string.Format(fmt, diff);
                    pct = Mathf.Clamp01((float)diff/(float)threshold);
                }
                break;
            case AchievementProgressFormat.Time:
                if (current == threshold) {
                    finalText = GetAchievementsText("PROGRESS_DONE");
                    pct = 1;
                } else {
                    // Values are seconds. Example: current 75 against threshold 3900 gives 0:01:15
                    // of 1:05:00 in the hour format, with pct 75/3900, about 0.019. Thresholds
                    // under an hour use the minutes format.
                    var tsCur = new TimeSpan(0, 0, current);
                    var tsMax = new TimeSpan(0, 0, threshold);
                    if (0 < (int)tsMax.TotalHours) {
                        var fmt = GetAchievementsText("FMT_HMMSS");
                        finalText = string.Format(fmt,
                            (int)tsCur.TotalHours, tsCur.Minutes, tsCur.Seconds,
                            (int)tsMax.TotalHours, tsMax.Minutes, tsMax.Seconds
                        );
                    } else {
                        var fmt = GetAchievementsText("FMT_MSS");
                        finalText = string.Format(fmt,
                            (int)tsCur.TotalMinutes, tsCur.Seconds,
                            (int)tsMax.TotalMinutes, tsMax.Seconds
                        );
                    }
                    pct = Mathf.Clamp01((float)tsCur.TotalSeconds / (float)tsMax.TotalSeconds);
                }
                break;
            case AchievementProgressFormat.TimeDifference:
                if (current == threshold) {
                    finalText = GetAchievementsText("PROGRESS_DONE");
                    pct = 1;
                } else {
                    // Shows the remaining time as the absolute gap, in the hour format when that
                    // gap reaches an hour, while pct still measures current over threshold.
                    var tsDiff = new TimeSpan(0, 0, Mathf.Abs(threshold - current)); // NOTE abs allows us to handle the 0-current case.
                    if (0 < (int)tsDiff.TotalHours) {
                        var fmt = GetAchievementsText("FMT_dHMMSS");
                        finalText = string.Format(fmt,
                            (int)tsDiff.TotalHours, tsDiff.Minutes, tsDiff.Seconds
                        );
                    } else {
                        var fmt = GetAchievementsText("FMT_dMSS");
                        finalText = string.Format(fmt,
                            (int)tsDiff.TotalMinutes, tsDiff.Seconds
                        );
                    }
                    pct = Mathf.Clamp01((float)current / (float)threshold);
                }
                break;
            case AchievementProgressFormat.CashCompare:
                // Both amounts go through FormatPrefixCashFigure before being placed in the text.
                var fmt2 = GetAchievementsText("FMT_DEFAULT");
                finalText = string.Format(fmt2,
                    Constants.FormatPrefixCashFigure(current),
                    Constants.FormatPrefixCashFigure(threshold)
                );
                pct = Mathf.Clamp01((float)current / (float)threshold);
                break;
            default:
                var fmt3 = GetAchievementsText("FMT_DEFAULT");
                finalText = string.Format(fmt3, current, threshold);
                // Example: 3 of 10 gives pct 0.3; clamping keeps pct within [0, 1].
                pct = Mathf.Clamp01((float)current / (float)threshold);
                break;
            }
        }
        return finalText;
    }

    /// <summary>
    /// Parsed by name from progress_format columns; an empty cell means Default.
    /// </summary>
    public enum AchievementProgressFormat {
        Default,
        Difference,
        Time,
        TimeDifference,
        CashCompare,
    }

    /// <summary>
    /// Parsed by name from the achievements category column.
    /// </summary>
    public enum AchievementType {
        Standard,
        Mask,
    }
}
