/*
 * Builds a serializable snapshot of one match participant: its identity, its loadout and combat
 * stats derived from level. GetLocalPersona fills the snapshot from the PlayerProfile singleton.
 * Write emits it as short JSON keys. Either Read overload fills it back, from a string dictionary
 * or from a flat list of parsed nodes. Both readers rebuild gearMods from keys beginning with
 * "mid", and call SetBot only after all input is consumed, so botDef can depend on both "ai" and
 * "role". SetDevName uses the result to relabel a scene object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct MatchPersona
{
    /// <summary>
    /// Reads everything from PlayerProfile.instance. The role picks which avatar, gear, gadget list
    /// and bag stats are copied. The index defaults to -1 when the caller does not pass one.
    /// </summary>
    public static MatchPersona GetLocalPersona(GameRole role, int index = -1)
    {
        PlayerProfile playerProfile = PlayerProfile.instance;
        MatchPersona persona;
        persona = default(MatchPersona);
        persona.name = playerProfile.nick;
        // When the player is not in a clan, all three clan fields become empty strings instead of
        // the profile's values.
        persona.clanID = !playerProfile.inClan ? string.Empty : playerProfile.clanID;
        persona.clanName = !playerProfile.inClan ? string.Empty : playerProfile.clanName;
        persona.clanTag = !playerProfile.inClan ? string.Empty : playerProfile.clanTagRaw;
        // _encodedTitle is what Write sends under "titl". The title property is filled separately
        // from the profile's styling and is never written.
        persona._encodedTitle = Constants.EncodeTitleStyling(playerProfile.currentTitle);
        persona.title = playerProfile.GetTitleStyling();
        persona.publicID = playerProfile.publicID;
        // Only thieves carry an avatar; any other role gets an empty avatarID.
        persona.avatarID = role != GameRole.Thief ? string.Empty : playerProfile.avatar.commodity.productID;
        persona.maskID = playerProfile.mask.commodity.productID;
        persona.index = index;
        persona.customers = playerProfile.customers;
        persona.rank = playerProfile.RankIndex;
        persona.xp = playerProfile.xp;
        // Level is computed from xp, and health, stamina and maxAdrenaline are computed from that
        // level, so these lines must stay in this order.
        persona.level = Constants.ComputePlayerLevel(playerProfile.xp);
        persona.health = Constants.GetHealthForPlayerLevel(persona.level);
        persona.stamina = Constants.GetStaminaForPlayerLevel(persona.level);
        persona.maxAdrenaline = Constants.GetMaxAdrenalineForPlayerLevel(persona.level);
        persona.role = role;

        // The bet is copied only when a TutorialManager exists, all gates are cleared and the
        // bookie_bets event is current. Otherwise it stays 0, and Write then omits "bet".
        if (Tutorial.TutorialManager.instance != null && Tutorial.TutorialManager.instance.AreAllGatesCleared()
            && Constants.IsCurrentEvent(Constants.EventTag.bookie_bets))
        {
            persona.bet = playerProfile.bookieBet;
        }

        DailyRewards.Boost validBoost;
        // Without a DailyReward object, damageBoost keeps its default of 0 and health and stamina
        // keep their level-based values.
        if (playerProfile.DailyReward != null)
        {
            validBoost = playerProfile.DailyReward.FindValidBoost(DailyRewards.BoostType.Damage);
            if (validBoost != null)
                persona.damageBoost = validBoost.Power;
            else
                persona.damageBoost = 0f;

            // GetBoost receives the level-based value and returns the value to use, so it must run
            // after health and stamina are first assigned.
            persona.health = playerProfile.DailyReward.GetBoost(DailyRewards.BoostType.Health, persona.health);
            persona.stamina = playerProfile.DailyReward.GetBoost(DailyRewards.BoostType.Stamina, persona.stamina);
        }

        int index2;
        int count;
        BagMod mod;
        int index3;
        int count2;
        RifleMod rifleMod;
        if (role == GameRole.Thief)
        {
            persona.gearID = playerProfile.equippedBag.bag.productID;
            // Null mod slots are skipped, so the list can be shorter than numMods and later mods
            // shift down. For example, slots 0 and 2 filled with slot 1 empty give two entries,
            // written as "mid0" and "mid1".
            persona.gearMods = new List<string>(playerProfile.equippedBag.numMods);

            for (index2 = 0, count = playerProfile.equippedBag.numMods; index2 < count; index2++)
            {
                mod = playerProfile.equippedBag.GetMod(index2);
                if (mod != null)
                    persona.gearMods.Add(mod.productID);
            }
        }
        else
        {
            // Any role other than Thief takes the rifle path.
            persona.gearID = playerProfile.equippedRifle.inventoryItem.commodity.productID;
            persona.gearMods = new List<string>(playerProfile.equippedRifle.numMods);

            for (index3 = 0, count2 = playerProfile.equippedRifle.numMods; index3 < count2; index3++)
            {
                rifleMod = playerProfile.equippedRifle.GetMod(index3);
                if (rifleMod != null)
                    persona.gearMods.Add(rifleMod.productID);
            }
        }
        // Index 0 to 2 are read directly, so the chosen list must hold at least three entries. An
        // empty slot yields an empty ID and a count of 0.
        List<InventoryItem> list = role != GameRole.Thief ? playerProfile._equippedSniperGadgets : playerProfile._equippedThiefGadgets;
        persona.gadgetID0 = list[0] == null ? string.Empty : list[0].commodity.productID;
        persona.gadgetID1 = list[1] == null ? string.Empty : list[1].commodity.productID;
        persona.gadgetID2 = list[2] == null ? string.Empty : list[2].commodity.productID;
        persona.gadgetCount0 = list[0] == null ? 0 : list[0].amount;
        persona.gadgetCount1 = list[1] == null ? 0 : list[1].amount;
        persona.gadgetCount2 = list[2] == null ? 0 : list[2].amount;
        // Only thieves get bag stats; for other roles these stay 0 but are still written.
        if (role == GameRole.Thief)
        {
            persona.moneyLeakRate = playerProfile.upgradedBag.dripRate;
            persona.bagToughness = playerProfile.upgradedBag.toughness;
            persona.stolenMoney = playerProfile.upgradedBag.capacity;
        }
        // cookie, ai and botDef are left at their defaults here.
        return persona;
    }

    /// <summary>
    /// Read accepts this from "uid", but Write never emits it.
    /// </summary>
    public string publicID;
    public string avatarID;
    public string maskID;
    public string gearID;
    public string gadgetID0;
    public string gadgetID1;
    public string gadgetID2;
    public string name;
    public string clanID;
    public string clanName;
    public string clanTag;
    /// <summary>
    /// Being a reference inside a struct, this list is shared by copies of the persona. Both Read
    /// methods replace it with a fresh list.
    /// </summary>
    public List<string> gearMods;
    /// <summary>
    /// GetLocalPersona never sets this. It round-trips through "kuki" and appears in ToString.
    /// </summary>
    public int cookie;
    /// <summary>
    /// Read accepts this from "idx", but Write never emits it.
    /// </summary>
    public int index;
    public int gadgetCount0;
    public int gadgetCount1;
    public int gadgetCount2;
    public int customers;
    public int rank;
    public int xp;
    public int level;
    public float moneyLeakRate;
    public float bagToughness;
    public int stolenMoney;
    public int health;
    public int stamina;
    public float maxAdrenaline;
    public float damageBoost;
    public GameRole role;
    public int bet;

    /// <summary>
    /// Written as 1 or 0; both readers treat any non-zero value as true.
    /// </summary>
    public bool ai;

    // Only set on AI personas.
    public Constants.BotDef botDef;

    /// <summary>
    /// These are the keys for the first 16 gear mods. Later positions are formatted as uppercase
    /// hex, so position 16 becomes "mid10", in line with "midA" through "midF" here.
    /// </summary>
    public static readonly string[] GEAR_MOD_KEYS = new string[] {
        "mid0", "mid1", "mid2", "mid3", "mid4", "mid5", "mid6", "mid7",
        "mid8", "mid9", "midA", "midB", "midC", "midD", "midE", "midF",
    };

    /// <summary>
    /// Set by GetLocalPersona, by decoding "titl" in either Read, or replaced with the bot id in
    /// SetBot.
    /// </summary>
    public string title { get; private set; }

    private string _encodedTitle;
    public override string ToString()
    {
        // For example, publicID "p1", cookie 7 and name "n" give "[p1:7 [n]]".
        return string.Format("[{0}:{1} [{2}]]", publicID, cookie, name);
    }

    public void Write(Brameren.Json json)
    {
        // "glvl" is always 0. Name and clan strings go through EscapedValue, while the other
        // strings are written as they are.
        json
            .Name("avtr").Value(    avatarID        )
            .Name("mask").Value(    maskID          )
            .Name("gear").Value(    gearID          )
            .Name("glvl").Value(    0               )
            .Name("gid0").Value(    gadgetID0       )
            .Name("gid1").Value(    gadgetID1       )
            .Name("gid2").Value(    gadgetID2       )
            .Name("name").EscapedValue(    name     )
            .Name("cid").EscapedValue(     clanID   )
            .Name("cln").EscapedValue(     clanName )
            .Name("clntg").EscapedValue(   clanTag  )
            .Name("titl").Value(    _encodedTitle   )
            .Name("kuki").Value(    cookie          )
            .Name("gdc0").Value(    gadgetCount0    )
            .Name("gdc1").Value(    gadgetCount1    )
            .Name("gdc2").Value(    gadgetCount2    )
            .Name("cust").Value(    customers       )
            .Name("rank").Value(    rank            )
            .Name("xp").Value(      xp              )
            .Name("lvl").Value(     level           )
            .Name("leak").Value(    moneyLeakRate   )
            .Name("tghns").Value(   bagToughness    )
            .Name("mony").Value(    stolenMoney     )
            .Name("heal").Value(    health          )
            .Name("stam").Value(    stamina         )
            .Name("adln").Value(    maxAdrenaline   )
            .Name("dmgb").Value(    damageBoost     )
            .Name("role").Value((int)role           )
            .Name("ai").Value(      ai ? 1 : 0      )
        ;
        // A zero or negative bet is left out entirely, so a reader keeps whatever bet it already
        // had.
        if (bet > 0)
            json.Name("bet").Value(bet);

        // gearMods must be non-null here; a persona made with default(MatchPersona) has no list.
        // Keys follow list position, not the original equipment slot.
        for (int i = 0, n = gearMods.Count; i < n; i++)
            json.Name( i < GEAR_MOD_KEYS.Length ? GEAR_MOD_KEYS[i] : String.Format("mid{0:X}", i) )
                .Value( gearMods[i] );

        // Emitted only when a bot definition was resolved; readers pass it back through SetBot.
        if (botDef != null)
            json.Name("aiDef").Value(botDef.id);
    }

    /// <summary>
    /// Lazily built once and shared by every instance. It turns each known key into a case number
    /// for the switch below.
    /// </summary>
    private static Dictionary<string, int> _readMap;
    public void Read(Dictionary<string, string> dictionary)
    {
        string aiDefName = null;
        // Discards any mods from an earlier read; 8 is only an initial capacity.
        gearMods = new List<string>(8);
        foreach (var kvp in dictionary)
        {
            int index;
            if (kvp.Key != null)
            {
                if (_readMap == null) _readMap = new Dictionary<string, int>(32) {
                    {"uid",     0}, {"avtr",    1}, {"mask",    2}, {"gear",    3},
                    {"gid0",    4}, {"gid1",    5}, {"gid2",    6}, {"name",    7},
                    {"cid",     8}, {"cln",     9}, {"clntg",  10}, {"titl",   11},
                    {"kuki",   12}, {"idx",    13}, {"gdc0",   14}, {"gdc1",   15},
                    {"gdc2",   16}, {"rank",   17}, {"cust",   18}, {"xp",     19},
                    {"lvl",    20}, {"leak",   21}, {"tghns",  22}, {"mony",   23},
                    {"heal",   24}, {"stam",   25}, {"adln",   26}, {"dmgb",   27},
                    {"role",   28}, {"bet",    29}, {"ai",     30}, {"aiDef",  31},
                };
                // A known key is handled by the switch, and its continue skips the "mid" check
                // below.
                if (_readMap.TryGetValue(kvp.Key, out index))
                {
                    switch (index)
                    {
                        case  0: publicID       = kvp.Value;                                      continue;
                        case  1: avatarID       = kvp.Value;                                      continue;
                        case  2: maskID         = kvp.Value;                                      continue;
                        case  3: gearID         = kvp.Value;                                      continue;
                        case  4: gadgetID0      = kvp.Value;                                      continue;
                        case  5: gadgetID1      = kvp.Value;                                      continue;
                        case  6: gadgetID2      = kvp.Value;                                      continue;
                        case  7:
                            name = kvp.Value;
                            continue;
                        case  8: clanID         = kvp.Value;                                      continue;
                        case  9: clanName       = kvp.Value;                                      continue;
                        case 10: clanTag        = kvp.Value;                                      continue;
                        case 11:
                            _encodedTitle = kvp.Value;
                            // Decoded right away so title always matches the encoded value just
                            // read.
                            title = Constants.DecodeTitleStyling(_encodedTitle); 
                            continue;
                        // int.Parse throws on text that is not a number. That stops the read with
                        // only the earlier pairs applied, and SetBot is not reached.
                        case 12: cookie         = int.Parse(kvp.Value);                           continue;
                        case 13: this.index     = int.Parse(kvp.Value);                           continue;
                        case 14: gadgetCount0   = int.Parse(kvp.Value);                           continue;
                        case 15: gadgetCount1   = int.Parse(kvp.Value);                           continue;
                        case 16: gadgetCount2   = int.Parse(kvp.Value);                           continue;
                        case 17: rank           = int.Parse(kvp.Value);                           continue;
                        case 18: customers      = int.Parse(kvp.Value);                           continue;
                        case 19: xp             = int.Parse(kvp.Value);                           continue;
                        case 20: level          = int.Parse(kvp.Value);                           continue;
                        case 21: moneyLeakRate  = float.Parse(kvp.Value);                         continue;
                        case 22: bagToughness   = float.Parse(kvp.Value);                         continue;
                        case 23: stolenMoney    = int.Parse(kvp.Value);                           continue;
                        case 24: health         = int.Parse(kvp.Value);                           continue;
                        case 25: stamina        = int.Parse(kvp.Value);                           continue;
                        case 26: maxAdrenaline  = float.Parse(kvp.Value);                         continue;
                        case 27: damageBoost    = float.Parse(kvp.Value);                         continue;
                        // Casting through byte keeps only the low 8 bits, so "257" becomes role 1.
                        case 28: role           = (GameRole)(byte)int.Parse(kvp.Value);           continue;
                        case 29: bet            = int.Parse(kvp.Value);                           continue;
                        case 30: ai             = 0 != int.Parse(kvp.Value);                      continue;
                        case 31: aiDefName      = kvp.Value;                                      continue;
                    }
                }
            }
            // Keys not in the map arrive here. "mid" keys are appended in the order the dictionary
            // enumerates them, and other keys are ignored.
            if (kvp.Key.StartsWith("mid"))
                gearMods.Add(kvp.Value);
        }
        // Deferred until every pair is read, so "ai" and "role" are both known no matter where
        // "aiDef" appeared.
        SetBot(aiDefName);
    }

    /// <summary>
    /// Expects key and value nodes in pairs, optionally separated by comma nodes. For example, with
    /// [key, value, comma, key, value]: i=0 reads the key and i=1 the value. The loop then moves to
    /// i=2, which is a comma and is skipped to i=3 for the key, with i=4 for its value.
    /// </summary>
    public void Read(List<Brameren.ParseNode> obj, ref string log)
    {
        string aiDefName = null;
        gearMods = new List<string>(8);
        for (int i = 0, count = obj.Count; i < count; i++)
        {
            // Skips one separator so i lands on the next key node.
            if (obj[i].token == Brameren.ParseToken.Comma)
                i++;

            string key;
            // The post-increment moves i onto the value node. Each continue then lets the loop's
            // own increment step past that value.
            switch (key = (string)obj[i++].value)
            {
                case "uid":         publicID        = (string)obj[i].value;                   continue;
                case "avtr":        avatarID        = (string)obj[i].value;                   continue;
                case "mask":        maskID          = (string)obj[i].value;                   continue;
                case "gear":        gearID          = (string)obj[i].value;                   continue;
                case "gid0":        gadgetID0       = (string)obj[i].value;                   continue;
                case "gid1":        gadgetID1       = (string)obj[i].value;                   continue;
                case "gid2":        gadgetID2       = (string)obj[i].value;                   continue;
                case "name":        name            = (string)obj[i].value;                   continue;
                case "cid":         clanID          = (string)obj[i].value;                   continue;
                case "cln":         clanName        = (string)obj[i].value;                   continue;
                case "clntg":       clanTag         = (string)obj[i].value;                   continue;
                case "titl":
                    _encodedTitle = (string)obj[i].value;
                    title = Constants.DecodeTitleStyling(_encodedTitle); 
                    continue;
                // Integer values arrive boxed as long, so they are unboxed as long before
                // narrowing to int.
                case "kuki":        cookie          = (int)(long)obj[i].value;                continue;
                case "idx":         index           = (int)(long)obj[i].value;                continue;
                case "gdc0":        gadgetCount0    = (int)(long)obj[i].value;                continue;
                case "gdc1":        gadgetCount1    = (int)(long)obj[i].value;                continue;
                case "gdc2":        gadgetCount2    = (int)(long)obj[i].value;                continue;
                case "rank":        rank            = (int)(long)obj[i].value;                continue;
                case "cust":        customers       = (int)(long)obj[i].value;                continue;
                case "xp":          xp              = (int)(long)obj[i].value;                continue;
                case "lvl":         level           = (int)(long)obj[i].value;                continue;
                case "leak":
                    // A number may arrive as a double or as a long, so both forms are accepted and
                    // converted to float.
                    moneyLeakRate = obj[i].value is double
                        ? (float)(double)obj[i].value
                        : (long)obj[i].value;
                    continue;
                case "tghns":
                    bagToughness= 
                        obj[i].value is double
                        ? (float)(double)obj[i].value
                        : (long)obj[i].value;
                    continue;
                case "mony":        stolenMoney     = (int)(long)obj[i].value;                continue;
                case "heal":        health          = (int)(long)obj[i].value;                continue;
                case "stam":        stamina         = (int)(long)obj[i].value;                continue;
                case "adln":
                    maxAdrenaline = obj[i].value is double
                        ? (float)(double)obj[i].value
                        : (long)obj[i].value;
                    continue;
                case "dmgb":
                    damageBoost = obj[i].value is double
                        ? (float)(double)obj[i].value
                        : (long)obj[i].value;
                    continue;
                // Same byte narrowing as the dictionary reader: a value of 257 becomes role 1.
                case "role":        role            = (GameRole)(byte)(long)obj[i].value;     continue;
                case "bet":         bet             = (int)(long)obj[i].value;                continue;
                case "ai":          ai              = 0L != (long)obj[i].value;               continue;
                case "aiDef":
                    {
                        Brameren.ParseNode node = obj[i];
                        aiDefName = (string)node.value;
                    }
                    continue;

                // Not a persona field; its value is handed back to the caller through the ref
                // parameter.
                case "log":         log             = (string)obj[i].value;                   continue;
            }
            // Any other unknown key has its value node skipped without effect.
            if (key.StartsWith("mid"))
                gearMods.Add((string)obj[i].value);
        }
        SetBot(aiDefName);
    }

    /// <summary>
    /// Does nothing unless ai is set. It resolves the bot definition by name from the table for the
    /// persona's role.
    /// </summary>
    private void SetBot(string aiDefName)
    {
        if (ai)
        {
            if (!string.IsNullOrEmpty(aiDefName))
            {
                // Only Thief and Sniper are looked up; any other role leaves botDef as it was.
                switch ((GameRole)role)
                {
                    case GameRole.Thief:
                        botDef = Constants.Thief.GetBotDef(aiDefName);
                        break;

                    case GameRole.Sniper:
                        botDef = Constants.Sniper.GetBotDef(aiDefName);
                        break;
                }
            }
            // Also reached when no "aiDef" key was read, because the lookup was then skipped.
            if (botDef == null)
            {
                Brameren.Debug.LogErrorf("AI Persona: could not find botdef '{0}' (role = {1})", aiDefName, (GameRole)role);
            }
            else
            {
                // With the profile's botDefsAsTitles flag on, the decoded title is replaced by the
                // bot id.
                if (PlayerProfile.instance.botDefsAsTitles)
                    title = botDef.id;
            }
        }
    }

    /// <summary>
    /// Appends the persona name, and the bot id when present, to the object's existing name. For
    /// example, an object named "Pawn" with name "n" becomes "Pawn[n]", or "Pawn:b1 [n]" when
    /// botDef.id is "b1".
    /// </summary>
    public void SetDevName(GameObject target)
    {
        string nameAndID;
        if (botDef == null)
            nameAndID = string.Format("{0}[{1}]", target.name, name);
        else
            nameAndID  = string.Format("{0}:{1} [{2}]", target.name, botDef.id, name);
        target.name = nameAndID;
    }
}
