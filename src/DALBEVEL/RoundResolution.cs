/*
 * Runs the end-of-round resolution that the sniper and thief result screens derive from.
 * PerformInvoke records the profile's xp, customers and cash, finds the local player in
 * GamePlayer.players, and then asks PlayerProfile.ResolveEoR to resolve the round with the private
 * OnServerResponse as callback. That callback parses the reply into a ServerResponse and builds
 * _roundData from the recorded values plus the returned deltas. It then reports the local player's
 * reward to analytics, queues level and rank notifications, and finally calls the abstract
 * OnServerResponse so the subclass can draw its results. While parsing, the reply also queues
 * bet-won and challenge notifications and hands the achievement data to Core.
 */
using Brameren;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
/// <summary>
/// Derived by the logic needed for sniper and thief resolution
/// </summary>
public abstract class RoundResolution : UiScreen
{
    public class BaseReward
    {
        /// <summary>
        /// id of player who's node this reward was resolved from
        /// </summary>
        public string playerId;
        /// <summary>
        /// index in the original list of players for which this reward was resolved
        /// </summary>
        public int index;
        /// <summary>
        /// xp result
        /// </summary>
        public int xpChange;
        /// <summary>
        /// customer result
        /// </summary>
        public int customerChange;
        /// <summary>
        /// rewards from gacha
        /// </summary>
        public Dictionary<Constants.Commodity, int> gachaRewards = new Dictionary<Constants.Commodity, int>();
    }

    /// <summary>
    /// Reward for one thief, read from one brace entry of the "thiefRewards" list by
    /// ReadThiefReward. Keys that are not its own fall through to ReadBaseReward.
    /// </summary>
    public class ThiefReward : BaseReward
    {
        /// <summary>
        /// Filled from the "cashStolen" key; stays 0 when the key is absent.
        /// </summary>
        public int cashStolen;
        /// <summary>
        /// Filled from the "cashAwarded" key; stays 0 when the key is absent.
        /// </summary>
        public int cashAwarded;
    }

    /// <summary>
    /// Reward for the sniper, read from the "sniperRewards" list by ReadSniperReward.
    /// </summary>
    public class SniperReward : BaseReward
    {
        /// <summary>
        /// Filled from the "thievesContained" key.
        /// </summary>
        public int thievesContained;
    }

    /// <summary>
    /// Typed form of the end-of-round reply, built by ProcessServerResponse. Each field keeps its
    /// default value (0, false or null) when its key is missing from the reply. The exception is
    /// thiefRewards, which starts as an empty list.
    /// </summary>
    protected class ServerResponse
    {
        public int totalStolen;
        public int youStole;
        public List<ThiefReward> thiefRewards = new List<ThiefReward>();
        public string piggyBankReward;
        public SniperReward sniperRewards;
        public int personalCash;
        public int personalRating;
        public int customerChange;
        public int xpChange;
        public bool noRankLoss;
        public int adBonusAmt;
        public float adBonusMult;
        public Dictionary<int, PlayerPublicProfile> eliteUsers;
        public int eliteTableSize;
        public int eliteTableOffset;
        public List<EliteRank> eliteRanks;
    }

    /// <summary>
    /// One row of the elite table. ProcessServerResponse keeps a row only when both its score and
    /// its playerID are non-zero.
    /// </summary>
    public struct EliteRank
    {
        public int playerID;
        public int score;
    };

    /// <summary>
    /// Snapshot handed to the subclasses. It pairs the values recorded before the round with the
    /// changes the server returned, so a screen can animate from the initial value to the initial
    /// value plus the change.
    /// </summary>
    public struct RoundData
    {
        public int initialXp;
        public int xpChange;
        public int initialCustomers;
        public int customerChange;
        public int initialCash;
        public int cashChange;
        public bool noRankLoss;
        public List<ThiefReward> thiefRewards;
        public SniperReward sniperRewards;
        public Dictionary<int, PlayerPublicProfile> eliteUsers;
        public int eliteTableSize;
        public int eliteTableOffset;
        public List<EliteRank> eliteRanks;
    }

    // data accessed by child resolution screens
    protected string _scenePlayed;
    /// <summary>
    /// Reference to GamePlayer.players, taken in InitialiseRoundData. The position of each entry is
    /// what the thief reward lookup counts against.
    /// </summary>
    protected IList<GamePlayer> _players;
    /// <summary>
    /// Stays null if no player is GamePlayerWho.You. In that case OnServerResponse skips all
    /// parsing, analytics and notifications.
    /// </summary>
    protected GamePlayer _you;
    protected int _youIndex;
    /// <summary>
    /// The three initial values are read from the profile before ResolveEoR is called. Reading them
    /// afterwards would make cashChange and the level and rank comparisons come out as zero change.
    /// </summary>
    protected int _initialXp;
    protected int _initialCustomers;
    protected int _initialCash;
    protected ServerResponse _response;
    protected RoundData _roundData;

    /// <summary>
    /// Popup used by coTeaseUnlockedCommodities to announce each newly unlocked commodity in turn.
    /// </summary>
    public GameObject teaser;
    public Text teaseTitle;
    public Text teaseItemText;
    public Image teaseImage;
    public Animator teaseAnimator;

    /// <summary>
    /// Called when the resolve call reports a non-empty error string.
    /// </summary>
    protected abstract void OnServerError(string error);

    /// <summary>
    /// Called last in the server callback, once _response and _roundData are filled and the
    /// notifications are queued.
    /// </summary>
    protected abstract void OnServerResponse();

    protected RoundResolution()
    {
    }

    private void InitialiseRoundData()
    {
        _players = GamePlayer.players;
    }

    /// <summary>
    /// InitialiseRoundData must run before the loop below, because the loop reads _players.
    /// ResolveRound must come last, because the callback relies on _you and the initial values.
    /// </summary>
    protected override void PerformInvoke()
    {
        // next initialise data we use in children
        InitialiseRoundData();

        PlayerProfile profile = PlayerProfile.instance;
        _initialXp = profile.xp;
        _initialCustomers = profile.customers;
        _initialCash = profile.cash;

        teaser.SetActive(false);
        for (int i = 0; i < _players.Count; i++)
        {
            // Only the first player marked You is taken; _youIndex records its position in
            // _players.
            if (_players[i].who == GamePlayerWho.You)
            {
                _you = _players[i];
                _youIndex = i;
                break;
            }
        }

        ResolveRound();
    }

    private void ResolveRound()
    {
        // The spinner shown here is hidden at the start of OnServerResponse.
        Core.instance._spinner.Show();
        PlayerProfile.instance.ResolveEoR(_players, OnServerResponse);
    }

    private void OnServerResponse(string error, IDictionary<string, ParseNode> response)
    {
        // The spinner is hidden before any error check, so it closes whether or not the call
        // succeeded.
        Core.instance._spinner.Hide();

        if (!string.IsNullOrEmpty(error))
        {
            // Reporting an error does not end the method. If _you was found, the response is still
            // parsed below.
            OnServerError(error);
        }

        if (this._you != null)
        {
            _response = ProcessServerResponse(response);

            // now set default _roundData for children to expand on
            this._roundData = new RoundData
            {
                initialXp = this._initialXp,
                xpChange = this._response.xpChange,
                initialCustomers = this._initialCustomers,
                customerChange = this._response.customerChange,
                initialCash = this._initialCash,
                cashChange = PlayerProfile.instance.cash - this._initialCash,  // this isn't modified on eor, but this is the simplest way to get change for eor display
                thiefRewards = this._response.thiefRewards,
                sniperRewards = this._response.sniperRewards,
                noRankLoss = this._response.noRankLoss,

                eliteRanks = this._response.eliteRanks,
                eliteTableOffset = this._response.eliteTableOffset,
                eliteTableSize = this._response.eliteTableSize,
                eliteUsers = this._response.eliteUsers
            };

            // Only the local player's own reward is reported to analytics. That means the whole
            // sniper reward for a sniper, or the matching thief entry for a thief.
            if (this._you.persona.role == GameRole.Sniper)
            {
                MetaAnalytics.OnClaimReward(_response.sniperRewards);
            }
            else if (this._you.persona.role == GameRole.Thief)
            {
                // thiefRewards holds one entry per thief, in player order. The local player's
                // entry is at the count of thieves that come before them. Example: with players
                // [Sniper, Thief, You as Thief, Thief], two players are skipped but only one is a
                // thief, so the index is 1.
                int yourThievesIndex = 0;
                for (int i = 0, count = _players.Count; i < count; ++i)
                {
                    var player = _players[i];
                    if (player.persona.role == GameRole.Thief)
                    {
                        if (player == this._you)
                        {
                            var thiefReward = _response.thiefRewards[yourThievesIndex];
                            MetaAnalytics.OnClaimReward(thiefReward);
                            // A mismatch between the player's public ID and the reward's playerId
                            // is only logged; the reward has already been reported by this point.
                            if (player.persona.publicID != thiefReward.playerId)
                            {
                                Brameren.Debug.LogErrorf("Thief ID mismatch {0}/{1}", player.persona.publicID, thiefReward.playerId);
                            }
                            break;
                        }

                        ++yourThievesIndex;
                    }
                }
            }

            // This runs after _roundData is set, because it reads the initial values and changes
            // from it.
            GenerateNotifications();

            OnServerResponse();
        }
    }

    /// <summary>
    /// Depends on _roundData, so it gives meaningful levels only after the server callback has
    /// filled it. Before that, both levels come from zero xp.
    /// </summary>
    public void TeaseUnlockedCommodities()
    {
        Core core = Core.instance;
        if (null == core)
        {
            return;
        }

        int oldLevel = Constants.ComputePlayerLevel(_roundData.initialXp);
        int newLevel = Constants.ComputePlayerLevel(_roundData.initialXp + _roundData.xpChange);

        StartCoroutine(coTeaseUnlockedCommodities(oldLevel, newLevel));
    }

    protected IEnumerator coTeaseUnlockedCommodities(int oldLevel, int newLevel)
    {
        teaser.SetActive(false);
        // Waits about 2.667 seconds before the first popup appears.
        yield return new WaitForSeconds(2.667f);

        List<Constants.Commodity> found = new List<Constants.Commodity>(20);
        foreach (var pair in Constants.Commodities)
        {
            // Selects commodities whose minRank is above the old level and at most the new level.
            // Example: going from level 3 to level 5 picks those with minRank 4 or 5. When the
            // level did not rise, nothing matches.
            if (pair.Value.minRank > oldLevel && pair.Value.minRank <= newLevel)
            {
                // The Contains check keeps a commodity from being shown twice if
                // Constants.Commodities lists it under more than one key.
                if (!found.Contains(pair.Value))
                {
                    found.Add(pair.Value);
                }
            }
        }

        foreach (var com in found)
        {
            // The title depends on the product type: bag, rifle, either gadget type, or mod for
            // everything else.
            if (com.productType == Constants.ProductType.Bag)
            {
                teaseTitle.text = TextBible.instance.GetText("eor_text", "tease_title_bag");
            }
            else if (com.productType == Constants.ProductType.Rifle)
            {
                teaseTitle.text = TextBible.instance.GetText("eor_text", "tease_title_rifle");
            }
            else if (com.productType == Constants.ProductType.SniperGadget || com.productType == Constants.ProductType.ThiefGadget)
            {
                teaseTitle.text = TextBible.instance.GetText("eor_text", "tease_title_gadget");
            }
            else
            {
                teaseTitle.text = TextBible.instance.GetText("eor_text", "tease_title_mod");
            }

            // The sprite arrives through a callback, so the image may change after the popup has
            // already become visible.
            Core.instance.LoadSprite(com.icon, (sname, sprite) => { teaseImage.sprite = sprite; });
            teaseItemText.text = com.humanReadableID;

            teaser.SetActive(true);
            teaseAnimator.SetTrigger("tease");

            // Each popup stays up for 2.33 seconds and is hidden before the next one is shown.
            yield return new WaitForSeconds(2.33f);
            teaser.SetActive(false);
        }
    }

    void GenerateNotifications()
    {
        Core core = Core.instance;
        if (null == core)
        {
            return;
        }

        int oldLevel = Constants.ComputePlayerLevel(_roundData.initialXp);
        int newLevel = Constants.ComputePlayerLevel(_roundData.initialXp + _roundData.xpChange);

        // Any change of level counts here, in either direction. Analytics is told about it even
        // when no chat notification follows.
        if (oldLevel != newLevel)
        {
            MetaAnalytics.OnLevelUp(oldLevel, newLevel);

            // does this level give a chat notification
            int min = Constants.GameGlobals.levelMinChangeChat;
            // A chat notification goes out when the new level is at least min and is either a
            // whole number of intervals above min or the last entry of PlayerLevels. Example: with
            // min 5 and interval 5, level 10 qualifies because (10-5)%5 == 0, while level 12
            // qualifies only if it is the last level.
            bool chat = (min <= newLevel && ((newLevel - min) % Constants.GameGlobals.levelIntervalChat == 0 || newLevel == Constants.PlayerLevels.Count - 1));
            if (chat)
            {
                NotificationData data = new NotificationData
                {
                    Icon = null,
                    ID = newLevel.ToString(),
                    Message = null,
                    Title = "Level Update",
                    Type = NotificationTypes.LevelChange,
                    TimeToShowSeconds = 3f
                };

                core._notifications.AddNotificationToQueue(data);
            }
        }

        // The rank comes from customer count rather than xp. It is compared by index, and the same
        // min and interval test is applied using the rank settings.
        int oldRank = Constants.ComputePlayerRankIndex(_roundData.initialCustomers);
        int newCustomers = _roundData.initialCustomers + _roundData.customerChange;
        int newRank = Constants.ComputePlayerRankIndex(newCustomers);

        if (oldRank != newRank)
        {
            // does this rank give a chat notification
            int min = Constants.GameGlobals.rankMinChangeChat;

            bool chat = (min <= newRank && ((newRank - min) % Constants.GameGlobals.rankIntervalChat == 0 || newRank == Constants.PlayerRanks.Count - 1));
            if (chat)
            {
                NotificationData data = new NotificationData
                {
                    Icon = null,
                    ID = Constants.TransformPlayerRank(newRank).ToString(),
                    Message = null,
                    Title = "Rank Update",
                    Type = NotificationTypes.RankChange,
                    TimeToShowSeconds = 3f
                };

                core._notifications.AddNotificationToQueue(data);
            }
        }
    }

    /// <summary>
    /// Queues a notification for each entry in three optional lists: "newChallenges",
    /// "stndChallenges" and "specChallenges". Each entry's text is looked up in its own TextBible
    /// section. When it returns, node holds the last list it looked up.
    /// </summary>
    public static void ResolveChallenges(IDictionary<string, ParseNode> response, out ParseNode node)
    {
        if (response.TryGetValue("newChallenges", out node))
        {
            var list = node.value as List<ParseNode>;
            // A key whose value is not a list makes the whole method return, so any later
            // challenge lists are not processed.
            if (list == null)
                return;

            MetaAnalytics.OnNotifiedChallenges(list);

            var count = list.Count;
            for (var i = 0; i < count; i++)
            {
                const NotificationTypes Type = NotificationTypes.ChallengeComplete;

                var item = list[i];
                // Daily entries are read with an as-string cast, while the other two lists use
                // ToString, so a non-string daily value becomes null before the text lookup.
                var text = item.value as string;

                text = TextBible.instance.GetText("challenge_daily_text", text);

                var data = new NotificationData()
                {
                    Icon = null,
                    ID = null,
                    Message = text,
                    Title = "Daily Challenge Complete",
                    Type = Type,
                    TimeToShowSeconds = 3f
                };

                Core.instance._notifications.AddNotificationToQueue(data);
            }
        }

        if (response.TryGetValue("stndChallenges", out node))
        {
            var list = node.value as List<ParseNode>;
            if (list == null)
                return;

            MetaAnalytics.OnNotifiedChallenges(list);

            var count = list.Count;
            for (var i = 0; i < count; i++)
            {
                const NotificationTypes Type = NotificationTypes.ChallengeComplete;

                var text = list[i].value.ToString();

                text = TextBible.instance.GetText("challenges_text", text);

                var data = new NotificationData()
                {
                    Icon = null,
                    ID = null,
                    Message = text,
                    Title = "Challenge Complete",
                    Type = Type,
                    TimeToShowSeconds = 3f
                };

                Core.instance._notifications.AddNotificationToQueue(data);
            }
        }

        if (response.TryGetValue("specChallenges", out node))
        {
            var list = node.value as List<ParseNode>;
            if (list == null)
                return;

            MetaAnalytics.OnNotifiedChallenges(list);

            var count = list.Count;
            for (var i = 0; i < count; i++)
            {
                const NotificationTypes Type = NotificationTypes.ChallengeComplete;

                var text = list[i].value.ToString();

                text = TextBible.instance.GetText("challenges_special_text", text);

                var data = new NotificationData()
                {
                    Icon = null,
                    ID = null,
                    Message = text,
                    Title = "Special Challenge Complete",
                    Type = Type,
                    TimeToShowSeconds = 3f
                };

                Core.instance._notifications.AddNotificationToQueue(data);
            }
        }
    }

    /// <summary>
    /// Each key is optional and read independently. Numbers go through Convert, so a boxed long or
    /// a numeric string both turn into an int. Besides filling the result, this method queues bet
    /// and challenge notifications and passes the reply to Core.ResolveAchievements, so it has side
    /// effects beyond parsing.
    /// </summary>
    private ServerResponse ProcessServerResponse(IDictionary<string, ParseNode> response)
    {
        var r = new ServerResponse();

        ParseNode node;
        if (response.TryGetValue("totalStolen", out node))
        {
            r.totalStolen = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("youStole", out node))
        {
            r.youStole = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("piggyBankReward", out node))
        {
            var v = node.value as string;
            //this is how the server will respond when im zero
            if (!string.IsNullOrEmpty(v) && "null" != v)
            {
                r.piggyBankReward = v;
            }
        }

        if (response.TryGetValue("betWon", out node))
        {
            var id = Convert.ToInt32(node.value);
            Constants.BetDef def;
            // No notification is queued when the bet ID is not found in Constants.
            if (Constants.FindBet(id, out def))
            {
                NotificationData ndata = new NotificationData()
                {
                    Icon = null,
                    ID = def.text,
                    Message = TextBible.instance.GetText("bookie_text", def.desc),
                    Title = "Bet Won",
                    Type = NotificationTypes.BetWon,
                    TimeToShowSeconds = 3f
                };
                Core.instance._notifications.AddNotificationToQueue(ndata);
            }
        }

        Core.instance.ResolveAchievements(response, out node);

        ResolveChallenges(response, out node);

        // major thief rewards
        if (response.TryGetValue("thiefRewards", out node))
        {
            var newThievesList = node.value as List<ParseNode>;
            if (newThievesList != null)
            {
                for (int i = 0; i < newThievesList.Count; ++i)
                {
                    var newThiefNode = newThievesList[i];
                    // Only brace (object) entries become rewards; other tokens in the list are
                    // skipped. The order of rewards therefore follows the order of objects the
                    // server sent.
                    if (newThiefNode.token == ParseToken.Brace)
                    {
                        var newThiefList = newThiefNode.value as List<ParseNode>;
                        var reward = new ThiefReward();
                        ReadThiefReward(reward, newThiefList);
                        r.thiefRewards.Add(reward);
                    }
                }
            }
        }

        // sniper rewards
        if (response.TryGetValue("sniperRewards", out node))
        {
            var nodeList = node.value as List<ParseNode>;
            // sniperRewards stays null unless the key holds a list.
            if (nodeList != null)
            {
                var reward = new SniperReward();
                r.sniperRewards = reward;
                ReadSniperReward(reward, nodeList);
            }
        }

        if (response.TryGetValue("personalCash", out node))
        {
            r.personalCash = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("personalRating", out node))
        {
            r.personalRating = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("customerChange", out node))
        {
            r.customerChange = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("xpChange", out node))
        {
            r.xpChange = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("noRankLoss", out node))
        {
            r.noRankLoss = Convert.ToBoolean(node.value);
        }

        if (response.TryGetValue("adBonusAmt", out node))
        {
            r.adBonusAmt = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("adBonusMult", out node))
        {
            r.adBonusMult = Convert.ToSingle(node.value);
        }

        if (response.TryGetValue("eliteUsers", out node))
        {
            // The dictionary is created whenever the key exists, even if its value is not a
            // bracket list. So present-but-empty gives an empty dictionary, and absent gives null.
            r.eliteUsers = new Dictionary<int, PlayerPublicProfile>(5);
            if (node.token == ParseToken.Bracket)
            {
                var nodeList = node.value as List<ParseNode>;
                int count = nodeList.Count;
                for (int i = 0; i < count; i++)
                {
                    var userNode = nodeList[i];
                    if (userNode.token == ParseToken.Brace)
                    {
                        var user = FriendUtil.ParseUser(userNode);
                        // Users with an empty nickname are left out. Dictionary.Add throws if two
                        // kept users share a PlayerID.
                        if (!string.IsNullOrEmpty(user.Nickname))
                        {
                            r.eliteUsers.Add(user.PlayerID, user);
                        }
                    }
                }
            }
        }

        if (response.TryGetValue("eliteTableSize", out node))
        {
            r.eliteTableSize = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("eliteTableOffset", out node))
        {
            r.eliteTableOffset = Convert.ToInt32(node.value);
        }

        if (response.TryGetValue("eliteRankings", out node))
        {
            r.eliteRanks = new List<EliteRank>(5);

            if (node.token == ParseToken.Bracket)
            {
                var list = node.value as IList<ParseNode>;
                var len = list.Count;

                for (int i = 0; i < len; ++i)
                {
                    var rankItem = new EliteRank();
                    var item = list[i];

                    if (item.token == ParseToken.Brace)
                    {
                        var itemList = item.value as IList<ParseNode>;

                        // Each rank object is read as a flat list of key/value pairs. A "score" or
                        // "id" key consumes itself and the node after it, and any other token is
                        // stepped over one at a time.
                        for (int j = 0; j < itemList.Count; )
                        {
                            var compoundItem = itemList[j];

                            if (compoundItem.token == ParseToken.Let && compoundItem.value as string == "score")
                            {
                                var scoreItem = itemList[j + 1];
                                rankItem.score = Convert.ToInt32(scoreItem.value);

                                j += 2;
                            }
                            else if (compoundItem.token == ParseToken.Let && compoundItem.value as string == "id")
                            {
                                var scoreItem = itemList[j + 1];
                                rankItem.playerID = Convert.ToInt32(scoreItem.value);

                                j += 2;
                            }
                            else
                            {
                                ++j;
                            }
                        }
                    }

                    // Entries missing either field, or with either field equal to 0, are dropped,
                    // so the list can be shorter than the table.
                    if (rankItem.score != 0 && rankItem.playerID != 0)
                    {
                        r.eliteRanks.Add(rankItem);
                    }
                }
            }
        }
        return r;
    }

    /// <summary>
    /// Handles the keys shared by both reward kinds and ignores any other key. Numbers are unboxed
    /// with (int)(long), so they must arrive boxed as long; any other boxed type makes the cast
    /// throw.
    /// </summary>
    private void ReadBaseReward(BaseReward reward, string token, object next)
    {
        switch (token)
        {
            case "playerId":
                reward.playerId = next as string;
                break;
            case "index":
                reward.index = (int)(long)next;
                break;
            case "customers":
                reward.customerChange = (int)(long)next;
                break;
            case "xp":
            // Both "xp" and "xpChange" fill the same field.
            case "xpChange":
                reward.xpChange = (int)(long)next;
                break;
            case "gacha":
                ReadGachaRewards(reward.gachaRewards, next as List<ParseNode>);
                break;
        }
    }

    private void ReadSniperReward(SniperReward reward, List<ParseNode> nodes)
    {
        var listLength = nodes.Count;
        // The list alternates a Let node holding a key with the node holding its value. A Let
        // advances i by two, and any other token advances it by one.
        for (int i = 0; i < listLength; )
        {
            var node = nodes[i];
            if (node.token == ParseToken.Let)
            {
                var letValue = node.value as string;
                var valueNode = nodes[i + 1];
                var value = valueNode.value;

                // Sniper-only keys are handled here; every other key goes on to ReadBaseReward.
                switch (letValue)
                {
                    case "thievesContained":
                        reward.thievesContained = (int)(long)value;
                        break;
                    default:
                        ReadBaseReward(reward, letValue, value);
                        break;
                }
                i += 2;
            }
            else
            {
                ++i;
            }
        }

    }

    private void ReadThiefReward(ThiefReward reward, List<ParseNode> nodes)
    {
        var listLength = nodes.Count;
        for (int i = 0; i < listLength; )
        {
            var node = nodes[i];
            if (node.token == ParseToken.Let)
            {
                var letValue = node.value as string;
                var valueNode = nodes[i + 1];
                var value = valueNode.value;

                // Thief-only keys are handled here; every other key goes on to ReadBaseReward.
                switch (letValue)
                {
                    case "cashStolen":
                        reward.cashStolen = (int)(long)value;
                        break;
                    case "cashAwarded":
                        reward.cashAwarded = (int)(long)value;
                        break;
                    default:
                        ReadBaseReward(reward, letValue, value);
                        break;
                }
                i += 2;
            }
            else
            {
                ++i;
            }
        }
    }

    /// <summary>
    /// Reads commodity-name/count pairs into the given dictionary, which adds to what it already
    /// holds.
    /// </summary>
    private void ReadGachaRewards(Dictionary<Constants.Commodity, int> gachaRewards, List<ParseNode> nodes)
    {
        if (nodes == null)
        {
            // No gacha node returned.
            return;
        }

        var listLength = nodes.Count;
        for (int i = 0; i < listLength; )
        {
            var node = nodes[i];
            if (node.token == ParseToken.Let)
            {
                var letValue = node.value as string;
                var gachaCommodity = Constants.FetchCommodity(letValue);

                // Unknown commodity names are skipped, but their value node is still consumed by
                // the i += 2 below. Dictionary.Add throws if the same commodity appears twice.
                if (gachaCommodity != null)
                {
                    var reward = (int)(long)nodes[i + 1].value;
                    gachaRewards.Add(gachaCommodity, reward);
                }

                i += 2;
            }
            else
            {
                ++i;
            }
        }
    }
}
}
