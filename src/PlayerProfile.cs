/*
 * Keeps the local player's profile in step with server datasets and sends the player's actions
 * back to the server. Start waits for the "user", "clan" and "houseads" datasets to become ready
 * and then subscribes to their section changes. OnSectionChange and OnClanSectionChange hand each
 * added, changed or deleted section to a Load or Delete method, which rebuilds local state such as
 * inventory, titles, messages, clan members and settings. On a Finish change, LinkInventory turns
 * the stored slot indices into equipped items and sets the ready flag that Start is waiting for.
 * Player actions run as named Execute commands whose callbacks fold server results back into local
 * state. Gadget use is counted locally and sent in batches by SubmitConsumedInventory when the
 * application pauses, loses focus or quits.
 */
using Brameren;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using DALBEVEL;

/// <summary>
/// A single scene instance is expected: Awake registers the first one in the static instance and
/// turns off any later one.
/// </summary>
public class PlayerProfile : MonoBehaviour {
	public delegate void BundlePurchaseDelegate(string error, Constants.ProductBundle bundle, bool chatNotify);
	public delegate void CurrencyPurchaseDelegate(Constants.CurrencySKU c, bool userCancelled, string error);
	public delegate void ModificationDelegate(string error, InventoryItem modifiedItem);
	public delegate void SetGadgetCallback(string error);
	public delegate void SellItemCallback(string error);
	public delegate void ResolveEorCallback(string error, Dictionary<string, ParseNode> response);
	public delegate void ResolveGachaCallback(string error, Dictionary<string, ParseNode> response);
	public delegate void ClaimItemsResponse(string err, Dictionary<string, ParseNode> response);
	public delegate void SkipChallengeResponse(string err, Dictionary<string, ParseNode> response);
	public delegate void RankingRetrievalDelegate(string error, Dictionary<string, ParseNode> response);
	public delegate void KickClanMemberDelegate(string error);
	public delegate void LeaveClanDelegate(string error);
	public delegate void RenamePlayerDelegate(string error, string result);
	public delegate void GetFriendsDelegate(string error, Dictionary<int, PlayerPublicProfile> friends);
	public delegate void ChangeClanLeaderDelegate(string error);
	public delegate void ChangeClanInfoDelegate(string error);
	public delegate void GetClansDelegate(string error, int clanCount, List<CachedClan> clans);
	public delegate void DisbandClanDelegate(string error);
	public delegate void DevCurrencyAwardDelegate(string err);
	public delegate void ClaimEORGachaBonusCallback(string error, Constants.Commodity commodity, int quantity);
	public delegate void FreeGoldCallback(string err, int amount);
	public delegate void ProfileChangeCallback(PlayerProfile p);
	public enum RankingView { Top, FocusUser }
	public delegate void DeleteMessageCallback();

	/// <summary>
	/// These names are compared against a section's name, type or id in the section-change
	/// handlers. The "Prefix" constants are matched against ds.type, so one constant covers many
	/// sections, such as one gadget section per inventory slot.
	/// </summary>
	private const string ProfileSection = "profile";
	private const string GadgetSectionPrefix = "gadget";
	private const string DailyRewardsSection = "dailyrewards";
	private const string DailyBoostPrefix = "boost";
	private const string ChallengesSection = "challenges";
	private const string TemporaryStatsSection = "tempStats";
	private const string TitleSectionPrefix = "title";
	private const string TokenSectionPrefix = "token";
	private const string DeviceSectionPrefix = "device";
	private const string MessageSectionPrefix = "message";
	private const string IAPSectionPrefix = "iap";
	private const string StatsSection = "stats";
	private const string DevSettingsSection = "devSettings";
	private const string AchievementsSection = "achievements";
	private const string TutorialsSection = "tutorials";
	private const string FriendsSection = "friends";
	private const string ClanSection = "clan";
	private const string ClanMemberPrefix = "member";
	private const string PartyPrefix = "party";
	private const string SalesPrefix = "sales";
	private const string UserReviewSection = "reviews";
	/// <summary>
	/// Added to a player's public id to name that player's member section in the clan dataset, for
	/// example "member_" plus "12345" gives "member_12345".
	/// </summary>
	private const string memberSect = "member_";

	/// <summary>
	/// One open party in the clan dataset, as AddParty reads it from a party section.
	/// </summary>
	public struct PartyData
	{
		public int userCount;
		public string partyID;
		public string creatorID;

		public PartyData(int userCount, string partyID, string creatorID)
		{
			this.userCount = userCount;
			this.partyID = partyID;
			this.creatorID = creatorID;
		}
	}

	/// <summary>
	/// AddParty fills both maps with the same PartyData, one keyed by the creator's id and one
	/// keyed by the party's global id. Both stay null until the first party section arrives.
	/// </summary>
	public Dictionary<string, PartyData> PartiesByCreator;
	public Dictionary<string, PartyData> PartiesByID;

	public static Constants.MapInfo customMap = null;

	/// <summary>
	/// Static, so it survives instance changes. OnPlayerProfileChanged calls it after each user
	/// dataset Finish, each clan Finish, and after refreshed achievements or challenges.
	/// </summary>
	public static ProfileChangeCallback profileChangeCallback = null;

	/// <summary>
	/// Receives the equipped bag's values through UpdateBag. Awake and EquipBag each replace it
	/// with a fresh Bag before values are applied.
	/// </summary>
	public Bag upgradedBag;

	public Party Party;

	/// <summary>
	/// One timed sale, built by LoadSales from the sales section.
	/// </summary>
	public class SalesInfo
	{
		public int saleAmt;
		public long saleEnds;
		public bool seenSale;

		/// <summary>
		/// Has the same unit as TimeHelper.now, because saleEnds is compared with it directly. A
		/// result of zero or less means the sale is over.
		/// </summary>
		public double remainingTime
		{
			get { return (double)this.saleEnds - TimeHelper.now; }
		}

		public bool IsSaleActive()
		{
			return (this.remainingTime > 0);
		}
	}

	/// <summary>
	/// Holds the last activity a clan member wrote with SetActivity, together with when it was
	/// written. LoadClanMember stores one per member uid.
	/// </summary>
	public struct ClanMemberActivity
	{
		/// <summary>
		/// 300000 milliseconds is five minutes. An activity older than this counts as timed out in
		/// every property below.
		/// </summary>
		public const long ACTIVITY_TIMEOUT_MS = 300000L;
		public const float ACTIVITY_REFRESH_TIMEOUT = 240f;

		public long timestamp;
		public string activity;

		public ClanMemberActivity(long ts, string act)
		{
			this.timestamp = ts;
			this.activity = act;
		}

		/// <summary>
		/// True once five minutes or more have passed since the activity's timestamp. A member who
		/// stops updating drops out of all the active checks.
		/// </summary>
		public bool timedOut
		{
			get { return TimeHelper.now - this.timestamp >= ACTIVITY_TIMEOUT_MS; }
		}

		/// <summary>
		/// Counts party membership or party leadership as active, but only while the activity has
		/// not timed out.
		/// </summary>
		public bool isActive
		{
			get
			{
				return (
					false == this.timedOut &&
					(
						this.activity == "ACTIVITY_IN_PARTY"	||
						this.activity == "ACTIVITY_LEADING_PARTY"
					)
				);
			}
		}

		/// <summary>
		/// The same as isActive, but also counts "ACTIVITY_THIEVING" as active.
		/// </summary>
		public bool isActiveOrHeistStarted
		{
			get
			{
				return (
					false == this.timedOut &&
					(
						this.activity == "ACTIVITY_IN_PARTY"	||
						this.activity == "ACTIVITY_LEADING_PARTY"	||
						this.activity == "ACTIVITY_THIEVING"
					)
				);
			}
		}

		/// <summary>
		/// Only a member who leads a party and whose activity has not timed out can be joined.
		/// </summary>
		public bool canJoin
		{
			get { return false == this.timedOut && this.activity == "ACTIVITY_LEADING_PARTY"; }
		}
	}

	/// <summary>
	/// Reads a fixed list of lifetime stats from the stats section. LoadStats builds a new Stats
	/// and calls Initialise each time that section changes.
	/// </summary>
	public class Stats
	{
		/// <summary>
		/// Stays null until Initialise runs, so GetStat must not be called before it.
		/// </summary>
		private Dictionary<string, long> AllStats;

		// All the stats to fetch from the database
		private readonly string[] _statsToFetch = new string[] 
		{	"played",
			"playedThief",
			"playedSniper",
			"nicknameChanges",
			"goldLifetime",
			"goldMax",
			"goldSpent",
			"goldBought",
			"cashLifetime",
			"cashMax",
			"cashSpent",
			"cashCareerStolen",
			"customersLifetime",
			"customersMax",
			"headShots",
			"kills",
			"frozenTime",
			"poisonTime",
			"diseaseTime",
			"exhaustedTime",
			"bigHeadTime",
			"boogieTime",
			"tauntTime",
			"sixteenTime",
			"stunnedTime",
			"bombArmedTime",
			"mvpThief",
			"slowest",
			"fastest",
			"thiefRounds",
			"thiefEscapes",
			"maxCashPerHeist",
			"sniperRounds",
			"thievesContained",
			"rpgsShotDown",
			"chutesShotDown",
			"jammersShotDown",
			"decoysShotDown",
			"afflfrozen",
			"afflstaminaDrain",
			"afflboogie",
			"afflpoisoned",
			"affldiseased",
			"afflbigHead",
			"bombsDefused",
			"explosiveKills",
			"trapsTriggered",
			"barrelBr",
			"barrel_2Br",
			"barrel_3Br",
			"bushBr",
			"bush_2Br",
			"bush_3Br",
			"carBr",
			"car_2Br",
			"car_3Br",
			"boxBr",
			"box_2Br",
			"box_3Br",
			"blownUp",
			"frozenKill",
			"tauntKill",
			"diseaseKill",
			"poisonKill",
			"tiptoesKill",
			"boogieKill",
			"timesLogin",
			"totConsumed",
			"seasons",
			"bronzeGadUsed",
			"silverGadUsed",
			"goldGadUsed",
			"winningStreakS",
			"winningStreakT",
			"losingStreakS",
			"losingStreakT",
			"dominanceStreak",
			"collectionsComp",
			"playGacha",
			"maskChange",
			"bagChange",
			"rifleChange",
			"modBag",
			"modRifle",
			"brnzGBuy",
			"slvrGBuy",
			"gldGBuy",
			"brnzGEqp",
			"slvrGEqp",
			"gldGEqp"
		};

		public Stats()
		{
		}		

		/// <summary>
		/// Returns 0 for any id that was not in the fetch list, as well as for a listed stat that
		/// the section does not hold.
		/// </summary>
		public long GetStat(string id)
		{
			if(AllStats.ContainsKey(id))
				return AllStats[id];
			else
				return 0;
		}
		/// <summary>
		/// Builds a new dictionary with one entry for each name in _statsToFetch. A name missing
		/// from the section is stored as 0, the default passed to Get.
		/// </summary>
		public void Initialise(DataSection ds)
		{
			AllStats = new Dictionary<string, long>();

			for (int i = 0; i < _statsToFetch.Length; i++)
			{
				long stat;
				ds.Get(_statsToFetch[i], out stat, 0);
				AllStats[_statsToFetch[i]] = stat;
			}
		}
	}

	/// <summary>
	/// The concrete item type that LoadInventoryItem and LoadToken create. Code that changes
	/// amounts, such as ConsumeInventoryItem, casts to it because it has writable setters.
	/// </summary>
	private class MetaInventoryItem : InventoryItem
	{
		public Constants.Commodity commodity { get; set; }
		public int amount { get; set; }
		public int totalPurchased { get; set; }
		public int totalConsumed { get; set; }
		public int totalSold { get; set; }
		public int maxMods { get; set; }
		public IList<Constants.Commodity> mods { get; set; }

		/// <summary>
		/// Returns null when the index is outside the mods list or when the mod at that index is
		/// not a T, because the cast uses "as".
		/// </summary>
		public T GetMod<T> (int index) where T : ModBase
		{
			T mod = null;
			if (0 <= index && this.mods.Count > index)
			{
				mod = this.mods[index] as T;
			}
			return mod;
		}

		/// <summary>
		/// Compares by reference and returns -1 when mods is null or the mod is not in the list.
		/// </summary>
		public int GetModIndex<T> (T mod) where T : ModBase
		{
			int idx = -1;
			if (null != this.mods)
			{
				for (int idx_ = 0, len_ = this.mods.Count; idx_ < len_; idx_++)
				{
					if (this.mods[idx_] == mod)
					{
						idx = idx_;
						break;
					}
				}
			}
			return idx;
		}
	}

	/// <summary>
	/// Holds one entry for each owned bag with a positive amount. LoadInventoryItem adds entries
	/// and removes them at zero, and DeleteInventoryItem removes them when the slot is deleted.
	/// </summary>
	public List<OwnedBag> ownedBags = new List<OwnedBag>();
	/// <summary>
	/// The capacity of 3 does not create the slots. Start adds three nulls so that slot indices 0
	/// to 2 can be assigned by index.
	/// </summary>
	public List<InventoryItem> _equippedThiefGadgets = new List<InventoryItem>(3);
	public List<InventoryItem> _equippedSniperGadgets = new List<InventoryItem>(3);

	public List<OwnedRifle> ownedRifles = new List<OwnedRifle>();
	/// <summary>
	/// Set by the first Awake and cleared by that same object's OnDestroy.
	/// </summary>
	public static PlayerProfile instance { get; private set; }

	public float masterVolume { get; private set; }
	public float musicVolume { get; private set; }
	public float sfxVolume { get; private set; }
	public bool vibrationEnabled { get; private set; }
	public bool seenTou { get; private set; }
	public bool alwaysTutor { get; private set; }
	public bool useSniperBot { get; private set; }
	public bool botDefsAsTitles { get; private set; }
	public bool noTimeLimit { get; private set; }
	public bool showDebugUI { get; private set; }
	public bool disableAutoSignIn { get; private set; }
	public bool forceDailyRewardUI { get; private set; }

	public OwnedBag equippedBag { get; private set; }
	public OwnedRifle equippedRifle { get; private set; }

	public static bool initialized { get; private set; }

	/// <summary>
	/// A second PlayerProfile logs an error and turns off its own GameObject, so only the first one
	/// is used.
	/// </summary>
	void Awake()
	{
		this.upgradedBag = new Bag();

		if (null == instance)
		{
			instance = this;
		}
		else
		{
			Brameren.Debug.LogError(this, "Too many PlayerProfile instances");
			gameObject.SetActive(false);
		}
	}

	Brameren.Dataset _userData;
	/// <summary>
	/// Returns null until the dataset exists and reports ready. Callers must check for null instead
	/// of using it straight away.
	/// </summary>
	public Brameren.Dataset HouseAdsData
	{
		get { return (null != houseAdsData && houseAdsData.ready) ? this.houseAdsData : null; }
	}
	/// <summary>
	/// Returns null until the user dataset is ready. Methods that use this property rather than
	/// _userData need initialisation to have finished.
	/// </summary>
	public Brameren.Dataset userData
	{
		get { return (null != _userData && _userData.ready) ? _userData : null; }
	}
	private Brameren.Dataset _clanData;
	public Brameren.Dataset clanData
	{
		get { return (null != _clanData && _clanData.ready) ? _clanData : null; }
	}

	private bool _ready;

	Brameren.Dataset houseAdsData;
	
	/// <summary>
	/// Runs as a coroutine and must finish before initialized becomes true. The order is: wait for
	/// Meta, reset local collections, find the datasets, wait until they are ready, subscribe, wait
	/// for LinkInventory to set _ready, give the player a default nickname if needed, and wait for
	/// the clan to load.
	/// </summary>
	IEnumerator Start()
	{
		initialized = false;
		Brameren.DeviceHelper.CancelAllLocalNotifications();

		Meta meta = Meta.Instance;

		// FindDataSet and the dataset calls below need Meta to have started, so this yields one
		// frame at a time until it has.
		while (false == meta.Started)
		{
			yield return null;
		}

		this.Party = new Party();

		inventory = new Dictionary<int, InventoryItem>();
		tokens = new Dictionary<int, InventoryItem>();
		titles = new Dictionary<int, Constants.Title>();
		ownedMasks = new List<InventoryItem>();
		ownedAvatars = new List<InventoryItem>();
		ownedBags.Clear();
		ownedRifles.Clear();
		this._equippedThiefGadgets.Clear();
		this._equippedSniperGadgets.Clear();
		// Fills the three thief and three sniper slots with null so that later code can assign
		// slot 0, 1 or 2 by index.
		for (int idx = 0; idx < 3; idx++)
		{
			this._equippedThiefGadgets.Add(null);
			this._equippedSniperGadgets.Add(null);
		}

		_userData = meta.FindDataSet("user");
		_clanData = meta.FindDataSet(ClanSection);
		houseAdsData = meta.FindDataSet("houseads");

		
		// Both the dataset and its profile section must exist, because the first pass of section
		// loading reads values from the profile.
		while ((false == _userData.ready) || (null == _userData.GetSection(ProfileSection)))
		{
			yield return null;
		}
		
		// Also waits for the house ads dataset to become ready before any handlers are subscribed.
		while ((false == houseAdsData.ready) || (null == _userData.GetSection(ProfileSection)))
		{
			yield return null;
		}

		// From here on, every section change from these datasets is sent to the matching handler.
		_userData.Subscribe(OnSectionChange);
		_clanData.Subscribe(OnClanSectionChange);
		houseAdsData.Subscribe(OnHouseAdsSectionChange);

		Tutorial.TutorialManager.userDataset = _userData;

		// LinkInventory sets _ready at the end of the first Finish change. Waiting here makes sure
		// nick and the equipped items have been loaded before the nickname check.
		while (false == _ready)
		{
			yield return null;
		}

		// A player who has never chosen a nickname gets one built from the public id, through
		// RenamePlayer.
		if (false == nickChosen)
		{
			this.SetDefaultNickname();
		}

		DataSection clanSection = _userData.GetSection(ClanSection);
		DataValue clanIDData = clanSection.Get("id");
		
		// The clan id comes straight from the user section. A missing value or an empty id means
		// the player has no clan, so there is nothing to wait for.
		string cID = null == clanIDData ? null : clanIDData.value as string;
		// When there is a clan id, initialisation waits until OnClanSectionChange has seen a
		// Finish and set clanLoaded.
		while (false == string.IsNullOrEmpty(cID) && false == clanLoaded)
		{
			yield return null;
		}

		// CheckIfKickedFromClan does nothing until this flag is true.
		initialized = true;

		MetaAnalytics.OnMetagameInitialised();
		yield break;
	}

	/// <summary>
	/// Reports through cb whether the switch worked. Every failure returns false and does not run
	/// any later step. Uses the userData property, so the user dataset must already be ready.
	/// </summary>
	public void SwitchAccount(string userId, Action<bool> cb)
	{
		// Reset to the default account, and re-register with Google Play if authenticated
		if (userId == string.Empty)
		{
			// With both id and token empty, the dataset goes back to the default account. A Sync
			// is then needed to reload that account's data.
			userData.SetIdAndToken(
				string.Empty,
				string.Empty,
				err =>
				{
					if (null != err)
					{
						cb.Invoke(false);
						return;
					}

					// After the sync, the user is registered again with Google Play Games only
					// when already signed in there. In both cases cb gets true.
					userData.Sync((error, recv, changes) =>
					{
						if (null != error)
						{
							cb.Invoke(false);
							return;
						}
	
						if (false == GooglePlayServicesHelper.Instance.Authenticated)
						{
							cb.Invoke(true);
							return;
						}
						
						GooglePlayServicesHelper.Instance.RegisterUser(() => {
							cb.Invoke(true);
						});
					});
				});
		}
		// Get the user token corresponding to the account requested.
		else
		{
			// Asks the server for the token of the requested user id. The token is read from
			// "userToken" in the reply and then given to SetIdAndToken.
			userData.Execute(
				"gu3gettoken",
				json => { json.Name("userId").Value(userId); },
				(error, recv, changes) =>
				{
					if (null != error)
					{
						cb.Invoke(false);
						return;
					}

					// Unlike the reset branch, this one does not Sync after changing id and token.
					userData.SetIdAndToken(
						userId,
						recv["userToken"].value as string,
						err =>
						{
							if (null != err)
							{
								cb.Invoke(false);
								return;
							}

							if (false == GooglePlayServicesHelper.Instance.Authenticated)
							{
								cb.Invoke(true);
								return;
							}
							
							GooglePlayServicesHelper.Instance.RegisterUser(() => {
								cb.Invoke(true);
							});
						});
				});
		}
	}

	/// <summary>
	/// The callback given to GetClan by LoadClan, so the kicked check runs once the clan dataset
	/// has switched to the new clan.
	/// </summary>
	private void ClanDatasetSynced(string err)
	{
		CheckIfKickedFromClan();
	}

	/// <summary>
	/// Removes the handlers that Start added. The null checks cover an object that is destroyed
	/// before Start has found its datasets.
	/// </summary>
	void OnDestroy()
	{
		if (this == instance)
		{
			instance = null;
		}

		if (this.Party != null)
		{
			this.Party.OnDestroy();
		}

		if (null != _userData)
		{
			_userData.Unsubscribe(OnSectionChange);
		}

		if (null != _clanData)
		{
			_clanData.Unsubscribe(OnClanSectionChange);
		}

		if (null != houseAdsData)
		{
			houseAdsData.Unsubscribe(this.OnHouseAdsSectionChange);
		}
	}

	/// <summary>
	/// Picks a loader by section name, type or id. Added sections are handled only for daily
	/// rewards, tutorials, boosts, clan and reviews. Most data arrives as Modified, and Finish runs
	/// the linking steps once a batch has been applied.
	/// </summary>
	private void OnSectionChange(SectionChange change, DataSection ds)
	{
		// The checks run in order and the first match wins, so a section whose name and type both
		// match is handled by the earlier branch only.
		if (SectionChange.Added == change)
		{
			if (ds.name == DailyRewardsSection)
			{
				LoadDailyRewards(ds);
			}
			else if (ds.name == TutorialsSection)
			{
				this.LoadClearedTutorials(ds);
			}
			else if (ds.type == DailyBoostPrefix)
			{
				LoadDailyBoost(ds);
			}
			else if (ds.name == ClanSection)
			{
                LoadClan(ds);
			}
            else if (ds.name == UserReviewSection)
            {
                this.LoadUserReviewSection(ds);
            }
		}
		else if (SectionChange.Deleted == change)
		{
			// Deleted gadget and title sections also clear any equipped slot that pointed to them.
			// A deleted message section's id is parsed as an int, so it must be numeric.
			if (ds.type == GadgetSectionPrefix)
			{
				DeleteInventoryItem(ds);
			}
			else if (ds.type == TitleSectionPrefix)
			{
				DeleteTitle(ds);
			}
			else if (ds.type == MessageSectionPrefix)
			{
				this.DeleteLocalMessage(int.Parse(ds.id));			
			}
		}
		else if (SectionChange.Modified == change)
		{
			// The profile and dev settings sections are matched by id, not by name or type.
			if (ds.id == ProfileSection)
			{
				LoadProfile(ds);
			}
			else if (ds.type == GadgetSectionPrefix)
			{
				LoadInventoryItem(ds);
			}
			else if (ds.type == TokenSectionPrefix)
			{
				LoadToken(ds);
			}
			else if(ds.type == TitleSectionPrefix)
			{
				LoadTitle(ds);
			}
			else if (ds.type == DeviceSectionPrefix)
			{
				LoadSettings(ds);
			}
			else if (ds.id == DevSettingsSection)
			{
				LoadDevSettings(ds);
			}
			else if (ds.type == MessageSectionPrefix)
			{
				LoadMessage(ds);
			}
			else if (ds.name == AchievementsSection)
			{
				LoadCompletedAchievements(ds);
			}
			else if (ds.name == ChallengesSection)
			{
				LoadChallenges(ds);
			}
			else if (ds.id == StatsSection)
			{
				LoadStats(ds);
			}
			else if (ds.name == TemporaryStatsSection)
			{
				LoadTempStats(ds);
			}
			else if (ds.type == IAPSectionPrefix)
			{
				LoadIAPHistory(ds);
			}
			else if (ds.name == FriendsSection)
			{
				LoadFriendsSection(ds);
			}
			else if (ds.name == DailyRewardsSection)
			{
				LoadDailyRewards(ds);
			}
			else if (ds.type == DailyBoostPrefix)
			{
				LoadDailyBoost(ds);
			}
			else if (ds.name == SalesPrefix)
			{
				LoadSales(ds);
			}
			else if (ds.name == TutorialsSection)
			{
				this.LoadClearedTutorials(ds);
			}
            else if (ds.name == UserReviewSection)
            {
                this.LoadUserReviewSection(ds);
            }
        }
		else if (SectionChange.Finish == change)
		{
			// Linking must follow the per-section loads, because it turns the stored indices into
			// items that those loads created. Consumed items are then unequipped before listeners
			// are told.
			LinkInventory();
			LinkTitle();

			UnequipConsumedItems();

			OnPlayerProfileChanged();
		}
	}

	#region Core User Data
	
	/// <summary>
	/// Works out the rank from the customer count through Constants.ComputePlayerRankIndex.
	/// </summary>
	public int RankIndex
	{
		get
		{
			return Constants.ComputePlayerRankIndex(customers);
		}
	}

	/// <summary>
	/// Counts down from the number of ranks. For example, with 10 ranks an index of 0 shows as 10
	/// and an index of 9 shows as 1.
	/// </summary>
	public int DisplayRank
	{
		get
		{
			return (Constants.PlayerRanks.Count - this.RankIndex);
		}
	}

	public int Level
	{
		get
		{
			return Constants.ComputePlayerLevel(xp);
		}
	}

	/// <summary>
	/// -1 means no value is cached yet. The string copy lets PublicIdAsInt notice that the public
	/// id has changed.
	/// </summary>
	private int _cachedPublicIDAsInt = -1;
	private string _cachedPublicID;

	public string publicID
	{
		get
		{
			return this._userData.uniqueId;
		}
	}

	/// <summary>
	/// Parses the public id again only when it has changed or nothing is cached yet. The public id
	/// must be numeric or int.Parse throws.
	/// </summary>
	public int PublicIdAsInt
	{
		get
		{
			if ((this._cachedPublicID != this.publicID) || (-1 == this._cachedPublicIDAsInt))
			{
				this._cachedPublicIDAsInt = int.Parse(this.publicID);
				this._cachedPublicID = this.publicID;
			}
			return this._cachedPublicIDAsInt;
		}
	}
	public bool accountEnabled { get; private set; }
	public string nick { get; private set; }
	public bool nickChosen { get; private set; }
	public Constants.Title currentTitle { get; private set; }
	public int generalChatChannel { get; private set; }

	public int xp { get; private set; }
	public int customers { get; private set; }

	private int _gold;
	/// <summary>
	/// Spendable gold: the stored amount less any gold held back for a bookie bet. For example, 500
	/// stored with 100 in escrow gives 400.
	/// </summary>
	public int gold
	{
		get { return (this._gold - this._bookieGoldEscrow); }
	}

	private int _cash;
	public int cash
	{
		get { return (this._cash - this._bookieCashEscrow); }
	}

	/// <summary>
	/// Adds the escrow back, giving the stored total. In the example above it gives 500.
	/// </summary>
	public int goldExceptBookieEscrow
	{
		get { return (this.gold + this._bookieGoldEscrow); }
	}

	public int cashExceptBookieEscrow
	{
		get { return (this.cash + this._bookieCashEscrow); }
	}

	/// <summary>
	/// LoadProfile takes these from gold and cash just before overwriting them, so they hold the
	/// previous values with escrow already subtracted.
	/// </summary>
	public int prevGold { get; private set; }
	public int prevCash { get; private set; }

	public int lifetimeCash { get; private set; }
	public int lifetimeGold { get; private set; }
	
	public int lastLevel { get; private set; }
	public int lastRank { get; private set; }
	
	public string currentClanEffortGlobal { get; private set; }
	public string currentClanTopPrizeGlobal { get; private set; }
	
	public Constants.RankSeason currentSeason { get; private set; }
	public bool seasonElite { get; private set; }
	public int currentEvent { get; private set; }

	/// <summary>
	/// Maps a clan effort name to an index. A name not listed falls back to 0, the same index as
	/// "HeadShots".
	/// </summary>
	public static int convertEffortToIndex(string effort)
	{
		int currentEffortIndex = 0;
		switch (effort)
		{
			case "HeadShots":
				currentEffortIndex = 0;
				break;
			case "Kills":
				currentEffortIndex = 1;
				break;
			case "PlayedSniper":
				currentEffortIndex = 2;
				break;
			case "ThievesContained":
				currentEffortIndex = 3;
				break;
			case "PlayedThief":
				currentEffortIndex = 4;
				break;
			case "ThiefEscaped":
				currentEffortIndex = 5;
				break;
			case "LifetimeCash":
				currentEffortIndex = 6;
				break;
			// "CashCareerStolen" uses index 6, the same as "LifetimeCash".
			case "CashCareerStolen":
				currentEffortIndex = 6;
				break;
		}

		return currentEffortIndex;
	}

	#endregion

	#region Current Party Info
	private int clearedTutorialGates = 0;
	/// <summary>
	/// Amounts held back for the current bookie bet. The gold and cash getters subtract them, and
	/// ClearBookieEscrow sets them to zero.
	/// </summary>
	private int _bookieGoldEscrow;
	private int _bookieCashEscrow;
	private int _bookieBet;
	
	public int bookieBet { get { return this._bookieBet; } }

	public Dictionary<string, SalesInfo> sales { get; private set; }

	#endregion

	#region Current User gear

	public DateTime rankingBlacklistExpiry { get; private set; }

	/// <summary>
	/// Inventory dictionary keys read from the profile section. LinkInventory turns them into
	/// items, and 0 means no item chosen.
	/// </summary>
	private int _avatarIndex;
	private int _maskIndex;
	private int _bagIndex;
	private int _sniperRifleIndex;
	private int _titleIndex;
	private string _deviceSectionName;

	/// <summary>
	/// Inventory keys for each equipped gadget slot, filled by the Assign...GadgetSlot methods. The
	/// matching _equipped...Gadgets lists hold the items.
	/// </summary>
	int[] _thiefEquippedGadgetIndices = new int[3];
	int[] _sniperEquippedGadgetIndices = new int[3];

	/// <summary>
	/// The profile field names for each gadget slot. The same names are sent as the slot in "equip
	/// gadget" requests.
	/// </summary>
	private static readonly string[] ThiefGadgetSlots = new string[] { "thief_gadget_1", "thief_gadget_2", "thief_gadget_3" };
	private static readonly string[] SniperGadgetSlots = new string[] { "sniper_gadget_1", "sniper_gadget_2", "sniper_gadget_3" };

	public InventoryItem mask { get; private set; }
	public InventoryItem avatar { get; private set; }

	public Dictionary<int, InventoryItem> inventory { get; private set; }
	public Dictionary<int, InventoryItem> tokens { get; private set; }

	public Dictionary<int, Constants.Title> titles { get; private set; }

	public IList<InventoryItem> ownedMasks { get; private set; }
	public IList<InventoryItem> ownedAvatars { get; private set; }

	/// <summary>
	/// Reads one slot's inventory key and stores 0 when the field is missing. slot must be 0 to 2.
	/// </summary>
	private void AssignThiefGadgetSlot(DataSection ds, int slot)
	{
		int gadgetSlot;
		ds.Get(
			PlayerProfile.ThiefGadgetSlots[slot],
			out gadgetSlot,
			0);
		this._thiefEquippedGadgetIndices[slot] = gadgetSlot;
	}

	private void AssignSniperGadgetSlot(DataSection ds, int slot)
	{
		int gadgetSlot;
		ds.Get(
			PlayerProfile.SniperGadgetSlots[slot],
			out gadgetSlot,
			0);
		this._sniperEquippedGadgetIndices[slot] = gadgetSlot;
	}

	/// <summary>
	/// Changes both the profile section and the local copy, so the value is the same before any
	/// server round trip.
	/// </summary>
	public void SetCurrentEvent(int e)
	{
		DataSection profileSection = this._userData.GetSection(PlayerProfile.ProfileSection);
		profileSection.Set("curEvt", (long)e);
		this.currentEvent = e;
	}
	
	/// <summary>
	/// Only one bet is held at a time: earlier escrow is cleared first. The bundle's base cost is
	/// then reserved in the matching currency. Any other payment model records the bet id but
	/// reserves nothing.
	/// </summary>
	public void PlaceBookieBet(Constants.BetDef bet, Constants.ProductBundle p)
	{
		this.ClearBookieEscrow();

		this._bookieBet = bet.id;

		if (Constants.PaymentModel.Gold == p.paymentModel)
		{
			this._bookieGoldEscrow = p.baseCost;
		}
		else if (Constants.PaymentModel.Cash == p.paymentModel)
		{
			this._bookieCashEscrow = p.baseCost;
		}
	}

	/// <summary>
	/// Releases all reserved currency, so gold and cash show the stored totals again.
	/// </summary>
	public void ClearBookieEscrow()
	{
		this._bookieBet = 0;
		this._bookieGoldEscrow = 0;
		this._bookieCashEscrow = 0;
	}

	/// <summary>
	/// Asks the server to check achievements again. A successful reply is resolved through the core
	/// instance and listeners are then notified. An error is only logged.
	/// </summary>
	public void RefreshAchievements()
	{
		this._userData.Execute(
			"refresh achievements",
			json =>
			{
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					ParseNode unlockedAchievements;
					DALBEVEL.Core.instance.ResolveAchievements(recv, out unlockedAchievements);
					this.OnPlayerProfileChanged();
				}
			}
		);
	}

	/// <summary>
	/// The same pattern as RefreshAchievements, but the reply is resolved through
	/// RoundResolution.ResolveChallenges.
	/// </summary>
	public void RefreshChallenges()
	{
		this._userData.Execute(
			"refresh challenges",
			json =>
			{
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					ParseNode refreshedChallenges;
					RoundResolution.ResolveChallenges(recv, out refreshedChallenges);
					this.OnPlayerProfileChanged();
				}
			}
		);
	}

	#endregion
	
	#region Daily Login and Daily Boosts
	
	public readonly DailyRewards DailyReward = new DailyRewards();
	
	/// <summary>
	/// Clears the reward flag through the daily rewards section before reporting to analytics.
	/// </summary>
	public void DailyRewardSeen()
	{
		this.DailyReward.ClearFlag(this._userData.GetSection(PlayerProfile.DailyRewardsSection));

		MetaAnalytics.OnDailyRewardsSeen();
	}

	/// <summary>
	/// Used for the daily rewards section both when it is added and when it changes.
	/// </summary>
	private void LoadDailyRewards(DataSection ds)
	{
		this.DailyReward.Update(ds);
	}

	private void LoadDailyBoost(DataSection ds)
	{
		this.DailyReward.UpdateBoostSection(ds);
	}

	#endregion

	#region Clan Data

	/// <summary>
	/// Set when members join, leave or first appear through LoadClanMember.
	/// GetClanMemberPublicProfiles fetches profiles again only while it is true.
	/// </summary>
	private bool _clanDirty;
	public bool clanDirty
	{
		get { return this._clanDirty; }
		set { this._clanDirty = value; }
	}

	/// <summary>
	/// Set by CheckIfKickedFromClan. Once true it stops that check from running again until
	/// something else resets it.
	/// </summary>
	public bool kickedFromClan { get; set; }
	public string clanID { get; private set; }
	public string clanName { get; private set; }
	private string _clanTag;

	/// <summary>
	/// The getter returns the formatted tag. The raw value is kept in clanTagRaw.
	/// </summary>
	public string clanTag
	{
		get
		{
			return this._clanTag;
		}
		private set
		{
			// Falls back to "<<{0}>>" when the text bible is not loaded, so the tag "ABC" becomes
			// "<<ABC>>".
			string template = null == TextBible.instance ?
				"<<{0}>>" :
				TextBible.instance.GetText("general_text", "PLAYER_CLAN_BRACES");
			this._clanTag = string.Format(template, value);
			this._clanTagRaw = value;
		}
	}


	private string _clanTagRaw;
	public string clanTagRaw
	{
		get { return this._clanTagRaw; }
	}

	/// <summary>
	/// -1 means unknown. ParseClanMemberRankings sets it from the "clanRank" reply field.
	/// </summary>
	private int _clanRank = -1;
	public int clanRank
	{
		get { return this._clanRank; }
	}
	public string clanLeader { get; private set; }
	public string clanDescription { get; private set; }
	public int clanMinLevel { get; private set; }
	public List<int> clanMembers { get; private set; }
	public Dictionary<int, PlayerPublicProfile> clanMemberProfiles { get; private set; }
	public string clanMOTD { get; private set; }
	/// <summary>
	/// Set on the first clan dataset Finish. Start waits for it when the player has a clan id.
	/// </summary>
	public bool clanLoaded { get; set; }
	public string clanCurrentEffort { get; private set; }
	public long clanEffortEndDate { get; private set; }

	public Dictionary<string, int> CompletedAchievements;

	/// <summary>
	/// A clan id alone is not enough. The clan must also have a leader, and the player's own member
	/// section must exist with "banned" equal to 0.
	/// </summary>
	public bool inClan
	{
		get
		{
			if (false == string.IsNullOrEmpty(this.clanID))
			{
				if (string.IsNullOrEmpty(this.clanLeader))
				{
					return false;
				}

				DataSection clanMember = _clanData.GetSection(memberSect + this.publicID);
				if ((null != clanMember) && (0 == clanMember.Get("banned").i))
					return true;
			}

			return false;
		}
	}

	public Dictionary<string, ClanMemberActivity> ClanMemberActivities;

	/// <summary>
	/// Writes the activity and the current time into the player's own member section. Other clients
	/// read these two fields in LoadClanMember and apply the five-minute timeout.
	/// </summary>
	public void SetActivity(string activity)
	{
		if (null != this.clanData)
		{
			DataSection memberDS = this.clanData.GetSection(memberSect + this.publicID);
			if (null != memberDS)
			{
				memberDS.Set("activity", activity);
				memberDS.Set("activity_ts", TimeHelper.now);
			}
		}
	}

	/// <summary>
	/// Reacts only when the stored clan id differs from the one held in memory. The clan dataset is
	/// pointed at the new clan only if it is not already on it.
	/// </summary>
	private void LoadClan(DataSection clanSection)
	{
		if (null != clanSection)
		{
			DataValue id = clanSection.Get("id");
			if (null != id)
			{
				if (this.clanID != id.s)
				{
					this.clanID = id.s;
					if (this._clanData.uniqueId != this.clanID)
					{
						GetClan(this.clanID, this.ClanDatasetSynced);
					}
				}
			}
		}
	}

	/// <summary>
	/// A player who has a clan id but fails inClan, for example because their member section is
	/// gone or they are banned, is marked as kicked and their clan id is cleared. Runs only after
	/// initialisation.
	/// </summary>
	public void CheckIfKickedFromClan()
	{
		if (initialized
			&& false == string.IsNullOrEmpty(this.clanID)
			&& false == this.kickedFromClan
			&& false == this.inClan)
		{
			this.kickedFromClan = true;
			this.SetClanID(string.Empty);
		}
	}

	/// <summary>
	/// Clears cached members, parties and profiles before switching, so data from the old clan is
	/// not mixed in. The clan id is given as both dataset id and token.
	/// </summary>
	public void GetClan(string id, Brameren.Dataset.SetIdAndTokenCallback cb)
	{
		this.ClearClanMembers();
		this.SetClanID(id);
		this._clanData.SetIdAndToken(id, id, cb);
	}

	/// <summary>
	/// Returns 0 when the "canCreate" field is missing.
	/// </summary>
	public int GetCanCreateClan()
	{
		int canCreateClan = 0;
		_userData.GetSection(ClanSection).Get("canCreate", out canCreateClan, 0);

		return canCreateClan;
	}

	/// <summary>
	/// Writes the id into the user clan section. Clearing the id also clears the stored clan name.
	/// </summary>
	public void SetClanID(string id)
	{
		this.clanID = id;

		_userData.GetSection(ClanSection).Set("id", id);

		if (string.IsNullOrEmpty(id))
		{
			_userData.GetSection(ClanSection).Set("name", string.Empty);
		}
	}

	/// <summary>
	/// Clan sections arrive either as member sections, party sections or the clan's profile
	/// section. Finish marks the clan as loaded and notifies listeners before the null check,
	/// because a Finish can arrive without a section.
	/// </summary>
	private void OnClanSectionChange(SectionChange change, DataSection ds)
	{
		if (SectionChange.Finish == change)
		{
			this.clanLoaded = true;
			this.OnPlayerProfileChanged();
		}

		if (null == ds) return;
		
		if (SectionChange.Added == change)
		{
			if (ds.type == ClanMemberPrefix)
			{
				AddClanMember(ds);
			}
		}
		else if (SectionChange.Deleted == change)
		{
			if (ds.type == ClanMemberPrefix)
			{
				RemoveClanMember(ds);
			}
			else if (ds.type == PartyPrefix)
			{
				this.DeleteParty(ds);
			}
		}
		else if (SectionChange.Modified == change)
		{
			if (ds.id == ProfileSection)
			{
				// The effort is compared before and after loading. When the clan's current effort
				// changes, the transaction queue is refreshed.
				string effortID = this.clanCurrentEffort;
				LoadClanProfile(ds);
				if (this.clanCurrentEffort != effortID)
				{
					this.RefreshTransactionQueue(null);
				}
			}
			else if (ds.type == ClanMemberPrefix)
			{
				LoadClanMember(ds);
			}
			else if (ds.type == PartyPrefix)
			{
				this.AddParty(ds);
			}
		}
	}

	/// <summary>
	/// Missing text fields become null, a missing min level becomes 0 and a missing end date
	/// becomes 0.
	/// </summary>
	private void LoadClanProfile(DataSection ds)
	{
		string name;
		ds.Get("name", out name, null);
		this.clanName = name;
		ds.Get("tag", out name, null);
		this.clanTag = name;
		ds.Get("leader", out name, null);
		this.clanLeader = name;
		ds.Get("description", out name, null);
		this.clanDescription = name;
		int level;
		ds.Get("min_level", out level, 0);
		this.clanMinLevel = level;
		ds.Get("MOTD", out name, null);
		this.clanMOTD = name;
		ds.Get("currEffort", out name, null);
		this.clanCurrentEffort = name;
		long date;
		ds.Get("effortEndDate", out date, 0);
		this.clanEffortEndDate = date;

		// Copies the clan name into the user's clan section so the user dataset also has it.
		_userData.GetSection(ClanSection).Set("name", this.clanName);
	}

	/// <summary>
	/// Both maps are created on first use. A second party from the same creator replaces the
	/// earlier entry in PartiesByCreator.
	/// </summary>
	private void AddParty(DataSection ds)
	{
		if (null == PartiesByCreator)
		{
			PartiesByCreator = new Dictionary<string, PartyData>();
		}

		if (null == PartiesByID)
		{
			PartiesByID = new Dictionary<string, PartyData>();
		}

		string creatorID;
		ds.Get("creatorID", out creatorID, null);

		string globalID;
		ds.Get("globalID", out globalID, null);

		int userCount;
		ds.Get("userCount", out userCount, 0);

		PartyData data = new PartyData(userCount, globalID, creatorID);

		PartiesByCreator[creatorID] = data;
		PartiesByID[globalID] = data;
	}

	/// <summary>
	/// Removes the entry keyed by the section's creatorID from PartiesByCreator.
	/// </summary>
	private void DeleteParty(DataSection ds)
	{
		if (null != PartiesByCreator)
		{
			string creatorID;
			ds.Get("creatorID", out creatorID, null);

			this.PartiesByCreator.Remove(creatorID);
		}
	}
	
	/// <summary>
	/// The section id is parsed as the member's uid. Duplicates are ignored, but the list is always
	/// marked dirty.
	/// </summary>
	private void AddClanMember(DataSection ds)
	{
		if (null == this.clanMembers)
		{
			this.clanMembers = new List<int>();
		}

		int memberUID = int.Parse(ds.id);
		if (false == this.clanMembers.Contains(memberUID))
		{
			this.clanMembers.Add(memberUID);
		}

		_clanDirty = true;
	}

	/// <summary>
	/// Records the member's activity keyed by the uid string. Sections without a uid or without an
	/// activity are skipped before anything is stored.
	/// </summary>
	private void LoadClanMember(DataSection ds)
	{
		if (null == this.clanMembers)
		{
			this.clanMembers = new List<int>();
		}

		if (null == this.ClanMemberActivities)
		{
			this.ClanMemberActivities = new Dictionary<string, ClanMemberActivity>();
		}

		string uidStr;
		ds.Get("uid", out uidStr, null);
		if (string.IsNullOrEmpty(uidStr))
		{
			return;
		}

		int uid = int.Parse(uidStr);

		string activity;
		ds.Get("activity", out activity, null);
		if (null == activity)
		{
			return;
		}

		long ts;
		ds.Get("activity_ts", out ts, 0);

		// Replaces any earlier activity, so only the latest one written is kept for each member.
		if (this.ClanMemberActivities.ContainsKey(uidStr))
		{
			this.ClanMemberActivities[uidStr] = new ClanMemberActivity(ts, activity);
		}
		else
		{
			this.ClanMemberActivities.Add(uidStr, new ClanMemberActivity(ts, activity));
		}

		if (false == this.clanMembers.Contains(uid))
		{
			this.clanMembers.Add(uid);
			_clanDirty = true;
		}
	}

	/// <summary>
	/// A uid that cannot be parsed is logged and leaves the list and the dirty flag unchanged.
	/// </summary>
	private void RemoveClanMember(DataSection ds)
	{
		if (null != this.clanMembers)
		{
			string uidStr;
			ds.Get("uid", out uidStr, null);
			try
			{
				int uid = int.Parse(uidStr);
				this.clanMembers.Remove(uid);

				_clanDirty = true;
			}
			catch (FormatException)
			{
				Brameren.Debug.LogErrorf("RemoveClanMember: bad uid '{0}'", uidStr);
			}
			catch (Exception ex)
			{
				Brameren.Debug.LogException(ex);
			}
		}
	}

	private bool _clanLoadingCachedProfiles;
	/// <summary>
	/// Calls callback either from cache or after a fetch. While a fetch is running, later calls
	/// return at once and their callback is never called.
	/// </summary>
	public void GetClanMemberPublicProfiles(Action callback)
	{
		if (this._clanLoadingCachedProfiles) return;

		if (null == this.clanMemberProfiles)
		{
			this.clanMemberProfiles = new Dictionary<int, PlayerPublicProfile>(Constants.GameGlobals.clanMaxMembers);
		}

		// new clan data
		if (_clanDirty)
		{
			this._clanLoadingCachedProfiles = true;
			this.GetFriends(
				this.clanMembers,
				true,
				(string error, Dictionary<int, PlayerPublicProfile> friends) =>
				{
					if (string.IsNullOrEmpty(error))
					{
						// Only a successful fetch merges new profiles. Even so, the dirty and
						// loading flags are cleared and callback runs on error too.
						this.clanMemberProfiles.Merge(friends);
					}

					_clanDirty = false;
					this._clanLoadingCachedProfiles = false;
					callback();
				});
		}
		// Use cached results
		else
		{
			callback();
		}
	}

	/// <summary>
	/// Sends paging and filter settings to the server. The callback gets the total clan count and
	/// the clans parsed on this page, or the error with 0 and null.
	/// </summary>
	public void GetClans(string filter, int offset, int maxResults, bool reverse, GetClansDelegate callback)
	{
		this._userData.Execute(
			"get clans by age",
			json =>
			{
				json.Name("offset").Value(offset);
				json.Name("maxResults").Value(maxResults);
				json.Name("reverse").Value(reverse);
				json.Name("filter").Value(filter);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					if (null != callback)
					{
						callback.Invoke(error, 0, null);
					}
					else
					{
						Brameren.Debug.LogError(error);
					}
				}
				else if (null != callback)
				{
					ParseNode rv;
					var clans = new List<CachedClan>();
					var totalClans = 0;

					// Only a bracketed list is read, and only brace (object) entries in it are
					// turned into CachedClan values.
					if (recv.TryGetValue("clanList", out rv) && (ParseToken.Bracket == rv.token))
					{
						var clanList = rv.value as List<ParseNode>;
						for (var idx = 0; idx < clanList.Count; ++idx)
						{
							ParseNode clanData = clanList[idx];
							if (clanData.token == ParseToken.Brace)
							{
								var cachedClan = ClanUtil.ParseClan(clanData);
								clans.Add(cachedClan);
							}
						}
					}

					// A reply without "totalClans" calls back with the transport error, which is
					// null here, and 0 and null. The clans parsed so far are dropped.
					ParseNode tcNode;
					if (false == recv.TryGetValue("totalClans", out tcNode))
					{
						callback.Invoke(error, 0, null);
						return;
					}

					// The count is parsed from the value's text form, so it works whatever numeric
					// type the parser gave.
					totalClans = int.Parse(tcNode.value.ToString());
					callback.Invoke(null, totalClans, clans);
				}
			});
	}

	/// <summary>
	/// Sends only the fields that differ from the current clan values. A minLevel of 0 or less is
	/// never sent.
	/// </summary>
	public void ChangeClanInfo(string description, string MOTD, int minLevel, ChangeClanInfoDelegate callback)
	{
		this._clanData.Execute(
			"change info",
			json =>
			{
				json.Name(TokenSectionPrefix).Value(this._userData.token);

				if (description != this.clanDescription)
				{
					json.Name("desc").EscapedValue(description);
				}

				if (MOTD != this.clanMOTD)
				{
					json.Name("motd").EscapedValue(MOTD);
				}

				if (0 < minLevel && minLevel != this.clanMinLevel)
				{
					json.Name("minlvl").Value(minLevel);
				}
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}

				// A server error code that is neither "OK" nor empty is shown through
				// OnErrorCodeReceived, whatever the transport error was.
				this.GetErrorCode(recv, true);

				if (null != callback)
				{
					callback.Invoke(error);
				}
			});
	}

	/// <summary>
	/// A "result" other than "OK" becomes the error passed to callback. A reply without "result"
	/// counts as success.
	/// </summary>
	public void KickClanMember(int memberID, KickClanMemberDelegate callback)
	{
		this._clanData.Execute(
			"kick member",
			json =>
			{
				json.Name(TokenSectionPrefix).Value(this._userData.token);
				json.Name("memberID").Value(memberID);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					ParseNode results;
					if (recv.TryGetValue("result", out results))
					{
						string resStr = results.value as string;
						if ("OK" != resStr)
						{
							error = resStr;
						}
					}
				}

				if (string.IsNullOrEmpty(error))
				{
					MetaAnalytics.OnKickClanMember(this.clanID, memberID);
				}

				if (null != callback)
				{
					callback.Invoke(error);
				}
			});
	}

	/// <summary>
	/// Clears cached members, parties and member profiles. Each collection may still be null if
	/// nothing has been loaded into it.
	/// </summary>
	private void ClearClanMembers()
	{
		if (null != this.clanMembers)
		{
			this.clanMembers.Clear();
		}

		if (null != this.PartiesByCreator)
		{
			this.PartiesByCreator.Clear();
		}

		if (null != this.clanMemberProfiles)
		{
			this.clanMemberProfiles.Clear();
		}
	}

	public void LeaveClan(LeaveClanDelegate callback)
	{
		// Copied before the request, because SetClanID in the callback clears clanID before the
		// analytics call uses it.
		string id = this.clanID;

		this._clanData.Execute(
			"leave clan",
			json => 
			{
				json.Name("userID").Value(this.publicID);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					ParseNode results;
					if (recv.TryGetValue("result", out results))
					{
						string resStr = results.value as string;
						if ("OK" != resStr)
						{
							error = resStr;
						}
					}
				}

				if (string.IsNullOrEmpty(error))
				{
					this.ClearClanMembers();
					this.SetClanID(string.Empty);

					MetaAnalytics.OnLeaveClan(id);
				}
				
				if (null != callback)
				{
					callback.Invoke(error);
				}
			});
	}

	/// <summary>
	/// Follows the same result check as LeaveClan, and also sends the user token.
	/// </summary>
	public void DisbandClan(DisbandClanDelegate callback)
	{
		string id = this.clanID;

		this._clanData.Execute(
			"disband clan",
			json =>
			{
				json.Name("userID").Value(this.publicID);
				json.Name("userToken").Value(this._userData.token);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					ParseNode results;
					if (recv.TryGetValue("result", out results))
					{
						string resStr = results.value as string;
						if ("OK" != resStr)
						{
							error = resStr;
						}
					}
				}

				if (string.IsNullOrEmpty(error))
				{
					// Local clan state is cleared only when disbanding succeeded.
					this.ClearClanMembers();
					this.SetClanID(string.Empty);

					MetaAnalytics.OnDisbandClan(id);
				}

				if (null != callback)
				{
					callback.Invoke(error);
				}
			});
	}

	/// <summary>
	/// Sends the new leader's uid and the user token. Local clan state is left as it is and is
	/// updated later through clan section changes.
	/// </summary>
	public void SetClanLeader(string newLeaderUID, ChangeClanLeaderDelegate callback)
	{
		this._clanData.Execute(
			"set leader",
			json =>
			{
				json.Name("newLeaderID").Value(newLeaderUID);				
				json.Name("userToken").Value(this._userData.token);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					// Check server validation error.
					ParseNode results;
					if (recv.TryGetValue("result", out results))
					{
						string resStr = results.value as string;
						if ("OK" != resStr)
						{
							error = resStr;
						}
					}
				}

				if (string.IsNullOrEmpty(error))
				{
					MetaAnalytics.OnSetClanLeader(this.clanID, newLeaderUID);
				}

				if (null != callback)
				{
					callback.Invoke(error);
				}
			});
	}

	#endregion

	#region Sales

	/// <summary>
	/// Creates the sales map on first use. Only the bags-and-guns sale is read, and only when its
	/// amount field is present. Each load marks the sale as not yet seen.
	/// </summary>
	private void LoadSales(DataSection salesSection)
	{
		if (null == this.sales)
		{
			this.sales = new Dictionary<string, SalesInfo>();
		}

		if (null != salesSection)
		{
			int saleAmount = 0;
			long saleEnds = 0L;

			if (salesSection.Get("bagsNgunsAmt", out saleAmount, 0))
			{
				salesSection.Get("bagsNgunsEnds", out saleEnds, 0L);
				
				SalesInfo saleInfo = new SalesInfo();
				saleInfo.saleAmt = saleAmount;
				saleInfo.saleEnds = saleEnds;
				saleInfo.seenSale = false;

				this.sales["bagsNguns"] = saleInfo;
			}
		}
	}
	#endregion

	#region Achievements

	/// <summary>
	/// Replaces the whole map on every load, so completed entries that were removed do not stay
	/// behind.
	/// </summary>
	public void LoadCompletedAchievements(DataSection ds)
	{
		this.CompletedAchievements = new Dictionary<string, int>();
		ds.Get("completed", this.CompletedAchievements);
	}
	#endregion

	#region Challenges

	/// <summary>
	/// Filled by LoadChallenges from the challenges section. Missing ints and longs default to 0
	/// and a missing special id to null.
	/// </summary>
	public Dictionary<int, Challenge> DailyChallengesDictionary;
	public int StandardChallengesIndex;
	public string SpecialChallengeID;
	public long SpecialEndTimestamp;
	public Dictionary<int, string> DailyIDs;
	public int DailyIDIndex;
	public long DailyEndTime;
	public int currentStandardChallengeValue = -1;

	/// <summary>
	/// DailyIDs is replaced with a newly read map each time, so day ids from an earlier load are
	/// not kept.
	/// </summary>
	private void LoadChallenges(DataSection ds)
	{
		ds.Get("stndIndex", out this.StandardChallengesIndex, 0);
		ds.Get("specialID", out this.SpecialChallengeID, null);
		ds.Get("specialEnd", out this.SpecialEndTimestamp, 0);
		Dictionary<int, string> dayIDs = new Dictionary<int, string>();
		ds.Get("dayIDs", dayIDs);
		if (null != dayIDs)
		{
			this.DailyIDs = dayIDs;
		}
		ds.Get("dayEnd", out this.DailyEndTime, 0);
		ds.Get("dayIndex", out this.DailyIDIndex, 0);
	}

	#endregion

	#region Consumables

	/// <summary>
	/// Counts how many of each commodity have been used and not yet reported to the server.
	/// ConsumeInventoryItem adds to it, and SubmitConsumedInventory sends it and clears it on
	/// success.
	/// </summary>
	private readonly Dictionary<Constants.Commodity, int> _consumedItems
		= new Dictionary<Constants.Commodity, int>();
	/// <summary>
	/// True while a "consume items" request is running, so a second submit does nothing until the
	/// first replies.
	/// </summary>
	private bool _consumptionInFlight;

	/// <summary>
	/// The message is removed from local lists before the server answers, so the inbox updates at
	/// once. If there is no callback, an error is only logged.
	/// </summary>
	public void ClaimItems(InboxMessage message, ClaimItemsResponse cb = null)
	{
		DeleteLocalMessage(message.Id);
		this._userData.Execute(
			"claim items",
			json =>
			{
				json.Name("messageId").Value(message.Id);
			},
			(error, recv, changes) => 
			{
				if (string.IsNullOrEmpty(error))
				{
					MetaAnalytics.OnClaimReward(message);
				}
				if (null != cb)
				{
					cb(error, recv);
				}
				else if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
			});
	}

	/// <summary>
	/// On success, reads id, progress, base cost and amount paid from the reply for analytics.
	/// Missing fields are sent as an empty id and zeros. The callback gets the same error and reply
	/// in both branches.
	/// </summary>
	public void SkipChallenge(SkipChallengeResponse cb = null) 
	{
		this._userData.Execute(
			"skip challenge",
			json => {
			},
			(error, recv, changes) =>
			{
				if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
					if (null != cb)
					{
						cb.Invoke(error, recv);
					}
				}
				else
				{
					// Log metrics
					string chalId = string.Empty;
					int prog = 0;
					int cost = 0;
					int paid = 0;

					ParseNode nChalId;					
					if (recv.TryGetValue("id", out nChalId))
					{
						chalId = nChalId.value.ToString();
					}

					ParseNode nProg;					
					if (recv.TryGetValue("progress", out nProg))
					{
						// Numbers arrive as long and are narrowed to int.
						prog = (int)(long)nProg.value;
					}

					ParseNode nCost;
					if (recv.TryGetValue("baseCost", out nCost))
					{
						cost = (int)(long)nCost.value;
					}

					ParseNode nPaid;
					if (recv.TryGetValue("paid", out nPaid))
					{
						paid = (int)(long)nPaid.value;
					}

					MetaAnalytics.OnSkipChallenge(chalId, prog, cost, paid);

					if (null != cb)
					{
						cb.Invoke(error, recv);
					}
				}
			});
	}

	#endregion

	#region messages

	/// <summary>
	/// All message maps are created by LoadMessage when the first message section arrives, so they
	/// are null until then.
	/// </summary>
	public Dictionary<int, InboxMessage> InboxMessages { get; private set; }
	public Dictionary<int, AchievementMessage> AchievementMessages { get; private set; }
	public Dictionary<int, ChallengeMessage> ChallengeMessages { get; private set; }
	public Dictionary<int, ChallengeMessage> SpecialChallengeMessages { get; private set; }
	public Dictionary<int, ChallengeMessage> DailyChallengeMessages { get; private set; }
	public Dictionary<int, SeasonMessage> SeasonMessages { get; private set; }
	/// <summary>
	/// The number of inbox messages with Read equal to 0. LoadMessage recounts it, and ReadMessage
	/// and DeleteLocalMessage lower it by one.
	/// </summary>
	public int InboxUnreadCount;
	public Queue<SeasonMessage> SeasonMessagesQueue { get; private set; }

	/// <summary>
	/// Removes the message locally first. The server request follows and cb runs even when it
	/// fails.
	/// </summary>
	public void DeleteMessage(Message message, DeleteMessageCallback cb = null)
	{
		this.DeleteLocalMessage(message.Id);

		this._userData.Execute(
			"delete message",
			json =>
			{
				json.Name("messageId").Value(message.Id);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}

				if (null != cb)
				{
					cb();
				}
			});
	}

	/// <summary>
	/// Removes the id from every message map, since only one of them is expected to hold it. Uses
	/// the maps without null checks, so at least one message section must already have loaded.
	/// </summary>
	void DeleteLocalMessage(int messageId)
	{
		if (this.InboxMessages.ContainsKey(messageId))
		{
			if (0 == InboxMessages[messageId].Read)
			{
				this.InboxUnreadCount--;
			}
			this.InboxMessages.Remove(messageId);
		}

		if (this.AchievementMessages.ContainsKey(messageId))
		{
			this.AchievementMessages.Remove(messageId);
		}

		if (this.ChallengeMessages.ContainsKey(messageId))
		{
			this.ChallengeMessages.Remove(messageId);
		}

		if (this.SpecialChallengeMessages.ContainsKey(messageId))
		{
			this.SpecialChallengeMessages.Remove(messageId);
		}

		if (this.DailyChallengeMessages.ContainsKey(messageId))
		{
			this.DailyChallengeMessages.Remove(messageId);
		}

		if (this.SeasonMessages.ContainsKey(messageId))
		{
			this.SeasonMessages.Remove(messageId);
		}

        if (this._reviewMessages.ContainsKey(messageId))
        {
            this._reviewMessages.Remove(messageId);
        }
    }

	/// <summary>
	/// The message section name is "message_" followed by the id. Only inbox messages lower the
	/// unread count. isRead is written again even for a message that was already read.
	/// </summary>
	public void ReadMessage(Message message)
	{
		DataSection section = _userData.GetSection(MessageSectionPrefix + '_' + message.Id);
		if (0 == message.Read)
		{
			if (message.GetType() == typeof(InboxMessage))
			{
				this.InboxUnreadCount--;
			}
			message.Read = 1;
		}

		section.Set("isRead", true);
	}

	/// <summary>
	/// Sorts a message section by its "ctg" category. Inbox, achievement, challenge and daily
	/// messages replace an entry with the same id. Season and review messages are added only the
	/// first time. An unknown category is ignored.
	/// </summary>
	private void LoadMessage(DataSection ds)
	{
		if (null == this.InboxMessages)
		{
			this.InboxMessages = new Dictionary<int, InboxMessage>();
		}

		if (null == this.AchievementMessages)
		{
			this.AchievementMessages = new Dictionary<int, AchievementMessage>();
		}

		if (null == this.ChallengeMessages)
		{
			this.ChallengeMessages = new Dictionary<int, ChallengeMessage>();
		}

		if (null == this.SpecialChallengeMessages)
		{
			this.SpecialChallengeMessages = new Dictionary<int, ChallengeMessage>();
		}

		if (null == this.DailyChallengeMessages)
		{
			this.DailyChallengeMessages = new Dictionary<int, ChallengeMessage>();
		}

		if (null == this.SeasonMessages)
		{
			this.SeasonMessages = new Dictionary<int, SeasonMessage>();
		}

		if (null == this.SeasonMessagesQueue)
		{
			this.SeasonMessagesQueue = new Queue<SeasonMessage>();
		}

		string category;
		ds.Get("ctg", out category, null);
		
		switch(category)
		{
			case "i":
			case "tb":
			case "tut":
			case "sr":
				InboxMessage inboxMessage = new InboxMessage(ds);
				if (this.InboxMessages.ContainsKey(inboxMessage.Id))
				{
					this.InboxMessages[inboxMessage.Id] = inboxMessage;
				}
				else
				{
					this.InboxMessages.Add(inboxMessage.Id, inboxMessage);
				}

				// The unread count is rebuilt from the whole inbox after each change, so a message
				// that arrives again does not count twice.
				this.InboxUnreadCount = 0;

				foreach (var kvp in this.InboxMessages)
				{
					if (0 == kvp.Value.Read)
					{
						this.InboxUnreadCount++;
					}
				}
				break;
			case "a":
				AchievementMessage achievementMessage = new AchievementMessage(ds);
				if (this.AchievementMessages.ContainsKey(achievementMessage.Id))
				{
					this.AchievementMessages[achievementMessage.Id] = achievementMessage;
				}
				else
				{
					this.AchievementMessages.Add(achievementMessage.Id, achievementMessage);
				}
				break;
			case "c":
				ChallengeMessage specialMessage = new ChallengeMessage(ds);
				// Challenge messages whose text starts with a digit go to ChallengeMessages and
				// all others to SpecialChallengeMessages. For example, "3 headshots" goes to the
				// first map.
				if (this.ChallengeMessages.ContainsKey(specialMessage.Id) || this.SpecialChallengeMessages.ContainsKey(specialMessage.Id))
				{
					if (!string.IsNullOrEmpty(specialMessage.Text) && 0 < specialMessage.Text.Length && char.IsDigit(specialMessage.Text[0]))
					{
						this.ChallengeMessages[specialMessage.Id] = specialMessage;
					}
					else
					{
						this.SpecialChallengeMessages[specialMessage.Id] = specialMessage;
					}
				}
				else if (!string.IsNullOrEmpty(specialMessage.Text) && 0 < specialMessage.Text.Length && char.IsDigit(specialMessage.Text[0]))
				{
					this.ChallengeMessages.Add(specialMessage.Id, specialMessage);
				}
				else
				{
					this.SpecialChallengeMessages.Add(specialMessage.Id, specialMessage);
				}

				break;
			case "d":
				ChallengeMessage dailyMessage = new ChallengeMessage(ds);
				if (this.DailyChallengeMessages.ContainsKey(dailyMessage.Id))
				{
					this.DailyChallengeMessages[dailyMessage.Id] = dailyMessage;
				}
				else
				{
					this.DailyChallengeMessages.Add(dailyMessage.Id, dailyMessage);
				}
				break;
			case "se":
				// A season message is queued only the first time its id is seen. This stops a
				// section that arrives again from being queued twice.
				SeasonMessage seasonMessage = new SeasonMessage(ds, false);
				if (false == this.SeasonMessages.ContainsKey(seasonMessage.Id))
				{
					this.SeasonMessagesQueue.Enqueue(seasonMessage);
					this.SeasonMessages[seasonMessage.Id] = seasonMessage;
				}
				break;
			case "sb":
				SeasonMessage eliteSeasonMessage = new SeasonMessage(ds, true);
				if (false == this.SeasonMessages.ContainsKey(eliteSeasonMessage.Id))
				{
					this.SeasonMessagesQueue.Enqueue(eliteSeasonMessage);
					this.SeasonMessages[eliteSeasonMessage.Id] = eliteSeasonMessage;
				}
				break;
            // Review request messages make RequestReview true until OnAcknowledgedReviewRequest
            // clears them.
            case "re":
                Message revMessage = new Message(ds);
                if (false == this._reviewMessages.ContainsKey(revMessage.Id))
                {
                    this._reviewMessages.Add(revMessage.Id, revMessage);
                }
                break;
		}
	}

	#endregion

	#region HouseAds
	/// <summary>
	/// Only handles sections of type "had" whose id parses as a non-zero integer. Modified creates
	/// or replaces the entry and Deleted removes it. Added changes are not acted on.
	/// </summary>
	void OnHouseAdsSectionChange(SectionChange change, DataSection ds)
	{
		int id = 0;

		if (null == ds) return;

		// Only process 'had' entries
		if (ds.type != "had") return;

		// Make sure we know the ID (its the section name/ID)
		if (false == int.TryParse(ds.id, out id) || id == 0)
		{
			return;
		}

		// Delete
		if (change == SectionChange.Deleted)
		{
			if (HouseAds.ContainsKey(id))
				HouseAds.Remove(id);
		}

		// Modify
		else if (change == SectionChange.Modified)
		{
			// Each change builds a new definition from the section and replaces any earlier one
			// under the same id.
			HouseAdDefinition houseAd = new HouseAdDefinition(id, ds);
			HouseAds[id] = houseAd;
		}
	}
	/// <summary>
	/// Keyed by the numeric id of the house ad section, filled by OnHouseAdsSectionChange.
	/// </summary>
	public Dictionary<int, HouseAdDefinition> HouseAds = new Dictionary<int, HouseAdDefinition>();
	
	#endregion

	/// <summary>
	/// One past purchase, read by LoadIAPHistory from a purchase section.
	/// </summary>
	public struct IAPHistory
	{
		public string ReceiptName;
		public DateTime PurchaseDate;
		public string ID;
	}

	/// <summary>
	/// Loads a past purchase into this.IAPHistoryEntries, keyed by its timestamp.
	/// </summary>
	/// <param name="ds"></param>
	private void LoadIAPHistory(DataSection ds)
	{
		if (null == this.IAPHistoryEntries)
		{
			this.IAPHistoryEntries = new SortedList<long, IAPHistory>();
		}

		string receiptName;
		ds.Get("rcpt_name", out receiptName, null);

		long unixTimestamp;
		ds.Get("ts", out unixTimestamp, 0);

		// "ts" is read as a Unix timestamp and shown in local time.
		DateTime purchaseDate = TimeHelper.UnixTimeStampToLocalTime(unixTimestamp);

		IAPHistory history= new IAPHistory();
		history.ReceiptName = receiptName;
		history.PurchaseDate = purchaseDate;
		history.ID = ds.id;
		
		// The same entry can be received more than once.
		// This avoids having duplicate items.
		bool alreadyExists = false;

		foreach (var kvp in this.IAPHistoryEntries)
		{
			IAPHistory checkHistory = kvp.Value;

			if (checkHistory.ID == history.ID)
			{
				alreadyExists = true;
				break;
			}
		}

		if (false == alreadyExists)
		{
			// Two purchases with different ids but the same timestamp share a key, so the later
			// one replaces the earlier one.
			if (this.IAPHistoryEntries.ContainsKey(unixTimestamp))
			{
				this.IAPHistoryEntries[unixTimestamp] = history;
			}
			else
			{
				this.IAPHistoryEntries.Add(unixTimestamp, history);
			}
		}
	}
	

	/// <summary>
	/// Sorted by purchase timestamp. Stays null until the first purchase section loads.
	/// </summary>
	public SortedList<long, IAPHistory> IAPHistoryEntries;
	

	#region Temporary Stats

	public Dictionary<string, int> TempStatsStandard { get; private set; }
	public Dictionary<string, int> TempStatsSpecial { get; private set; }
	public Dictionary<string, int> TempStatsDaily { get; private set; }

	/// <summary>
	/// Each call replaces all three maps with the values from the temporary stats section.
	/// </summary>
	private void LoadTempStats(DataSection ds)
	{
		this.TempStatsStandard = new Dictionary<string, int>();
		ds.Get("stnd", this.TempStatsStandard);
		this.TempStatsSpecial = new Dictionary<string, int>();
		ds.Get("spec", this.TempStatsSpecial);
		this.TempStatsDaily = new Dictionary<string, int>();
		ds.Get("daily", this.TempStatsDaily);
	}
	#endregion

	#region Stats
	public Stats stats { get; private set; }

	/// <summary>
	/// A new Stats is built and then assigned, so readers see either the old object or a complete
	/// new one.
	/// </summary>
	private void LoadStats(DataSection ds)
	{
		Stats s = new Stats();

		s.Initialise(ds);

		this.stats = s;
	}

	#endregion

	#region Friends & FacebookFriends

	/// <summary>
	/// True after each friends section load, cleared when GetFriends requests the friend list but
	/// not for clan member requests.
	/// </summary>
	public bool FriendsListIsDirty = true;

	/// <summary>
	/// Called after every friends section load, once the ID list and request maps have been
	/// rebuilt.
	/// </summary>
	public Action OnFriendsListChanged;

	public List<int> FriendListIDs;
	public Dictionary<int, bool> FriendsListDictionary;

	public Dictionary<int, string> FriendRequestIDs;
	public Dictionary<string, int> FriendRequestsSent;

	public Dictionary<int, PlayerPublicProfile> LocallyCachedClanMembers;
	public Dictionary<int, PlayerPublicProfile> LocallyCachedFriends;

	/// <summary>
	/// The ID list and both request maps are replaced on each load. FriendsListDictionary keeps
	/// entries from earlier loads and adds any new IDs.
	/// </summary>
	private void LoadFriendsSection(DataSection ds)
	{
		this.FriendsListIsDirty = true;
		this.FriendListIDs = new List<int> { };
		this.FriendRequestIDs = new Dictionary<int, string> { };
		this.FriendRequestsSent = new Dictionary<string, int> { };

		if (null == this.FriendsListDictionary)
		{
			this.FriendsListDictionary = new Dictionary<int, bool>();
		}

		ds.Get("list", this.FriendListIDs);
		foreach (int friendID in this.FriendListIDs)
		{
			if (false == this.FriendsListDictionary.ContainsKey(friendID))
			{
				this.FriendsListDictionary.Add(friendID, true);
			}
		}

		ds.Get("sent", this.FriendRequestsSent);
		ds.Get("requests", this.FriendRequestIDs);

		if (null != this.OnFriendsListChanged)
		{
			this.OnFriendsListChanged();
		}
	}

	#endregion

	#region Profile Section

	public Dictionary<string, int> GadgetsSeen { get; private set; }
	
	/// <summary>
	/// Reads every player field from the profile section. Equipped gear is kept as inventory keys,
	/// which LinkInventory later turns into items.
	/// </summary>
	private void LoadProfile(DataSection ds)
	{
		string nick;
		ds.Get("nick", out nick, null);
		this.nick = nick;
		// This int is used as a scratch value for each integer field below, not only for
		// "enabled".
		int accountEnabled;
		ds.Get("enabled", out accountEnabled, 0);
		this.accountEnabled = (0 != accountEnabled);
		ds.Get("nickChosen", out accountEnabled, 0);
		this.nickChosen = (0 != accountEnabled);

		// Title
		ds.Get("title", out accountEnabled, 0);
		this._titleIndex = accountEnabled;

		ds.Get("generalChatChannel", out accountEnabled, 0);
		this.generalChatChannel = accountEnabled;

		ds.Get("xp", out accountEnabled, 0);
		this.xp = accountEnabled;
		ds.Get("customers", out accountEnabled, 0);
		this.customers = accountEnabled;
		ds.Get("gold", out accountEnabled, 0);
		// prevGold is taken before _gold changes, so it holds the value before this load. prevCash
		// works the same way.
		this.prevGold = this.gold;
		this._gold = accountEnabled;
		ds.Get("cash", out accountEnabled, 0);
		this.prevCash = this.cash;
		this._cash = accountEnabled;

		ds.Get("lifetimeCash", out accountEnabled, 0);
		this.lifetimeCash = accountEnabled;
		ds.Get("lifetimeGold", out accountEnabled, 0);
		this.lifetimeGold = accountEnabled;

		ds.Get("lastRank", out accountEnabled, 0);
		this.lastRank = accountEnabled;
		ds.Get("lastLevel", out accountEnabled, 0);
		this.lastLevel = accountEnabled;

		string seasonString;
		ds.Get("currentSeason", out seasonString, null);
		this.currentSeason = Constants.GetSeason(seasonString);
		ds.Get("seasonElite", out accountEnabled, 0);
		this.seasonElite = (0 != accountEnabled);

		ds.Get("curEvt", out accountEnabled, 0);
		this.currentEvent = accountEnabled;

		ds.Get("avatar", out this._avatarIndex, 0);
		ds.Get("mask", out this._maskIndex, 0);
		
		string effortString;
		ds.Get("currClanEff", out effortString, null);
		this.currentClanEffortGlobal = effortString;

		ds.Get("currClanTopPrize", out effortString, null);
		this.currentClanTopPrizeGlobal = effortString;

		ds.Get("thief_bag", out this._bagIndex, 0);
		for (int gadgetSlot = 0; gadgetSlot < 3; gadgetSlot++)
		{
			AssignThiefGadgetSlot(ds, gadgetSlot);
		}

		ds.Get("sniper_rifle", out this._sniperRifleIndex, 0);
		for (int gadgetSlot = 0; gadgetSlot < 3; gadgetSlot++)
		{
			AssignSniperGadgetSlot(ds, gadgetSlot);
		}
		
		this.GadgetsSeen = new Dictionary<string, int>();
		if (false == ds.IsEmpty("oldGadgets"))
		{
			ds.Get("oldGadgets", this.GadgetsSeen);
		}

		long blacklistUntil;
		ds.Get("rankingBlacklistUntil", out blacklistUntil, 0L);
		// A missing "rankingBlacklistUntil" is read as timestamp 0 and turned into local time.
		this.rankingBlacklistExpiry = TimeHelper.UnixTimeStampToLocalTime(blacklistUntil);
	}
	
	/// <summary>
	/// Stores 1 for a gadget already in the map and writes the whole map back to the profile. An id
	/// that is not in the map is left alone.
	/// </summary>
	public void SetGadgetSeen(string gadgetID, bool seen = true)
	{
		if (this.GadgetsSeen.ContainsKey(gadgetID))
		{
			this.GadgetsSeen[gadgetID] = 1;

			DataSection ds = this._userData.GetSection(PlayerProfile.ProfileSection);
			ds.Set("oldGadgets", this.GadgetsSeen);
		}
	}

	#endregion

	#region Inventory
	
	/// <summary>
	/// Returns the amount of the first inventory item whose product id matches, or 0 when none
	/// matches.
	/// </summary>
	public int GetAvailableItems(Constants.Commodity commodity)
	{
		int items = 0;

		foreach (var kvp in this.inventory)
		{
			if (kvp.Value.commodity.productID == commodity.productID)
			{
				items = kvp.Value.amount;
				break;
			}
		}

		return items;
	}

	/// <returns>The actual position within the <seealso cref="PlayerProfile.inventory"/> <seealso cref="Dictionary{TKey, TValue}"/>.</returns>
	private int FindInventorySlot(string productId, out InventoryItem inventoryItem)
	{
		// Default value, not found.
		int invPos = 0;
		inventoryItem = null;

		// An empty or null product id skips the search, so the result is 0 with a null item. The
		// same result comes back when nothing matches, so slot keys are expected to be positive.
		if (false == string.IsNullOrEmpty(productId))
		{
			foreach (KeyValuePair<int, InventoryItem> iKvp in this.inventory)
			{
				Constants.Commodity commodity = iKvp.Value.commodity;
				if (productId == commodity.productID)
				{
					inventoryItem = iKvp.Value;
					invPos = iKvp.Key;
					break;
				}
			}
		}

		return invPos;
	}

	/// <summary>
	/// Searches by the commodity's product id, with the same 0-for-not-found result.
	/// </summary>
	private int FindInventorySlot(Constants.Commodity commodity, out InventoryItem inventoryItem)
	{
		return FindInventorySlot(commodity.productID, out inventoryItem);
	}

	/// <summary>
	/// Returns -1 and a null item when no item has the type. "First" follows the dictionary's
	/// enumeration order, not the key order.
	/// </summary>
	private int FindFirstInventoryItem(Constants.ProductType productType, out InventoryItem item)
	{
		// Default value.
		int invPos = -1;
		item = null;

		foreach (KeyValuePair<int, InventoryItem> iKvp in this.inventory)
		{
			if (iKvp.Value.commodity.productType == productType)
			{
				invPos = iKvp.Key;
				item = iKvp.Value;
				break;
			}
		}

		return invPos;
	}

	/// <summary>
	/// Works like GetAvailableItems, but over the token map.
	/// </summary>
	public int GetAvailableTokens(Constants.Commodity commodity)
	{
		int tokens = 0;

		foreach (var kvp in this.tokens)
		{
			if (kvp.Value.commodity.productID == commodity.productID)
			{
				tokens = kvp.Value.amount;
				break;
			}
		}

		return tokens;
	}

	/// <summary>
	/// Creates the token entry on first sight and updates it in place after that. The section id
	/// must parse as an int.
	/// </summary>
	void LoadToken(DataSection ds)
	{
		int id = int.Parse(ds.id);

		MetaInventoryItem token;
		InventoryItem existingItem;
		if (this.tokens.TryGetValue(id, out existingItem))
		{
			token = (MetaInventoryItem)existingItem;
		}
		else
		{
			token = new MetaInventoryItem();
			this.tokens.Add(id, token);
		}

		string product;
		ds.Get("productId", out product, null);
		token.commodity = Constants.FetchCommodity(product);

		int i;
		ds.Get("amount", out i, 0);
		token.amount = i;
		ds.Get("totalPurchased", out i, 0);
		token.totalPurchased = i;
		ds.Get("totalConsumed", out i, 0);
		token.totalConsumed = i;
		ds.Get("totalSold", out i, 0);
		token.totalSold = i;
	}

	/// <summary>
	/// Builds a title from a title section. Community titles are made from their text, and other
	/// titles must name a known definition. A title that cannot be built is logged and not stored.
	/// </summary>
	void LoadTitle(DataSection ds)
	{
		int id = int.Parse(ds.id);
		string titleProduct;
		ds.Get("productId", out titleProduct, null);
		string titleStyle;
		ds.Get("value", out titleStyle, null);
		string description;
		ds.Get("description", out description, null);
		long timestamp;
		ds.Get("dateAwarded", out timestamp, 0);
		DateTime dateAwarded = TimeHelper.UnixTimeStampToLocalTime(timestamp);
		int qualityI;
		ds.Get("quality", out qualityI, 0);
		int varietyI;
		ds.Get("variety", out varietyI, 0);
		Constants.TitleVariety variety = (Constants.TitleVariety)varietyI;

		Constants.Title t = null;

		// Community titles have no product, so their id is the hash code of the title text, turned
		// into a string.
		if (Constants.TitleVariety.Community == variety)
		{
			string titleID = titleStyle.GetHashCode().ToString();
			t = new Constants.Title
				{
					id = titleID,
					style = titleStyle,
					description = description,
					variety = variety,
					quality = (Constants.CommodityQuality) qualityI,
					awarded = dateAwarded
				};
		}
		else if (false == string.IsNullOrEmpty(titleProduct))
		{
			// A product id that is not in Constants.KnownTitles is logged, and any title already
			// stored under this section id is kept.
			Constants.TitleDef titleDef;
			if (Constants.KnownTitles.TryGetValue(titleProduct, out titleDef))
			{
				t = new Constants.Title
					{
						id = titleProduct,
						def = titleDef,
						variety = variety,
						quality = (Constants.CommodityQuality) qualityI,
						awarded = dateAwarded
					};
			}
			else
			{
				Brameren.Debug.LogErrorf("Title ({0}) '{1}' is unknown", titleProduct, titleStyle);
			}
		}
		else
		{
			Brameren.Debug.LogErrorf("Title '{0}' has no ID (variety {1})", titleStyle, variety);
		}

		if (null != t)
		{
			if (this.titles.ContainsKey(id))
			{
				this.titles[id] = t;
			}
			else
			{
				this.titles.Add(id, t);
			}
		}
	}

	/// <summary>
	/// Creates or updates the item stored under the section id. Sections with no product id or an
	/// unknown product are skipped. The owned lists for the item's type are then brought in line
	/// with its amount.
	/// </summary>
	void LoadInventoryItem(DataSection ds)
	{
		int id = int.Parse(ds.id);

		string productId;
		ds.Get("productId", out productId, null);
		if (string.IsNullOrEmpty(productId))
		{
			Brameren.Debug.LogErrorf("gadget slot {0} contains no product ID", id);
			return;
		}

		// An unknown product leaves any item already stored under this id unchanged.
		Constants.Commodity commodity = Constants.FetchCommodity(productId);
		if (null == commodity)
		{
			return;
		}

		MetaInventoryItem inventoryItem;
		InventoryItem item;
		if (inventory.TryGetValue(id, out item))
		{
			inventoryItem = (MetaInventoryItem)item;
		}
		else
		{
			inventoryItem = new MetaInventoryItem();
			inventory.Add(id, inventoryItem);
		}

		inventoryItem.commodity = commodity;

		int i;
		ds.Get("amount", out i, 0);
		inventoryItem.amount = i;
		ds.Get("totalPurchased", out i, 0);
		inventoryItem.totalPurchased = i;
		ds.Get("totalConsumed", out i, 0);
		inventoryItem.totalConsumed = i;
		ds.Get("totalSold", out i, 0);
		inventoryItem.totalSold = i;

		ds.Get("maxMods", out i, 0);
		inventoryItem.maxMods = i;
		// Mods are read again on every load, so the list only ever holds what the section now
		// says.
		if (null == inventoryItem.mods)
		{
			inventoryItem.mods = new List<Constants.Commodity>(i);
		}
		else
		{
			inventoryItem.mods.Clear();
		}

		List<string> modStrings = new List<string>(inventoryItem.maxMods);
		ds.Get("mods", modStrings);
		foreach (string modStr in modStrings)
		{
			inventoryItem.mods.Add(Constants.FetchCommodity(modStr));
		}
		
		switch (inventoryItem.commodity.productType)
		{
			case Constants.ProductType.Bag:
				OwnedBag currentBag = null;
				foreach (OwnedBag item_ in ownedBags)
				{
					if (item_.inventoryItem == inventoryItem)
					{
						currentBag = item_;
						break;
					}
				}

				// A bag with a positive amount is added once to ownedBags. A bag that drops to 0
				// or less is removed. Rifles below follow the same rule.
				if (0 < inventoryItem.amount && null == currentBag)
				{
					ownedBags.Add(new OwnedBag(inventoryItem));					
				}
				else if (null != currentBag && 0 >= inventoryItem.amount)
				{
					ownedBags.Remove(currentBag);
				}

				break;
			case Constants.ProductType.Rifle:
				OwnedRifle currentRifle = null;
				foreach(OwnedRifle item_ in ownedRifles)
				{
					if(item_.inventoryItem == inventoryItem)
					{
						currentRifle = item_;
						break;
					}
				}

				if (0 < inventoryItem.amount && null == currentRifle)
				{
					ownedRifles.Add(new OwnedRifle(inventoryItem));					
				}
				else if(null != currentRifle && 0 >= inventoryItem.amount)
				{
					ownedRifles.Remove(currentRifle);
				}
		
				break;
			case Constants.ProductType.Mask:
				// A mask is added the first time it is loaded, whatever its amount. It is removed
				// only on a later load that finds the amount at 0 or less.
				if (false == this.ownedMasks.Contains(inventoryItem))
				{
					this.ownedMasks.Add(inventoryItem);
				}
				else if (0 >= inventoryItem.amount)
				{
					this.ownedMasks.Remove(inventoryItem);
				}
				break;
			// Avatars are only ever added here. They leave the list only through their section
			// being deleted.
			case Constants.ProductType.Avatar:
				if (false == this.ownedAvatars.Contains(inventoryItem))
				{
					this.ownedAvatars.Add(inventoryItem);
				}
				break;
		}
	}

	/// <summary>
	/// If the deleted item was equipped, its slot field goes back to 0 and its item to null before
	/// the item leaves the inventory. A section id that is not in the inventory is ignored.
	/// </summary>
	void DeleteInventoryItem(DataSection ds)
	{
		int id = int.Parse(ds.id);

		MetaInventoryItem inventoryItem;
		InventoryItem item;
		if (this.inventory.TryGetValue(id, out item))
		{
			inventoryItem = (MetaInventoryItem)item;
		}
		else return;

		switch (inventoryItem.commodity.productType)
		{
			case Constants.ProductType.Bag:
				for (int i = 0, len = this.ownedBags.Count; i < len; ++i)
				{
					OwnedBag bag = this.ownedBags[i];

					if (bag.inventoryItem == inventoryItem)
					{
						this.ownedBags.RemoveAt(i);
						break;
					}
				}

				if (this._bagIndex == id)
				{
					this.equippedBag = null;
					this._bagIndex = 0;
				}
				break;
			case Constants.ProductType.Rifle:
				for (int i = 0, len = this.ownedRifles.Count; i < len; ++i)
				{
					OwnedRifle rifle = this.ownedRifles[i];

					if (rifle.inventoryItem == inventoryItem)
					{
						this.ownedRifles.RemoveAt(i);
						break;
					}
				}
			
				if (this._sniperRifleIndex == id)
				{
					this.equippedRifle = null;
					this._sniperRifleIndex = 0;
				}
				break;
			case Constants.ProductType.Mask:
				if (this._maskIndex == id)
				{
					this._maskIndex = 0;
					this.mask = null;
				}
				break;
			case Constants.ProductType.Avatar:
				if (this._avatarIndex == id)
				{
					this.avatar = null;
					this._avatarIndex = 0;
				}
				break;
			case Constants.ProductType.SniperGadget:
				// The sniper loop stops at the first slot that holds the deleted item.
				for (int gadgetSlot = 0; gadgetSlot < this._sniperEquippedGadgetIndices.Length; gadgetSlot++)
				{
					if (id == this._sniperEquippedGadgetIndices[gadgetSlot])
					{
						this._sniperEquippedGadgetIndices[gadgetSlot] = 0;
						this._equippedSniperGadgets[gadgetSlot] = null;
						break;
					}
				}
				break;
			case Constants.ProductType.ThiefGadget:
				// The thief loop clears every slot that holds the deleted item.
				for (int gadgetSlot = 0; gadgetSlot < this._thiefEquippedGadgetIndices.Length; gadgetSlot++)
				{
					if (id == this._thiefEquippedGadgetIndices[gadgetSlot])
					{
						this._thiefEquippedGadgetIndices[gadgetSlot] = 0;
						this._equippedThiefGadgets[gadgetSlot] = null;
					}
				}
				break;
		}

		inventory.Remove(id);
	}

	/// <summary>
	/// Runs on each Finish change. It turns stored inventory keys into equipped items and falls
	/// back to the first owned item of each type when a key does not resolve. It finally sets
	/// _ready, which Start waits for.
	/// </summary>
	void LinkInventory()
	{
		InventoryItem item;

		// A slot key of 0 or less means empty. A key that is not in the inventory also leaves the
		// slot null.
		for (int gadgetSlot = 0; gadgetSlot < 3; gadgetSlot++)
		{
			item = null;
			if (0 < this._thiefEquippedGadgetIndices[gadgetSlot])
			{
				this.inventory.TryGetValue(this._thiefEquippedGadgetIndices[gadgetSlot], out item);
			}
			this._equippedThiefGadgets[gadgetSlot] = item;
		}

		for (int gadgetSlot = 0; gadgetSlot < 3; gadgetSlot++)
		{
			item = null;
			if (0 < this._sniperEquippedGadgetIndices[gadgetSlot])
			{
				this.inventory.TryGetValue(this._sniperEquippedGadgetIndices[gadgetSlot], out item);
			}
			this._equippedSniperGadgets[gadgetSlot] = item;
		}

		// The equipped mask is matched by product id, built from the stored index, for example
		// index 7 gives "mask_7".
		string maskIDStr = "mask_" + this._maskIndex;
		bool foundMask = false;
		foreach(KeyValuePair<int, InventoryItem> kvp in this.inventory)
		{
			MetaInventoryItem inventoryItem = (MetaInventoryItem)kvp.Value;
			if(Constants.ProductType.Mask == inventoryItem.commodity.productType &&
				maskIDStr == inventoryItem.commodity.productID)
			{
				foundMask = true;
				this.mask = inventoryItem;
				break;
			}
		}

		// If that mask is not owned, the first owned mask is equipped through SetThiefMask, which
		// also sends the change to the server.
		if (false == foundMask)
		{
			int foundMaskIndex = this.FindFirstInventoryItem(Constants.ProductType.Mask, out item);
			if (-1 != foundMaskIndex)
			{
				this.SetThiefMask(item);
			}
		}

		// An avatar key that does not resolve falls back to the first avatar, and the new key is
		// saved to the profile section.
		if (this.inventory.TryGetValue(this._avatarIndex, out item))
		{
			this.avatar = item;
		}
		else
		{
			// Fallback to the first avatar in the inventory.
			int index = this.FindFirstInventoryItem(Constants.ProductType.Avatar, out item);
			if (-1 != index)
			{
				this._avatarIndex = index;
				this.avatar = item;

				DataSection ds = this._userData.GetSection(PlayerProfile.ProfileSection);
				ds.Set("avatar", index);
			}
			else
			{
				Brameren.Debug.LogErrorf("Invalid avatar index {0} ", this._avatarIndex);
			}
		}

		// The rifle fallback saves the new key both locally and to the profile section before
		// equipping.
		InventoryItem rifleItem = null;
		if (this.inventory.TryGetValue(this._sniperRifleIndex, out rifleItem))
		{
			this.SetEquippedRifle(rifleItem);
		}
		else
		{
			int rifleIndex = this.FindFirstInventoryItem(Constants.ProductType.Rifle, out rifleItem);
			if (-1 != rifleIndex)
			{
				this._sniperRifleIndex = rifleIndex;
				DataSection ds = this._userData.GetSection(PlayerProfile.ProfileSection);
				ds.Set("sniper_rifle", rifleIndex);
				
				this.SetEquippedRifle(rifleItem);
			}
			else
			{
				Brameren.Debug.LogErrorf("Invalid rifle index {0}", this._sniperRifleIndex);
			}
		}

		// The bag fallback saves the new key to the profile section and equips the bag found.
		InventoryItem bagItem = null;
		if (this.inventory.TryGetValue(this._bagIndex, out bagItem))
		{
			this.SetEquippedBag(bagItem);
		}
		else
		{
			int bagIndex = this.FindFirstInventoryItem(Constants.ProductType.Bag, out bagItem);
			if (-1 != bagIndex)
			{
				DataSection ds = this._userData.GetSection(PlayerProfile.ProfileSection);
				ds.Set("thief_bag", bagIndex);
				this.SetEquippedBag(bagItem);
			}
			else
			{
				Brameren.Debug.LogErrorf("Invalid bag index: {0}", this._bagIndex);
			}
		}

		// Set at the end even if some fallbacks found nothing and only logged an error.
		this._ready = true;
	}

	/// <summary>
	/// Finds the owned-bag wrapper for the inventory item. UpdateBag then copies its values into
	/// upgradedBag, so equippedBag must be set by the time this runs.
	/// </summary>
	void SetEquippedBag(InventoryItem bagItem)
	{
		for (int i = 0, len = ownedBags.Count; i < len; ++i)
		{
			OwnedBag result = ownedBags[i];

			if (result.inventoryItem == bagItem)
			{
				this.equippedBag = result;
				break;
			}
		}

		this.UpdateBag();
	}

	/// <summary>
	/// Works the same way as SetEquippedBag but for rifles. UpdateRifle then refreshes the equipped
	/// rifle's stats.
	/// </summary>
	void SetEquippedRifle(InventoryItem rifleItem)
	{
		for (int i = 0, len = ownedRifles.Count; i < len; ++i)
		{
			OwnedRifle result = ownedRifles[i];

			if (result.inventoryItem == rifleItem)
			{
				this.equippedRifle = result;
				break;
				
			}
		}

		this.UpdateRifle();
	}

	/// <summary>
	/// A deleted title that was selected also clears the selection and sets the stored index back
	/// to 0.
	/// </summary>
	void DeleteTitle(DataSection ds)
	{
		int id = int.Parse(ds.id);
		if (id == this._titleIndex)
		{
			this._titleIndex = 0;
			this.currentTitle = null;
		}

		this.titles.Remove(id);
	}

	/// <summary>
	/// Index 0 means no title. A stored index whose title has not loaded also leaves currentTitle
	/// null.
	/// </summary>
	void LinkTitle()
	{
		if (0 < this._titleIndex && this.titles.ContainsKey(this._titleIndex))
		{
			this.currentTitle = this.titles[this._titleIndex];
		}
		else
		{
			this.currentTitle = null;
		}
	}

	/// <summary>
	/// Remembers the device section's name so that the SetDevicePreference methods write to the
	/// same section. Master volume is faded to its new value rather than set straight away.
	/// </summary>
	void LoadSettings(DataSection ds)
	{
		_deviceSectionName = ds.name;

		int i;
		float f;
		float master;
		ds.Get("masterVolume", out master, 0f);
		ds.Get("musicVolume", out f, 0f);
		this.musicVolume = f;
		ds.Get("sfxVolume", out f, 0f);
		this.sfxVolume = f;
		ds.Get("seenTou", out i, 0);
		// Non-zero means the terms of use have been seen.
		this.seenTou = !(i == 0);
		ds.Get("disableVibration", out i, 0);
		// The stored flag disables vibration, so 0 means vibration is on.
		this.vibrationEnabled = i == 0;

		// Each device load starts a new fade toward the stored master volume.
		StartCoroutine(RampMasterVolume(master));
	}

	/// <summary>
	/// Each flag is stored as an int where non-zero means on. "disableSniperBot" is stored the
	/// other way round, so 0 means the sniper bot is used.
	/// </summary>
	void LoadDevSettings(DataSection ds)
	{
		int i;
		ds.Get("always_tutorial", out i, 0);
		this.alwaysTutor = !(0 == i);
		ds.Get("disableSniperBot", out i, 0);
		this.useSniperBot = 0 == i;
		ds.Get("botDefsAsTitles", out i, 0);
		this.botDefsAsTitles = !(0 == i);
		ds.Get("noTimeLimit", out i, 0);
		this.noTimeLimit = !(0 == i);
		ds.Get("showDebugUI", out i, 0);
		this.showDebugUI = !(0 == i);
		ds.Get("disableAutoSignIn", out i, 0);
		this.disableAutoSignIn = !(0 == i);
		ds.Get("forceDailyRewardUI", out i, 0);
		this.forceDailyRewardUI = !(0 == i);
	}
	#endregion

	#region User Settings/Preferences

	/// <returns>null if the user doesn't possess a bag of this type.</returns>
	public OwnedBag GetOwnedBag(Constants.Commodity commodity)
	{
		OwnedBag result = null;
		// Matches by product id and returns the first owned bag found.
		for (int idx = 0; idx < this.ownedBags.Count; idx++)
		{
			OwnedBag ownedBag = this.ownedBags[idx];
			if (ownedBag.bag.productID == commodity.productID)
			{
				result = ownedBag;
				break;
			}
		}

		return result;
	}

	/// <summary>
	/// Equips a bag only if it is in ownedBags, matched by reference. The local equip happens at
	/// once. A server error is only logged and does not undo it.
	/// </summary>
	public void EquipBag(UpgradableBag b)
	{
		for (int i = 0; i < this.ownedBags.Count; ++i)
		{
			OwnedBag bag = this.ownedBags[i];

			if (bag.bag == b)
			{
				this.equippedBag = bag;

				InventoryItem inventoryItem;
				// The inventory key, or 0 if not found, is what the server receives as "bagID".
				int index = this.FindInventorySlot(b, out inventoryItem);
				userData.Execute(
					"change bag",
					json => {
						json.Name("bagID").Value(index);
					},
					(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
					{
						if (null != error)
						{
							Brameren.Debug.LogError(error);
							return;
						}
					});

				// A fresh Bag is created before UpdateBag, so no values from the previous bag
				// carry over.
				this.upgradedBag = new Bag();
				this.UpdateBag();

				MetaAnalytics.OnEquipBag(inventoryItem);
				return;
			}
		}

		Brameren.Debug.LogErrorf("Could not equip {0}, product {1} not in inventory", b.humanReadableID, b.productID);
	}

	/// <returns>null if the user doesn't possess a rifle of this type.</returns>
	public OwnedRifle GetOwnedRifle(Constants.Commodity commodity)
	{
		OwnedRifle result = null;
		// Matches by product id, the same way as GetOwnedBag.
		for (int idx = 0; idx < this.ownedRifles.Count; idx++)
		{
			OwnedRifle ownedRifle = this.ownedRifles[idx];
			if (ownedRifle.rifle.productID == commodity.productID)
			{
				result = ownedRifle;
				break;
			}
		}

		return result;
	}

	/// <summary>
	/// Works the same way as EquipBag, but sends "rifleID" and then refreshes the rifle's stats.
	/// </summary>
	public void EquipRifle(UpgradableRifle r)
	{
		for(int i = 0; i < this.ownedRifles.Count; ++i)
		{
			OwnedRifle rifle = this.ownedRifles[i];

			if(rifle.rifle == r)
			{
				this.equippedRifle = rifle;

				InventoryItem inventoryItem;
				int index = this.FindInventorySlot(r, out inventoryItem);
				userData.Execute(
					"change rifle",
					json => {
						json.Name("rifleID").Value(index);
					},
					(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
					{
						if (null != error)
						{
							Brameren.Debug.LogError(error);
							return;
						}
					});

				this.UpdateRifle();

				MetaAnalytics.OnEquipRifle(inventoryItem);
				return;
			}
		}

		Brameren.Debug.LogErrorf("Could not equip {0}, product {1} not in inventory", r.humanReadableID, r.productID);
	}

	/// <summary>
	/// Sends the slot name, inventory key and quality to the server. cb is always called, with the
	/// error or null.
	/// </summary>
	private void SendGadgetEquip(string slotName, int index, Constants.CommodityQuality quality, SetGadgetCallback cb)
	{
		userData.Execute(
			"equip gadget",
			json => {
				json.Name("slot").Value(slotName);
				json.Name("index").Value(index);
				json.Name("quality").Value((int)quality);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}

				cb(error);
			});
	}

	/// <summary>
	/// Equips the item at once and keeps the previous one so it can be put back if the server
	/// refuses. Returns without calling cb when the slot already holds that item.
	/// </summary>
	public void SetThiefGadget(int slot, string productId, SetGadgetCallback cb)
	{
		InventoryItem inv;
		int invPos = this.FindInventorySlot(productId, out inv);

		// This is the same, no changes.
		if (this._equippedThiefGadgets[slot] == inv)
		{
			// cb is not called on this path.
			return;
		}

		InventoryItem oldItem = this._equippedThiefGadgets[slot];
		this._equippedThiefGadgets[slot] = inv;

		SendGadgetEquip(ThiefGadgetSlots[slot], invPos, inv.commodity.quality, (string error) =>
		{
			if (string.IsNullOrEmpty(error))
			{
				this._equippedThiefGadgets[slot] = inv;

				MetaAnalytics.OnEquipThiefGadget(inv, slot);
			}
			else
			{
				// On failure the slot goes back to the item it held before, which may be null.
				this._equippedThiefGadgets[slot] = oldItem;
			}
			
			cb(error);
		});
	}

	/// <summary>
	/// The sniper version of SetThiefGadget, with the same early return and rollback.
	/// </summary>
	public void SetSniperGadget(int slot, string productId, SetGadgetCallback cb)
	{
		InventoryItem inv;
		int invPos = this.FindInventorySlot(productId, out inv);

		if (this._equippedSniperGadgets[slot] == inv)
		{
			return;
		}

		InventoryItem oldItem = this._equippedSniperGadgets[slot];
		this._equippedSniperGadgets[slot] = inv;

		SendGadgetEquip(SniperGadgetSlots[slot], invPos, inv.commodity.quality, (string error) =>
		{
			if (string.IsNullOrEmpty(error))
			{
				this._equippedSniperGadgets[slot] = inv;

				MetaAnalytics.OnEquipSniperGadget(inv, slot);
			}
			else
			{
				this._equippedSniperGadgets[slot] = oldItem;
			}
			
			cb(error);
		});
	}

	/// <summary>
	/// Writes 0 to the slot's profile field and empties the local slot without a server command.
	/// </summary>
	public void ClearThiefGadget(int slot)
	{
		DataSection ds = this._userData.GetSection(ProfileSection);
		ds.Set(ThiefGadgetSlots[slot], 0L);

		_equippedThiefGadgets[slot] = null;
	}

	public void ClearSniperGadget(int slot)
	{
		DataSection ds = this._userData.GetSection(ProfileSection);
		ds.Set(SniperGadgetSlots[slot], 0L);

		_equippedSniperGadgets[slot] = null;
	}

	/// <summary>
	/// The indices array only sets how many slots are checked. A slot whose item has amount 0 is
	/// emptied both in the profile field and locally.
	/// </summary>
	private void UnequipConsumedItems(int[] indices, string[] slotNames, IList<InventoryItem> items)
	{
		var profileSection = this._userData.GetSection(ProfileSection);
		for (int idx = 0, len = indices.Length; idx < len; ++idx)
		{
			var inv = items[idx];
			if ((null != inv) && (0 == inv.amount))
			{
				profileSection.Set(slotNames[idx], 0L);
				items[idx] = null;
			}
		}
	}

	/// <summary>
	/// Runs after linking and before each consumption submit, so used-up gadgets stop being
	/// equipped.
	/// </summary>
	private void UnequipConsumedItems()
	{
		this.UnequipConsumedItems(this._thiefEquippedGadgetIndices, ThiefGadgetSlots, this._equippedThiefGadgets);
		this.UnequipConsumedItems(this._sniperEquippedGadgetIndices, SniperGadgetSlots, this._equippedSniperGadgets);
	}

	/// <summary>
	/// Assigns the maskCommodity commodity as the mask for GameRole.Thief
	/// </summary>
	/// <param name="maskCommodity"></param>
	public void SetThiefMask(Constants.Commodity maskCommodity, bool fromMaskScreen = false)
	{
		if (maskCommodity.productType == Constants.ProductType.Mask)
		{
			InventoryItem inv;
			int invPos = FindInventorySlot(maskCommodity, out inv);
			// A result of 0 means the mask is not owned.
			if (0 < invPos)
			{
				this.mask = inv;
				// Removes the five-character "mask_" prefix to get the number, for example
				// "mask_12" gives 12. The product id must follow that pattern or int.Parse throws.
				int maskID = int.Parse( maskCommodity.productID.Substring( 5 ) );
				userData.Execute(
					"change mask",
					json => {
						json.Name("maskID").Value(maskID);
						json.Name("maskScr").Value(fromMaskScreen);
					},
					(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
					{
						if (null != error)
						{
							Brameren.Debug.LogError(error);
							return;
						}
					});

				MetaAnalytics.OnEquipMask(inv);
			}
			else
			{
				Brameren.Debug.LogErrorf("User does not possess mask {0}", maskCommodity.productID);
			}
		}
		else
		{
			Brameren.Debug.LogErrorf("Supplied commodity is not a mask: {0} ID = {1}", maskCommodity.productType, maskCommodity.productID);
		}
	}

	/// <summary>
	/// Forwards the item's commodity with fromMaskScreen left false.
	/// </summary>
	public void SetThiefMask(InventoryItem mask)
	{
		SetThiefMask(mask.commodity);
	}

	/// <summary>
	/// Shows the formatted clan tag only when there is one and the player passes inClan. Otherwise
	/// the text bible's placeholder is returned.
	/// </summary>
	public string GetTitleStyling()
	{
		if (string.IsNullOrEmpty(this.clanTag) || false == this.inClan)
		{
			return TextBible.instance.GetText("general_text", "UNDEFINED_TITLE_STYLING");
		}

		return this.clanTag;
	}

	/// <summary>
	/// Slot 0 always succeeds and clears the title. Any other slot must be a loaded title key,
	/// otherwise nothing changes.
	/// </summary>
	public void SetTitle(int slot)
	{
		Constants.Title title = null;

		bool hasTitle;
		// For slot 0 the title stays null, so currentTitle is cleared and analytics receive a null
		// title.
		if (0 == slot)		// No Title
		{
			hasTitle = true;
		}
		else
		{
			hasTitle = this.titles.TryGetValue(slot, out title);
		}

		if (hasTitle)
		{
			DataSection profileSection = this._userData.GetSection(PlayerProfile.ProfileSection);
			profileSection.Set(PlayerProfile.TitleSectionPrefix, slot);

			this.currentTitle = title;
			
			MetaAnalytics.OnSetTitle(title);
		}
	}

	/// <summary>
	/// Finds the title's key by reference. A title that is not in the map changes nothing.
	/// </summary>
	public void SetTitle(Constants.Title title)
	{
		int key = -1;
		foreach (KeyValuePair<int, Constants.Title> kvp in this.titles)
		{
			if (title == kvp.Value)
			{
				key = kvp.Key;
				break;
			}
		}

		if (-1 < key)
		{
			DataSection profileSection = this._userData.GetSection(PlayerProfile.ProfileSection);
			profileSection.Set(PlayerProfile.TitleSectionPrefix, key);

			this.currentTitle = title;
		}
	}

	/// <summary>
	/// An empty title returns only the nick. Otherwise the title follows in angle brackets, for
	/// example "Nick", "Boss" on one line gives "Nick &lt;Boss&gt;".
	/// </summary>
	public static string GetFormattedNameAndTitle(string nick, string title, bool singleLine)
	{
		string formattedNick;
		if (string.IsNullOrEmpty(title))
		{
			formattedNick = nick;
		}
		else
		{
			string ls = (singleLine) ? (" ") : ("\n");
			formattedNick = string.Format("{0}{1}<{2}>", nick, ls, title);
		}
		return formattedNick;
	}

	/// <summary>
	/// For example "Boss" becomes "&lt;Boss&gt;".
	/// </summary>
	public static string GetFormattedTitle(string title)
	{
		return string.Format("<{0}>", title);
	}

	/// <summary>
	/// Convenience method to get the players formatted name and currently selected title. When singleLine is true it is
	/// separated by a space, when false, it is separated by a line break.
	/// </summary>
	/// <param name="singleLine"></param>
	/// <returns></returns>
	public string GetFormattedNameAndTitle(bool singleLine)
	{
		// With no current title, only the nick is returned.
		return GetFormattedNameAndTitle(this.nick, (null == this.currentTitle) ? null : this.currentTitle.style, singleLine);
	}

	/// <summary>
	/// Appends one journal line per use, written as a JSON object with role, product id and count.
	/// Nothing is written when the writer or the commodity is null, and a write failure is only
	/// logged.
	/// </summary>
	public static void WriteJournal(System.IO.StreamWriter w, GameRole r, Constants.Commodity c, int cnt)
	{
		if ((null != w) && (null != c))
		{
			ServerMessenger msg = Meta.Instance.Messenger;
			Json j = msg.GetJsonBuilder();

			// The role is written as its byte value. CheckJournal casts it back through byte when
			// reading.
			j.BeginObject().Name("role").Value((int)((byte)r)).Name("id").Value(c.productID).Name("cnt").Value(cnt).EndObject();
				
			string s = j.ToString();
			try
			{
				w.WriteLine(s);
			}
			catch (Exception ex)
			{
				Brameren.Debug.LogException(ex);
			}

			// The builder is given back to the messenger after its text has been taken.
			msg.AddJsonBuilder(j);
		}
	}
	/// <summary>
	/// Reads back each line that WriteJournal wrote and applies it as gadget use through the
	/// matching Consume method. Uses unsafe pointer parsing, so the project must allow unsafe code.
	/// </summary>
	public unsafe void CheckJournal()
	{
		DeviceHelper.CheckJournal(
			(reader) =>
			{
				string s;
				// One JSON object per line, read until the reader returns null at the end.
				while (null != (s = reader.ReadLine()))
				{
					Parse.Text(
						s, 
						(sbyte* str, ParsePos* end) =>
						{
							GameRole role = GameRole.None;
							string id = null;
							int cnt = 0;

							ParseToken token;
							ParseValue v;

							if (ParseToken.Brace == Parse.Token(out v, str, end))
							{
								// After the opening brace, keeps reading tokens whose enum value
								// is above Brace's. Only Let tokens, which give a field name, are
								// followed by reading their value.
								while (((int)(token = Parse.Token(out v, str, end))) > ((int)(ParseToken.Brace)))
								{
									if (ParseToken.Let != token) { continue; }

									string field = v.ToString(token, null);
									token = Parse.Token(out v, str, end);

									if (field == "role")
									{
										role = (GameRole)((byte)(v.ToInt(token, 0)));

									}
									else if (field == "id")
									{
										id = v.ToString(token, null);
									}
									else if (field == "cnt")
									{
										cnt = v.ToInt(token, 0);
									}
								}
							}

							// A line without a role, without an id, or with a count of 0 or less
							// is logged and skipped.
							if (((byte)role == 0) || string.IsNullOrEmpty(id) || (0 >= cnt))
							{
								Brameren.Debug.LogErrorf("CheckJournal: error: {0}/{1}/{2}", role, id, cnt);
							}
							else if (role == GameRole.Sniper)
							{
								this.ConsumeSniperGadget(Constants.FetchCommodity(id), cnt);
							}
							else
							{
								this.ConsumeThiefGadget(Constants.FetchCommodity(id), cnt);
							}
						});
				}
			});
	}

	/// <summary>
	/// Gives direct access to the pending consumption counts, not a copy.
	/// </summary>
	public Dictionary<Constants.Commodity, int> consumedItems
	{
		get
		{
			return this._consumedItems;
		}
	}

	public bool consumingInventory
	{
		get
		{
			return this._consumptionInFlight;
		}
	}

	/// <summary>
	/// Subtracts items from the local inventory, and adds these items to the 'consumed items' queue so that the server
	/// may be made aware of the change at a periodic interval.
	/// </summary>
	/// <param name="inv"></param>
	/// <param name="amount"></param>
	private void ConsumeInventoryItem(InventoryItem inv, int amount)
	{
		// Never takes more than is held, for example holding 2 and consuming 5 removes 2 and
		// records 2 for the server.
		amount = Mathf.Min(amount, inv.amount);
		MetaInventoryItem minv = (MetaInventoryItem)inv;
		minv.amount -= amount;

		int existing;
		if (this._consumedItems.TryGetValue(inv.commodity, out existing))
		{
			this._consumedItems[inv.commodity] = existing + amount;
		}
		else
		{
			this._consumedItems.Add(inv.commodity, amount);
		}
	}

	/// <summary>
	/// Uses up only a gadget that is equipped in a sniper slot. The first slot whose product id
	/// matches takes the whole amount.
	/// </summary>
	public void ConsumeSniperGadget(Constants.Commodity commodity, int amount)
	{
		foreach (InventoryItem inv in this._equippedSniperGadgets)
		{
			if ((null != inv) && (inv.commodity.productID == commodity.productID))
			{
				this.ConsumeInventoryItem(inv, amount);
				return;
			}
		}

		// The error message lists the product ids of all three slots, with an empty entry for each
		// empty slot.
		Brameren.Debug.LogErrorf(
			"ConsumeSniperGadget: failed to find commodity {0} in equipped gadgets {1}",
			commodity.productID,
			string.Join(",",
				this._equippedSniperGadgets.Select(x => x == null ? null : x.commodity.productID).Aggregate((x, y) => x + "," + y)));
	}

	/// <summary>
	/// The thief version of ConsumeSniperGadget.
	/// </summary>
	public void ConsumeThiefGadget(Constants.Commodity commodity, int amount)
	{
		foreach (InventoryItem inv in this._equippedThiefGadgets)
		{
			if ((null != inv) && (inv.commodity.productID == commodity.productID))
			{
				this.ConsumeInventoryItem(inv, amount);
				return;
			}
		}

		Brameren.Debug.LogErrorf(
			"ConsumeThiefGadget: failed to find commodity {0} in equipped gadgets {1}",
			commodity.productID,
			string.Join(",",
				this._equippedThiefGadgets.Select(x => x == null ? null : x.commodity.productID).Aggregate((x, y) => x + "," + y)));
	}

	#endregion

	/// <summary>
	/// Passes this profile to the static listener, if one is set.
	/// </summary>
	private void OnPlayerProfileChanged()
	{
		if (profileChangeCallback != null)
		{
			profileChangeCallback(this);
		}
	}

	/// <summary>
	/// Writes to the device section that LoadSettings recorded. A bool is stored as 0 or 1.
	/// </summary>
	private void SetDevicePreference(string item, bool value)
	{
		DataSection ds = this._userData.GetSection(this._deviceSectionName);
		ds.Set(item, (value == false ? 0L : 1L));
	}

	private void SetDevicePreference(string item, float value)
	{
		DataSection ds = this._userData.GetSection(this._deviceSectionName);
		ds.Set(item, value);
	}

	/// <summary>
	/// Updates the property at once, then stores the flag in the device section.
	/// </summary>
	public void SetSeenTou(bool seen)
	{
		this.seenTou = seen;
		SetDevicePreference("seenTou", seen);
	}

	/// <summary>
	/// Stored as the inverse "disableVibration", so it matches what LoadSettings reads.
	/// </summary>
	public void SetVibrationEnabled(bool enabled)
	{
		this.vibrationEnabled = enabled;
		SetDevicePreference("disableVibration", !enabled);
	}

	/// <summary>
	/// Volumes here are either 0 or 1. The local value is set directly without the fade that
	/// LoadSettings uses.
	/// </summary>
	public void SetMasterVolumeEnabled(bool enabled)
	{
		float value = (enabled == false ? 0f : 1f);
		masterVolume = value;
		SetDevicePreference("masterVolume", value);
	}

	public void SetMusicEnabled(bool enabled)
	{
		float value = (enabled == false ? 0f : 1f);
		this.musicVolume = value;
		SetDevicePreference("musicVolume", (enabled == false ? 0f : 1f));
	}

	public void SetSfxEnabled(bool enabled)
	{
		float value = (enabled == false ? 0f : 1f);
		this.sfxVolume = value;
		SetDevicePreference("sfxVolume", (enabled == false ? 0f : 1f));
	}

	/// <summary>
	/// Stores the inverse "disableSniperBot" value, only when the request differs from the current
	/// setting and the section exists. The property itself is not changed here.
	/// </summary>
	public void SetUseSniperBot(bool use)
	{
		if (use != this.useSniperBot)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if (null != ds)
			{
				ds.Set("disableSniperBot", (use == true ? 0L : 1L));
			}
		}
	}

	public void SetBotDefsAsTitles(bool use)
	{
		if(use != this.botDefsAsTitles)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if(null != ds)
			{
				ds.Set("botDefsAsTitles", (use == true ? 1L : 0L));
			}
		}
	}

	public void SetAlwaysShowTutorial(bool show)
	{
		if (show != this.alwaysTutor)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if (null != ds)
			{
				ds.Set("always_tutorial", (show == false ? 0L : 1L));
			}
		}
	}

	public void SetNoTimeLimit(bool limitless)
	{
		if (limitless != this.noTimeLimit)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if (null != ds)
			{
				ds.Set("noTimeLimit", (limitless == false ? 0L : 1L));
			}
		}
	}

	/// <summary>
	/// Only this dev setter also updates the local property. The others change only the stored
	/// value.
	/// </summary>
	public void SetShowDebugUI(bool show)
	{
		if (show != this.showDebugUI)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if (null != ds)
			{
				ds.Set("showDebugUI", (show == false ? 0L : 1L));
			}
			this.showDebugUI = show;
		}
	}

	public void SetDisableAutoSignIn(bool disable)
	{
		if (disable != this.disableAutoSignIn)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if (null != ds)
			{
				ds.Set("disableAutoSignIn", (disable == false ? 0L : 1L));
			}
		}
	}


	public void SetForceDailyRewardUI(bool force)
	{
		if (force != this.forceDailyRewardUI)
		{
			DataSection ds = this._userData.GetSection(PlayerProfile.DevSettingsSection);
			if (null != ds)
			{
				ds.Set("forceDailyRewardUI", (force == false ? 0L : 1L));
			}
		}
	}

	#region Server Messenger
	
	/// <summary>
	/// Sends the id as a number and only logs errors. AcceptFriendRequest below sends it as a
	/// string.
	/// </summary>
	public void IgnoreFriendRequest(int friendID)
	{
		this.userData.Execute(
			"ignore friend",
			json =>
			{
				json.Name("friendID").Value(friendID);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
					return;
				}
			});
	}

	/// <summary>
	/// Sends the friend id as text. No local state changes here.
	/// </summary>
	public void AcceptFriendRequest(int friendID)
	{
		this.userData.Execute(
			"accept friend",
			json =>
			{
				json.Name("friendID").Value(friendID.ToString());
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
					return;
				}
			});
	}

	/// <summary>
	/// Does nothing without a current Facebook access token. Otherwise the token string is sent to
	/// the server.
	/// </summary>
	public void SyncFacebookFriends()
	{
		if (null == Facebook.Unity.AccessToken.CurrentAccessToken)
		{
			return;
		}
		this.userData.Execute(
			"sync facebook",
			json =>
			{
				json.Name("access_token").Value(Facebook.Unity.AccessToken.CurrentAccessToken.TokenString);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
					return;
				}
			});
	}

	/// <summary>
	/// Force the server- and client- side transaction queues to be identical.
	/// This results in all items, gadgets, powerups etc all being returned to their normal state.
	/// </summary>
	/// <param name="callback"></param>
	public void RefreshTransactionQueue(Action callback)
	{
		// The callback runs whether or not the request failed. An error is only logged.
		this.userData.Execute(
			"refresh queue",
			json =>
			{
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}

				if (null != callback)
				{
					callback();
				}
			});
	}

	/// <summary>
	/// The message text is escaped before being added to the JSON.
	/// </summary>
	public void SendMessageToFriend(string friendID, string message)
	{
		this.userData.Execute(
			"send message",
			json =>
			{
				json.Name("friendID").Value(friendID);
				json.Name(MessageSectionPrefix).EscapedValue(message);
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
					return;
				}
			});
	}

	/// <summary>
	/// A server error code other than "OK" is shown through OnErrorCodeReceived before any
	/// transport error is logged.
	/// </summary>
	public void SendFriendRequest(string friendID, string message)
	{
		this.userData.Execute(
			"friend request",
			json =>
			{
				json.Name("friendID").Value(friendID);
				json.Name(MessageSectionPrefix).EscapedValue(message);
			},
			(error, recv, changes) =>
			{
				// The error code is checked even when there is a transport error.
				this.GetErrorCode(recv, true);

				if (null != error)
				{
					Brameren.Debug.LogError(error);
					return;
				}
			});
	}

	/// <summary>
	/// Fetches public profiles for the given ids. When clanMembers is true, it uses the "clan
	/// members" command, always starts a new map and applies the ranking data. Otherwise it uses
	/// "get friends" and reuses LocallyCachedFriends when that is set.
	/// </summary>
	public void GetFriends(List<int> friendIDs, bool clanMembers, GetFriendsDelegate callback)
	{
		string opName = "get friends";

		// Only a friend-list request clears FriendsListIsDirty, and it does so when the request is
		// sent, not when the reply arrives.
		if (clanMembers)
		{
			opName = "clan members";
		}
		else
		{
			this.FriendsListIsDirty = false;
		}

		this.userData.Execute(
			opName,
			json =>
			{
				json.Name("friendIDs").BeginArray();
				for (int idx = 0, len = friendIDs.Count; idx < len; idx++)
				{
					json.Value(friendIDs[idx].ToString());
				}
				json.EndArray();
			},
			(error, recv, changes) =>
			{
				if (null != error)
				{
					if (null != callback)
					{
						callback(error, null);
					}
					else
					{
						Brameren.Debug.LogError(error);
					}
				}
				else if (null != callback)
				{
					ParseNode friendData;
					// For clan members the reused map is always replaced by a new one just below.
					Dictionary<int, PlayerPublicProfile> friends = !clanMembers ? this.LocallyCachedFriends : this.LocallyCachedClanMembers;

					if (null == friends || clanMembers)
					{
						friends = new Dictionary<int, PlayerPublicProfile>();
					}

					if (recv.TryGetValue(PlayerProfile.FriendsSection, out friendData) && friendData.token == ParseToken.Bracket)
					{
						List<ParseNode> friendList = friendData.value as List<ParseNode>;
						for (int idx = 0, len = friendList.Count; idx < len; ++idx)
						{
							ParseNode user = friendList[idx];
							if (user.token == ParseToken.Brace)
							{
								PlayerPublicProfile rankUser = FriendUtil.ParseUser(user);

								// Entries with an empty nickname are dropped. The rest are keyed
								// by player id, so a repeated id keeps the last entry.
								if (false == string.IsNullOrEmpty(rankUser.Nickname))
								{
									friends[rankUser.PlayerID] = rankUser;
								}
							}
						}
					}

					if (clanMembers)
					{
						ParseClanMemberRankings(recv, friends);
					}

					callback(null, friends);
				}
			});
	}

	/// <summary>
	/// Copies each member's rank into the Score of their cached profile and reads the player's clan
	/// rank. Members not in the cache are skipped.
	/// </summary>
	private void ParseClanMemberRankings(Dictionary<string, ParseNode> recv, Dictionary<int, PlayerPublicProfile> cacheToUse)
	{
		ParseNode rankings;
		if (recv.TryGetValue("rankings", out rankings))
		{
			if (rankings.token == ParseToken.Bracket)
			{
				List<ParseNode> rankingEntries = rankings.value as List<ParseNode>;
				int rankingEntriesCount = rankingEntries.Count;
				if (2 <= rankingEntriesCount)
				{
					// The list is read in groups of four, with the user id at offset 0 and the
					// rank at offset 2. For example, the entries [12, x, 3, y] give user 12 the
					// score 3.
					for (var idx = 0; idx < rankingEntriesCount; idx += 4)
					{
						ParseNode rankingEntry = rankingEntries[idx];
						int userID = (int)((long)rankingEntry.value);
						int userRank = (int)((long)rankingEntries[(idx + 2)].value);

						if (cacheToUse.ContainsKey(userID))
						{
							PlayerPublicProfile rankUser = cacheToUse[userID];
							rankUser.Score = userRank;
							cacheToUse[userID] = rankUser;
						}
					}
				}
			}
		}

		// A "clanRank" that is not an integer sets the rank back to -1.
		if (recv.TryGetValue("clanRank", out rankings))
		{
			this._clanRank = (ParseToken.Int == rankings.token) ? (int)((long)rankings.value) : -1;
		}
	}

	/// <summary>
	/// Returns "" when the reply has no "errCode". The popup fires only for a code that is neither
	/// "OK" nor empty, and only when a handler is set.
	/// </summary>
	public string GetErrorCode(Dictionary<string, ParseNode> recv, bool showPopup = false)
	{
		string error = string.Empty;
		ParseNode err;
		if (recv.TryGetValue("errCode", out err))
		{
			error = (string)err.value;
		}

		// Show a popup if there was an error and we need to display it to the user.
		if (showPopup && error != "OK" && !string.IsNullOrEmpty(error) && null != this.OnErrorCodeReceived)
		{
			this.OnErrorCodeReceived(error);
		}

		return error;
	}
	public Action<string> OnErrorCodeReceived;

	#endregion

	#region Nickname
	
	/// <summary>
	/// Null or empty names fail at once. Everything else is checked by RegexHelper.
	/// </summary>
	private static bool IsAcceptableNickname(string nick)
	{
		if (string.IsNullOrEmpty(nick))
		{
			return false;
		}

		return RegexHelper.IsValidNickName(nick, true);
	}

	/// <summary>
	/// Builds the name from the text bible template and the public id, and sends it as a default
	/// name with no callback.
	/// </summary>
	private void SetDefaultNickname()
	{
		string nick = string.Format(
			TextBible.instance.GetText("general_text", "PLAYER_DEFAULT_NAME"),
			this.publicID);
		RenamePlayer(nick, true, null);
	}

	/// <summary>
	/// Invalid names get "INVALID_NAME" without a request. An unchanged name gets "OK" without a
	/// request. After a request, the local nick is updated only if a "nick" change comes back in
	/// the reply.
	/// </summary>
	public void RenamePlayer(string newNick, bool isDefault, RenamePlayerDelegate callback)
	{
		if (false == IsAcceptableNickname(newNick))
		{
			if (null != callback)
			{
				callback("INVALID_NAME", "INVALID_NAME");
			}
			return;
		}

		if (newNick == this.nick)
		{
			if (null != callback)
			{
				callback(null, "OK");
			}
			return;
		}

		this._userData.Execute(
			"change nick",
			json =>
			{
				json.Name("nick").EscapedValue(newNick);
				json.Name("isDefault").Value(isDefault);
			},
			(error, recv, changes) =>
			{
				if (null != callback)
				{
					callback(error, this.GetErrorCode(recv, false));
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}

				// Iterates the returned changes even when there was an error.
				foreach (Dataset.DataChange change in changes)
				{
					if ("nick" == change.key)
					{
						this.nick = change.newv as string;
						break;
					}
				}
			});
	}
	#endregion

	#region Purchase
	
	/// <summary>
	/// Returns true and overwrites model and amount only when the reply has both "currency" and
	/// "cost". Otherwise the caller's values are kept.
	/// </summary>
	private static bool TryGetServerReportedCost(Dictionary<string, ParseNode> recv, ref Constants.PaymentModel model, ref int amount)
	{
		bool value = true;

		// Any currency other than "Gold", including an empty one, counts as Cash.
		Constants.PaymentModel paymentModel = Constants.PaymentModel.Cash;
		int cost = amount;

		ParseNode currencyNode;
		if (false == recv.TryGetValue("currency", out currencyNode))
		{
			value = false;
		}
		else
		{
			string currencyValue = currencyNode.value as string;

			if (false == string.IsNullOrEmpty(currencyValue) && Constants.PaymentModel.Gold.ToString() == currencyValue)
			{
				paymentModel = Constants.PaymentModel.Gold;
			}
		}

		ParseNode costNode;
		if (false == recv.TryGetValue("cost", out costNode))
		{
			value = false;
		}
		else
		{
			object costValue = costNode.value;

			// Accepts the cost as a double or a long, for example 150.0 becomes 150.
			cost = (costValue is double) ? ((int)((double)costValue)) : ((int)((long)costNode.value));
		}

		if (value)
		{
			model = paymentModel;
			amount = cost;
		}

		return value;
	}

	/// <summary>
	/// Turns a non-"OK" server code into the error. A reply without "errCode" gives "", which still
	/// counts as success. On success, analytics get the cost the server reports, falling back to
	/// the bundle's base cost, and achievements are resolved.
	/// </summary>
	public void BuyBundle(Constants.ProductBundle bundle, BundlePurchaseDelegate callback)
	{
		this._userData.Execute(
			"buy bundle",
			json =>
			{
				json.Name("bundleId").Value(bundle.id);
				json.Name("black_market").Value(false);
			},
			(error, recv, changes) =>
			{
				// If there is no transport error, the server's error code decides the outcome;
				// the code will be "OK" when there's none.
				if (string.IsNullOrEmpty(error))
				{
					string error2 = GetErrorCode(recv, false);
					if ("OK" != error2)
					{
						error = error2;
					}
				}

				// chatNotify stays false unless a successful reply has a non-zero "chatNotify".
				bool chatNotify = false;
				if (string.IsNullOrEmpty(error))
				{
					Constants.PaymentModel pm = bundle.paymentModel;
					int cost = bundle.baseCost;
					
					if (false == TryGetServerReportedCost(recv, ref pm, ref cost))
					{
						Brameren.Debug.LogError("Server did not report amount spent");
					}
					 
					MetaAnalytics.OnBuyItem(bundle, false, pm, cost);

					ParseNode chatNotifyNode;
					if (recv.TryGetValue("chatNotify", out chatNotifyNode))
					{
						chatNotify = (0 != ((long)chatNotifyNode.value));
					}

					if (string.IsNullOrEmpty(error))
					{
						ParseNode achievementResolution;
						DALBEVEL.Core.instance.ResolveAchievements(recv, out achievementResolution);
					}
				}
				else
				{
					MetaAnalytics.OnBuyItemError(bundle, false, error);
				}

				if (null != callback)
				{
					callback(error, bundle, chatNotify);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
				});
	}

	/// <summary>
	/// Follows the same steps as BuyBundle but with the sales group id and black_market set to
	/// true. It does not resolve achievements.
	/// </summary>
	public void BuyBlackMarketBundle(Constants.SalesGroup sg, Constants.ProductBundle bundle, BundlePurchaseDelegate callback)
	{
		this._userData.Execute(
			"buy bundle",
			json =>
			{
				json.Name("salesGroupId").Value(sg.id);
				json.Name("bundleId").Value(bundle.id);
				json.Name("black_market").Value(true);
			},
			(error, recv, changes) =>
			{

				if (string.IsNullOrEmpty(error))
				{
					string error2 = GetErrorCode(recv, false);
					if ("OK" != error2)
					{
						error = error2;
					}
				}

				bool chatNotify = false;
				if (string.IsNullOrEmpty(error))
				{
					Constants.PaymentModel pm = bundle.paymentModel;
					int cost = bundle.baseCost;

					if (false == TryGetServerReportedCost(recv, ref pm, ref cost))
					{
						Brameren.Debug.LogError("Server did not report amount spent");
					}

					MetaAnalytics.OnBuyItem(bundle, true, pm, cost);

					ParseNode chatNotifyNode;
					if (recv.TryGetValue("chatNotify", out chatNotifyNode))
					{
						chatNotify = (0 != ((long)chatNotifyNode.value));
					}
				}
				else
				{
					MetaAnalytics.OnBuyItemError(bundle, true, error);
				}

				if (null != callback)
				{
					callback(error, bundle, chatNotify);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			});
	}
	/// <summary>
	/// Starts a store purchase for the SKU's product id. The callback runs first and the receipt is
	/// then passed on to analytics.
	/// </summary>
	public void BuyCurrency(Constants.CurrencySKU commodity, CurrencyPurchaseDelegate callback)
	{
		Brameren.IAP iap = GameData.Instance.InAppPurchases;
		MetaAnalytics.OnPurchasePrompt(iap.FindSKU(commodity.productID, false));

		iap.Purchase(
			commodity.productID,
			(Brameren.IAP.IReceipt receipt) =>
			{
				// Success needs a receipt that is neither cancelled nor an error. A null receipt
				// counts as a failure.
				bool success = (null != receipt && false == receipt.Cancelled && false == receipt.Error);
				bool userCancelled = false;
				if (null != receipt && receipt.Cancelled)
				{
					userCancelled = true;
				}

				// "iap_error" is reported only for failures the user did not cancel. A
				// cancellation reports a null error.
				callback(commodity, userCancelled, (false == success && false == userCancelled ? "iap_error" : null));
				this.OnPurchaseCompleted(receipt);
			});
	}

	/// <summary>
	/// A null receipt is not reported to analytics.
	/// </summary>
	private void OnPurchaseCompleted(Brameren.IAP.IReceipt receipt)
	{
		if (null == receipt)
		{
			return;
		}

		if (receipt.Error)
		{
			MetaAnalytics.OnPurchaseError(receipt);
		}
		else
		{
			MetaAnalytics.OnPurchaseDone(receipt);
		}
	}

	/// <summary>
	/// Does nothing for a null or empty recipient string.
	/// </summary>
	public void AddFacebookInvites(string to)
	{
		if (string.IsNullOrEmpty(to))
		{
			return;
		}

		this._userData.Execute(
			"invites sent",
			json => {
				json.Name("to").Value(to);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			});
	}

	#endregion

	/// <summary>
	/// On success, the local item's mod list is updated at slotIndex, so that index must already
	/// exist in the list.
	/// </summary>
	public void AttachModification(InventoryItem itemToModify, Constants.Commodity modItem, int slotIndex, ModificationDelegate callback)
	{
		this._userData.Execute(
			"modify item",
			json =>
			{
				json.Name("itemToModify").Value(itemToModify.commodity.productID);
				json.Name("modSlotIndex").Value(slotIndex);
				json.Name("itemToAttach").Value(modItem.productID);
			},
			(error, recv, changes) =>
			{				
				if (string.IsNullOrEmpty(error))
				{
					MetaAnalytics.OnAttachModification(itemToModify, modItem, slotIndex);
					itemToModify.mods[slotIndex] = modItem;
				}

				if (null != callback)
				{
					callback(error, itemToModify);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			});
	}

	/// <summary>
	/// The server handles the sale. Local inventory changes arrive later through section changes.
	/// </summary>
	public void SellItem(string productID, int quantity, SellItemCallback cb)
	{
		this._userData.Execute(
			"sell item",
			json =>
			{
				json.Name("itemToSell").Value(productID);
				json.Name("quantity").Value(quantity);
			},
			(error, recv, changes) =>
			{				
				if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					MetaAnalytics.OnSellItem(recv);
				}

				if (null != cb)
				{
					cb(error);
				}
			});	
	}

	#region Developer API
	
	/// <summary>
	/// Every dev award reports "Not supported in production" to its callback. The method name and
	/// amount are not used.
	/// </summary>
	private void DevAwardCurrency(string method, long amount, DevCurrencyAwardDelegate callback)
	{
		if (null != callback)
		{
			callback("Not supported in production");
		}

	}
	public void DevAwardCash(long amount, DevCurrencyAwardDelegate callback)
	{
		this.DevAwardCurrency("dev award cash", amount, callback);
	}

	public void DevAwardGold(long amount, DevCurrencyAwardDelegate callback)
	{
		this.DevAwardCurrency("dev award gold", amount, callback);
	}

	public void DevAwardXP(long amount, DevCurrencyAwardDelegate callback)
	{
		this.DevAwardCurrency("dev award xp", amount, callback);
	}

	public void DevAwardCustomers(int amount, DevCurrencyAwardDelegate callback)
	{
		this.DevAwardCurrency("dev award customers", amount, callback);
	}
	
	/// <summary>
	/// Like the other dev calls, it only reports that it is not supported.
	/// </summary>
	public void DevAwardGear(string gear, Action<string> callback)
	{
		if (null != callback)
		{
			callback("Not supported in production");
		}
	}

	public void DevAwardGear(IList<Constants.Commodity> items, Action<string> callback)
	{
		if (null != callback)
		{
			callback("Not supported in production");
		}
	}

	public void DevResetUser(Action<string> callback)
	{
		if (null != callback)
		{
			callback("Not supported in production");
		}
	}

	public void DevSkipTutorials(Action<string> callback)
	{
		if (null != callback)
		{
			callback("Not supported in production");
		}
	}
	#endregion

	#region Subtraction

	/// <summary>
	/// Sends all pending gadget consumption in one request. Does nothing when there is nothing
	/// pending or a request is already running. The counts are cleared only on success, so a failed
	/// submit is tried again next time.
	/// </summary>
	public void SubmitConsumedInventory()
	{
		if ((0 == this._consumedItems.Count) || this._consumptionInFlight)
		{
			return;
		}
		// Used-up gadgets are unequipped before sending.
		this.UnequipConsumedItems();

		this._consumptionInFlight = true;

		this._userData.Execute(
			"consume items",
			json => {
				json.Name("items").BeginArray();
				foreach (var kvp in this._consumedItems)
				{
					json.BeginObject();
					json.Name("id").Value(kvp.Key.productID);
					json.Name("amount").Value((int)kvp.Value);
					json.EndObject();
				}

				json.EndArray();
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				// Cleared before checking the result, so the next submit can run after either
				// outcome.
				this._consumptionInFlight = false;
				if (string.IsNullOrEmpty(error))
				{
					this._consumedItems.Clear();
				}
				else
				{
					Brameren.Debug.LogError(error);
				}
			});
	}

	#endregion

	#region ResolveEoR
	
	/// <summary>
	/// Sends the end-of-round report for every player, including outcome, timing, statistic
	/// counters and persona. The reply is passed to callback as it is.
	/// </summary>
	public void ResolveEoR(IList<GamePlayer> players, ResolveEorCallback callback)
	{
		this._userData.Execute(
			"resolve eor",
			json =>
			{
				json.Name("matchId").Value(GameController.gameID);	// Point to the match in which this player was playing
				json.Name("matchScene").Value(Matchmaking.matchScene);
				// Sends 0 when there is no Photon master client.
				json.Name("master").Value(PhotonNetwork.masterClient == null ? 0 : PhotonNetwork.masterClient.ID);

				// Build a list of players that specifies each players outcome.
				json.Name("players").BeginArray();
				for (int idx = 0, len = players.Count; idx < len; idx++)
				{
					json.BeginObject();

					GamePlayer gp = players[idx];

					// index is the player's position in the given list.
					json.Name("publicId").Value(gp.persona.publicID)
						.Name("index").Value(idx)
						.Name("role").Value(gp.persona.role.ToString())
						.Name("who").Value(gp.who.ToString()) // Outcomes distinguish Human, AI and Robot players
						.Name("playTime").Value(gp.playTime)
						.Name("timeReplacedWithAI").Value(gp.dropTime)
						.Name("cashStolen").Value(gp.cash)
						.Name("cashGiftsReceived").Value(gp.cashGiftsReceived)
						.Name("cashGiftsMade").Value(gp.cashGiftsMade)
						.Name("customers").Value(gp.persona.customers)
						.Name("xp").Value(gp.persona.xp)
						.Name("mask").Value(gp.persona.maskID)
						.Name("endState").Value(gp.endState.ToString())
						.Name("endHealth").Value(gp.endHealth)
						.Name("maxHealth").Value(gp.maxHealth)
						.Name("didDisconnect").Value(gp.didDisconnect == true ? 1 : 0)
						.Name("didQuit").Value(gp.didQuit == true ? 1 : 0)
						.Name("hadPiggyBank").Value(gp.hadFootball)
						.Name("gadgetsUsed").Value(gp.gadgetsUsed)
                        .Name("frozenTime").Value(gp.frozenTime)
                        .Name("poisonTime").Value(gp.poisonTime)
                        .Name("diseaseTime").Value(gp.diseaseTime)
                        .Name("tauntTime").Value(gp.tauntTime)
                        .Name("exhaustedTime").Value(gp.exhaustedTime)
                        .Name("bigHeadTime").Value(gp.bigHeadTime)
                        .Name("boogieTime").Value(gp.boogieTime)
                        .Name("sixteenTime").Value(gp.sixteenTime)
                        .Name("stunnedTime").Value(gp.stunnedTime)
                        .Name("bombArmedTime").Value(gp.bombArmedTime)
						.Name("headShots").Value(gp.headShots)
						.Name("reloads").Value(gp.reloads)
						.Name("kills").Value(gp.kills)
						.Name("rpgsShotDown").Value(gp.rpgsShotDown)
						.Name("chutesShotDown").Value(gp.chutesShotDown)
						.Name("jammersShotDown").Value(gp.jammersShotDown)
						.Name("decoysShotDown").Value(gp.decoysShotDown)
						.Name("bombsDefused").Value(gp.bombsDefused)
						.Name("blownUp").Value(gp.blownUp)
						.Name("trapsTriggered").Value(gp.trapsTriggered)
						.Name("explosiveKills").Value(gp.explosiveKills);

					// Destroyed
					json.Name("destroyed").BeginObject();
						// Each detail map is written as a JSON object keyed by its entries.
						// Headshotted player ranks are written as an array.
						foreach(var kvp in gp.destroyed)
						{
							json.Name(kvp.Key.ToString()).Value(kvp.Value);
						}
					json.EndObject();

					// Statuses
					json.Name("statusesAffl").BeginObject();
						foreach(var kvp in gp.statusesAfflicted)
						{
							json.Name(kvp.Key).Value(kvp.Value);
						}
					json.EndObject();

					// Disguises
					json.Name("disguisesBroken").BeginObject();
						foreach(var kvp in gp.disguisesDestroyed)
						{
							json.Name(kvp.Key).Value(kvp.Value);
						}
					json.EndObject();

					// Killed states
					json.Name("killedStates").BeginObject();
						foreach(var kvp in gp.killedStates)
						{
							json.Name(kvp.Key).Value(kvp.Value);
						}
					json.EndObject();

					// Headshotted Ranks
					json.Name("headshotted").BeginArray();
						foreach(int rank in gp.headShotPlayerRanks)
						{
							json.Value(rank);
						}
					json.EndArray();

					// Persona
					json.Name("persona").BeginObject();
					gp.persona.Write(json);
					json.EndObject();

					json.EndObject();
				}
				json.EndArray();

			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != callback)
				{
					callback(error, recv);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			});
	}

	/// <summary>
	/// On success, achievements are resolved before the callback gets the raw reply.
	/// </summary>
	public void ResolveGacha(Constants.GachaToken token, int numPlays, ResolveGachaCallback callback)
	{
		this._userData.Execute(
			"play gacha",
			json =>
			{
				json.Name("tokenId").Value(token.productID);
				json.Name("numPlays").Value(numPlays);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				// Alerts the client to any new unlocks, and updates local user profile to show these achievements on the events screen.
				if (string.IsNullOrEmpty(error))
				{
					ParseNode achievementResolution;
					DALBEVEL.Core.instance.ResolveAchievements(recv, out achievementResolution);
				}

				if (null != callback)
				{
					callback(error, recv);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			});
	}

	/// <summary>
	/// Unlike ResolveGacha, this also turns a non-"OK" server code into the error before deciding
	/// whether to resolve achievements.
	/// </summary>
	public void ResolveCurrencyGacha(Constants.GachaToken token, int numPlays, Constants.ProductBundle refBundle, ResolveGachaCallback callback)
	{
		this._userData.Execute(
			"play currency gacha",
			json =>
			{
				json.Name("tokenId").Value(token.productID);
				json.Name("refBundle").Value(refBundle.id);
				json.Name("numPlays").Value(numPlays);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (string.IsNullOrEmpty(error))
				{
					string error2 = GetErrorCode(recv, false);
					if ("OK" != error2)
					{
						error = error2;
					}
				}

				// Alerts the client to any new unlocks, and updates local user profile to show these achievements on the events screen.
				if (string.IsNullOrEmpty(error))
				{
					ParseNode achievementResolution;
					DALBEVEL.Core.instance.ResolveAchievements(recv, out achievementResolution);
				}

				if (null != callback)
				{
					callback(error, recv);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			});
	}
	#endregion

	#region RankingTable
	
	/// <summary>
	/// The mode is sent as the enum name, "Top" or "FocusUser".
	/// </summary>
	public void RetrieveRankingTable(string tableName, RankingView mode, int maxResults, RankingRetrievalDelegate callback)
	{
		this._userData.Execute(
			"list ranking table",
			json => {
				json.Name("mode").Value(mode.ToString());
				json.Name("tableName").Value(tableName);
				json.Name("maxResults").Value((long)maxResults);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != callback)
				{
					callback(error, recv);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			}
		);
	}

	/// <summary>
	/// The member ids are sent as a JSON array of strings.
	/// </summary>
	public void RetrieveMemberRankings(string tableName, string[] ids, RankingRetrievalDelegate callback)
	{
		this._userData.Execute(
			"list member rankings",
			json =>
			{
				json.Name("tableName").Value(tableName);
				json.Name("members").BeginArray();

				for (int idx = 0, len = ids.Length; idx < len; idx++)
				{
					json.Value(ids[idx]);
				}
				json.EndArray();
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != callback)
				{
					callback(error, recv);
				}
				else if (false == string.IsNullOrEmpty(error))
				{
					Brameren.Debug.LogError(error);
				}
			}
		);
	}
	#endregion
	
	#region RewardedAds

	/// <summary>
	/// cb gets false on any error or when "result" is missing. Otherwise it gets true for a
	/// non-zero result.
	/// </summary>
	public void RequestShowRewardedAd(string context, Action<bool> cb)
	{
		this._userData.Execute(
			"request rewarded ad",
			json => {
				json.Name("context").Value(context);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				bool result = false;
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}
				else
				{
					ParseNode rv;
					if (recv.TryGetValue("result", out rv))
					{
						result = 0 != ((long)rv.value);
					}
				}

				if (null != cb)
				{
					cb(result);
				}
			});
	}
	/// <summary>
	/// Only a "cash" bonus is handled, which means reporting its amount to analytics. Any other
	/// type, including an empty one, is logged. cb always runs.
	/// </summary>
	public void ClaimEORBonus(Action cb)
	{
		this._userData.Execute(
			"claim eor ad bonus",
			json => { },
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}

				ParseNode rv;
				string bonusType = string.Empty;
				if (recv.TryGetValue("adBonusType", out rv))
				{
					bonusType = rv.value.ToString();
				}

				if ("cash" == bonusType)
				{
					if (recv.TryGetValue("adBonus", out rv))
					{
						int cash = (int)((long)rv.value);
						MetaAnalytics.OnClaimAdvertisingCashBonus(cash);
					}
					else
					{
						Brameren.Debug.LogError("Undefined 'adBonus' amount");
					}
				}
				else
				{
					Brameren.Debug.LogErrorf("Unexpected bonus type '{0}'", bonusType);
				}

				if (null != cb)
				{
					cb();
				}
			});
	}
	
	/// <summary>
	/// Forwards straight to TryForGachaBonus.
	/// </summary>
	public void ClaimEORGachaBonus(string tag, ClaimEORGachaBonusCallback cb)
	{
		this.TryForGachaBonus(tag, cb);
	}

	/// <summary>
	/// On error, cb gets the error, a null item and 0. Otherwise only a "commodity" bonus with a
	/// "token" field is read.
	/// </summary>
	private void TryForGachaBonus(string tag, ClaimEORGachaBonusCallback cb)
	{
		this._userData.Execute(
			"claim eor gacha ad bonus",
			json =>
			{
				json.Name("tag").Value(tag);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
					cb(error, null, 0);
				}
				else
				{
					string bonusType = string.Empty;
					Constants.Commodity item = null;
					int quantity = 0;
					ParseNode rv;
					if (recv.TryGetValue("adBonusType", out rv))
					{
						bonusType = rv.value.ToString();
					}
					
					if ("commodity" == bonusType
						&& recv.TryGetValue("token", out rv))
					{
						string itemId = rv.value.ToString();

						if (recv.TryGetValue("quantity", out rv))
						{
							quantity = (int)((long)rv.value);
						}
						else
						{
							Brameren.Debug.LogError("bonus quantity is undefined");
						}
						
						// An unknown commodity id is logged and analytics are skipped.
						if (false == Constants.Commodities.TryGetValue(itemId, out item))
						{
							Brameren.Debug.LogErrorf("Could not find commodity '{0}'", itemId);
							error = "commodity";
						}
						else
						{
							MetaAnalytics.OnClaimAdvertisingBonus(item, quantity);
						}
					}

					// Always passes a null error here. An unknown commodity reaches the callback
					// as a null item with the parsed quantity.
					cb(null, item, quantity);
				}
			});
	}

	/// <summary>
	/// Only a "sale_bng" reply is handled, and only by reporting its amount and duration to
	/// analytics. A missing duration is sent as 0. cb always runs.
	/// </summary>
	public void RequestBagsNGunsSale(Action cb)
	{
		this._userData.Execute(
			"request bags n guns sale",
			json => { },
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
				}

				ParseNode rv;
				string bonusType = string.Empty;
				if (recv.TryGetValue("adBonusType", out rv))
				{
					bonusType = rv.value.ToString();
				}

				if ("sale_bng" == bonusType)
				{
					if (recv.TryGetValue("saleAmount", out rv))
					{
						int amt = (int)((long)rv.value);

						int duration = 0;
						if (recv.TryGetValue("saleDuration", out rv))
						{
							duration = (int)((long)rv.value);
						}
						else
						{
							Brameren.Debug.LogError("saleDuration is undefined");
						}

						MetaAnalytics.OnClaimSaleBonus(bonusType, amt, duration);
					}
					else
					{
						Brameren.Debug.LogError("saleAmount is undefined");
					}
				}
				else
				{
					Brameren.Debug.LogErrorf("Unexpected bonus type '{0}'", bonusType);
				}

				if (null != cb)
				{
					cb();
				}
			});
	}

	/// <summary>
	/// Forwards straight to TryForFreeGold.
	/// </summary>
	public void RequestFreeGold(string tag, FreeGoldCallback cb)
	{
		this.TryForFreeGold(tag, cb);
	}

	/// <summary>
	/// cb gets 0 on error. Otherwise it gets the "fg" amount of a "gold" bonus, or 0 when the type
	/// is different or the amount is missing.
	/// </summary>
	private void TryForFreeGold(string tag, FreeGoldCallback cb)
	{
		this._userData.Execute(
			"request free gold",
			json =>
			{
				json.Name("tag").Value(tag);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) =>
			{
				if (null != error)
				{
					Brameren.Debug.LogError(error);
					cb(error, 0);
				}
				else
				{
					string bonusType = string.Empty;
					int gold = 0;
					ParseNode rv;
					if (recv.TryGetValue("adBonusType", out rv))
					{
						bonusType = rv.value.ToString();
					}

					// An empty bonus type is not logged. Any other type that is not "gold" is.
					if (bonusType != string.Empty)
					{
						if ("gold" == bonusType)
						{
							if (recv.TryGetValue("fg", out rv))
							{
								gold = (int)((long)rv.value);

								MetaAnalytics.OnClaimAdvertisingGoldBonus(gold);
							}
						}
						else
						{
							Brameren.Debug.LogErrorf("Unexpected bonus type '{0}'", bonusType);
						}
					}
					cb(null, gold);
				}
			});
	}

	#endregion

	#region Application Delegates
	
	/// <summary>
	/// Looks up each key with an "_ANDROID" suffix in the local notifications text.
	/// </summary>
	private static string GetNotificationText(string key)
	{
		return TextBible.instance.GetText("local_notifications_text", key + "_ANDROID");
	}

	/// <summary>
	/// Submits gadget consumption on every focus change. Gaining focus cancels pending
	/// notifications and syncs the clan. Losing focus schedules the notifications that apply, once
	/// Constants is loaded.
	/// </summary>
	protected void OnApplicationFocus(bool focus)
	{
		// Always attempt to submit any stored inventory diffs.
		this.SubmitConsumedInventory();

		if (focus)
		{
			Brameren.DeviceHelper.CancelAllLocalNotifications();

			// Update CLAN data, if user is still playing in it etc.
			if (this.inClan && null != this.clanData)
			{
				this.clanData.Sync(null);
			}
		}
		// Application is about to lose focus, decide what local notifications to show
		else
		{
			if (false == Constants.loaded)
			{
				return;
			}

			// Read once and used for both level checks below.
			int playerLevel = this.Level;
			if (this._ready && playerLevel >= Constants.GameGlobals.blackmarketNotifyLevel)
			{
				// TimeHelper.now is treated as milliseconds here, since the difference is divided
				// by 1000 to give a delay in seconds.
				long timeLeftOnBimart = DALBEVEL.BlackMarket.endsOn - TimeHelper.now;
				long minTimeLeftOnBimart = Constants.GameGlobals.blackmarketNotifyMinRemainingTime * 1000;
				if (timeLeftOnBimart >= minTimeLeftOnBimart)
				{
					DeviceHelper.LocalNotificationParams blackMarketNotify = new DeviceHelper.LocalNotificationParams(
						(int)(timeLeftOnBimart / 1000),
						GetNotificationText("BLACKMARKET_REFILL_TITLE"),
						GetNotificationText("BLACKMARKET_REFILL_TEXT"));

					DeviceHelper.SetLocalNotification(blackMarketNotify);
				}
			}

			if (this._ready)
			{
				var currentSeason = Constants.GetCurrentSeason();
				Constants.RankSeason nextSeason = Constants.GetNextSeason();

				if (null != currentSeason && currentSeason.isActive)
				{
					// During an active season, one notification is scheduled for its end.
					// Otherwise, notifications are scheduled before and at the start of the next
					// season.
					long seasonTimeLeft = (long)(currentSeason.endsOnDT - TimeHelper.nowDT).TotalMilliseconds;

					DeviceHelper.LocalNotificationParams seasonEndNotify = new DeviceHelper.LocalNotificationParams(
						(int)(seasonTimeLeft / 1000),
						GetNotificationText("SEASON_ENDED_TITLE"),
						string.Format(GetNotificationText("SEASON_ENDED_TEXT"), currentSeason.title));

					DeviceHelper.SetLocalNotification(seasonEndNotify);				
				}
				else if (null != nextSeason)
				{
					TimeSpan tsNextSeason = nextSeason.startsOnDT - TimeHelper.nowDT;
					double hrs = tsNextSeason.TotalHours;
					int notifyTime1 = Constants.GameGlobals.preSeasonNotify1;	// hours
					int notifyTime2 = Constants.GameGlobals.preSeasonNotify2;	// hours

					// Notifications are scheduled only when the season starts later than the lead
					// time.
					if (hrs > 0 && hrs > notifyTime1)
					{
						// Subtracts the lead time in seconds from the seconds left. For example,
						// 50 hours left with a 24-hour lead time gives 180000 - 86400 = 93600
						// seconds.
						int seasonStartsNotify1 = (int)(tsNextSeason.TotalMilliseconds / 1000) - ((notifyTime1 * 60) * 60);

						DeviceHelper.LocalNotificationParams seasonStartNotify1 = new DeviceHelper.LocalNotificationParams(
							seasonStartsNotify1,
							GetNotificationText("SEASON_STARTS_TITLE"),
							string.Format(GetNotificationText("SEASON_STARTS_TEXT"), notifyTime1));

						DeviceHelper.SetLocalNotification(seasonStartNotify1);
					}

					if (hrs > 0 && hrs > notifyTime2)
					{
						int seasonStartsNotify2 = (int)(tsNextSeason.TotalMilliseconds / 1000) - ((notifyTime2 * 60) * 60);

						DeviceHelper.LocalNotificationParams seasonStartNotify2 = new DeviceHelper.LocalNotificationParams(
							seasonStartsNotify2,
							GetNotificationText("SEASON_STARTS_TITLE"),
							string.Format(GetNotificationText("SEASON_STARTS_TEXT"), notifyTime2));

						DeviceHelper.SetLocalNotification(seasonStartNotify2);
					}

					// The start notification is scheduled whenever the next season is still in the
					// future.
					if (tsNextSeason.TotalMilliseconds > 0)
					{
						DeviceHelper.LocalNotificationParams seasonStartNotify = new DeviceHelper.LocalNotificationParams(
							(int)(tsNextSeason.TotalMilliseconds / 1000),
							GetNotificationText("SEASON_STARTED_TITLE"),
							string.Format(GetNotificationText("SEASON_STARTED_TEXT"), nextSeason.title));

						DeviceHelper.SetLocalNotification(seasonStartNotify);
					}
				}
			}

			if (this._ready)
			{
				// Schedules one loot notification if any of gacha key ids 0, 1 or 2 is held.
				if (Constants.HaveGachaKeyFor(0) || Constants.HaveGachaKeyFor(1) || Constants.HaveGachaKeyFor(2))
				{
					DeviceHelper.LocalNotificationParams lootcaseNotify = new DeviceHelper.LocalNotificationParams(
						Constants.GameGlobals.lootcaseNotifyTime,
						GetNotificationText("LOOT_AVAILABLE_TITLE"),
						GetNotificationText("LOOT_AVAILABLE_TEXT"));

					DeviceHelper.SetLocalNotification(lootcaseNotify);
				}
			}

			// Check if in clan and clan event is ongoing.
			if (this._ready && playerLevel >= Constants.GameGlobals.clanDefaultMinLevel && this.clanEffortEndDate > 0 && this.inClan)
			{
				// Same milliseconds-to-seconds conversion as for the black market.
				long clanEventTimeLeft = this.clanEffortEndDate - TimeHelper.now;

				DeviceHelper.LocalNotificationParams seasonEndNotify = new DeviceHelper.LocalNotificationParams(
					(int)(clanEventTimeLeft / 1000),
					GetNotificationText("CLAN_EVENT_ENDED_TITLE"),
					GetNotificationText("CLAN_EVENT_ENDED_TEXT"));

				DeviceHelper.SetLocalNotification(seasonEndNotify);
			}
		}
	}

	/// <summary>
	/// Pausing also sends any pending gadget consumption.
	/// </summary>
	protected void OnApplicationPause(bool pause)
	{
		this.SubmitConsumedInventory();
	}

	/// <summary>
	/// Sends pending consumption and then leaves any party. The result of leaving is ignored.
	/// </summary>
	protected void OnApplicationQuit()
	{
		this.SubmitConsumedInventory();

		if (null != this.Party)
		{
			this.Party.LeaveParty((success) => { });
		}
	}
	#endregion

	#region Item Logic

	/// <summary>
	/// Needs an equipped rifle. LinkInventory and EquipRifle call it only after one has been set.
	/// </summary>
	private void UpdateRifle()
	{
		this.equippedRifle.rifle.UpdateStats();
	}

	/// <summary>
	/// Copies the equipped bag's values into upgradedBag through a ref parameter, so it needs an
	/// equipped bag.
	/// </summary>
	private void UpdateBag()
	{
		this.equippedBag.ApplyValuesToBag(ref this.upgradedBag);
	}
	#endregion

	#region TutorialGates

	/// <summary>
	/// The local copy is also passed to the tutorial manager.
	/// </summary>
	private void LoadClearedTutorials(DataSection ds)
	{
		ds.Get("clearedB", out this.clearedTutorialGates, 0);
		Tutorial.TutorialManager.clearedTutorialGates = this.clearedTutorialGates;
	}

	#endregion

	#region Misc

	/// <summary>
	/// Moves masterVolume toward the target by 3 per second of frame time. For example, at 60
	/// frames per second a step is 0.05, so going from 0 to 1 takes about 20 frames.
	/// </summary>
	IEnumerator RampMasterVolume(float target)
	{
		while (true)
		{
			float step = 3f * Time.deltaTime;
			float diff = target - masterVolume;
			// The test uses the signed difference, so a target below the current volume meets it
			// at once and the volume is set directly.
			if (diff <= Mathf.Abs(step))
			{
				break;
			}

			if (0f < diff)
			{
				masterVolume += step;
			}
			else
			{
				masterVolume -= step;
			}

			yield return null;
		}
		masterVolume = target;
		yield break;
	}

	#endregion

	#region UserReviewRequests
	/// <summary>
	/// Holds review request messages, filled by LoadMessage for category "re". RequestReview is
	/// true while any are held.
	/// </summary>
	private readonly Dictionary<int, Message> _reviewMessages = new Dictionary<int, Message>();
	private int _reviewRequests = 0;

    /// <summary>
    /// Stores the number of earlier requests from the reviews section, or 0 when it is missing.
    /// </summary>
    private void LoadUserReviewSection(DataSection ds)
    {
        ds.Get("requests", out this._reviewRequests, 0);
    }

    public bool RequestReview
    {
        get
        {
            return 0 < this._reviewMessages.Count;
        }
    }

    /// <summary>
    /// Deletes every stored review message on the server and clears them locally. It then reports
    /// the answer and, when the player agreed, opens the store link from the text bible.
    /// </summary>
    public void OnAcknowledgedReviewRequest(bool agreed)
    {
        foreach (var msg in this._reviewMessages)
        {
            Message message = msg.Value;
            this._userData.Execute(
                "delete message",
                json =>
                {
                    json.Name("messageId").Value(message.Id);
                },
                (error, recv, changes) =>
                {
                    if (null != error)
                    {
                        Brameren.Debug.LogError(error);
                    }
                });
        }
        this._reviewMessages.Clear();

        this._userData.Execute(
            "requested review",
            json =>
            {
                json.Name("agreed").Value(agreed ? 1 : 0);
            },
            (error, recv, changes) =>
            {
                if (null != error)
                {
                    Brameren.Debug.LogError(error);
                }
            });

        // Adds one to the stored count so that this answer is included.
        MetaAnalytics.OnUserReviewRequested(agreed, this._reviewRequests+1); // +1 for this acknowledgment

        if (agreed)
        {
            // The link is looked up by text key in the text bible and opened with
            // Application.OpenURL.
            var appstoreUrlIos = string.Empty;
			appstoreUrlIos = "CLIENT_UPGRADE_URL_ANDROID";
            string url = TextBible.instance.GetText("general_text", appstoreUrlIos);
            Application.OpenURL(url);
        }
    }

    /// <summary>
    /// cb runs whatever the result of the request.
    /// </summary>
    public void DevClearUserReview(Action cb)
    {
        this._userData.Execute(
            "dev clear review",
            json =>
            {
            },
            (error, recv, changes) =>
            {
                if (null != cb)
                {
                    cb();
                }
            });
    }
    #endregion
}
