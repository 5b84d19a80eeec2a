/*
 * Holds daily-login rewards and timed stat boosts parsed from DataSection key/value data. Update
 * reads the flag, the streak, the rotation and the reward lists grouped by day, plus the active
 * boost index and the level scale. UpdateBoostSection creates or refreshes one Boost per numeric
 * section id. Both paths share _boostScale and _boostDayIndex. A boost section read before Update
 * uses whatever scale is current, and the next Update re-applies the new scale to every stored
 * boost and re-selects TodaysBoost.
 */
using Brameren;
using UnityEngine;
using System;
using System.Collections.Generic;

public class DailyRewards
{
    public enum BoostType
    {
        None, Cash, XP, Health, Damage, Stamina, 
    }

    ////////////////////////////////////////////////////////////
    /// INTERNAL
    ///      
    #region Internal            
    public class Boost
    {
        public int DayIndex { get; private set; }

        public BoostType Type { get; private set; }

        public float Power { get; set; }

        public System.DateTime ExpiresOn { get; set; }

        public List<float> BoostLevels 
        { 
            get
            {
                return _powers;
            }
        }

        /// <summary>
        /// Raw integer levels from the data. _powers holds them divided by the scale. Example:
        /// scale 100 and stored 25 give 0.25.
        /// </summary>
        private readonly List<int> _scaledPowers = new List<int>(4);
        private readonly List<float> _powers = new List<float>(4);

        /// <summary>
        /// Missing keys fall back to zero or null. An unknown or missing stat makes the boost type
        /// None.
        /// </summary>
        public void Update(DataSection ds, float boostScale)
        {
            int dayIndex;
            ds.Get("dayIndex", out dayIndex, 0);
            DayIndex = dayIndex;

            long expiresOn;
            ds.Get("expiresOn", out  expiresOn, 0L);
            ExpiresOn = TimeHelper.UnixTimeStampToUTCTime(expiresOn);

            float power;
            ds.Get("power", out power, 0f);
            Power = power;

            string stat;
            ds.Get("stat", out stat, (string)null);
            Type = DailyRewards.StringToBoostType(stat);

            _scaledPowers.Clear();
            ds.Get("scaledPowers", _scaledPowers);

            ApplyBoostScale(boostScale);
        }

        /// <summary>
        /// The test is strict, so a boost is already invalid at the exact moment it expires.
        /// </summary>
        public bool IsValid(DateTime wrt)
        {
            return ExpiresOn > wrt;
        }

        /// <summary>
        /// _powers is rebuilt from _scaledPowers each call, so applying a new scale never compounds
        /// an old one.
        /// </summary>
        public void ApplyBoostScale(float scale)
        {
            var descale = 1f / scale;
            _powers.Clear();
            for (int i = 0, count = _scaledPowers.Count; i < count; ++i)
            {
                _powers.Add(_scaledPowers[i] * descale);
            }
        }

        public int GetBoostedQuantity(int currentValue)
        {
            return DailyRewards.ComputeBoostedQuantity(currentValue, Power);
        }
    }

    #endregion

    ////////////////////////////////////////////////////////////
    /// PUBLIC API    
    ///  
    #region Public API    

    public Dictionary<int, List<Reward>> RotationRewards { get; private set; }

    public int LastRewardedDay { get; private set; }

    public int RotationTotalLength { get; private set; }

    public int LoginStreak { get; private set; }

    /// <summary>
    /// Any nonzero "flag" value reads as true.
    /// </summary>
    public bool Flagged
    {
        get
        {
            var flagged = _flagged;
            return flagged;
        }
        private set
        {
            _flagged = value;
        }
    }

    /// <summary>
    /// The three rw lists are parallel and rwIndices drives the count, so the other two must be at
    /// least as long or indexing throws. Example: indices [1,1,2] with items [a,b,c] give day 1
    /// [a,b] and day 2 [c].
    /// </summary>
    public void Update(DataSection ds)
    {
        int flagged;
        ds.Get("flag", out flagged, 0);
        Flagged = !(0 == flagged);

        int loginStreak;
        ds.Get("loginstreak", out loginStreak, 0);

        int today;
        ds.Get("today", out today, 0);

        int rotationLength;
        ds.Get("rotationLength", out rotationLength, 0);

        int rotationLastAwarded;
        ds.Get("rotationLastAwarded", out rotationLastAwarded, 0);

        List<int> weeks = new List<int>();
        List<string> solutionProductIDs = new List<string>();
        List<int> quantities = new List<int>();

        ds.Get("rwIndices", weeks);
        ds.Get("rwItems", solutionProductIDs);
        ds.Get("rwCounts", quantities);

        var rewardsForSolutionPlan = new Dictionary<int, List<Reward>>();

        for (var i = 0; i < weeks.Count; i++)
        {
            var dayID = weeks[i];
            var productID = solutionProductIDs[i];
            var quantity = quantities[i];

            if (!rewardsForSolutionPlan.ContainsKey(dayID))
            {
                rewardsForSolutionPlan[dayID] = new List<Reward>();
            }
            var rewardForDay = new Reward();
            rewardForDay.ProductID = productID;
            rewardForDay.Amount = quantity;

            rewardsForSolutionPlan[dayID].Add(rewardForDay);
        }

        LoginStreak = loginStreak;

        // A fresh dictionary replaces the old one, so days absent from this data disappear.
        RotationRewards = rewardsForSolutionPlan;

        RotationTotalLength = rotationLength;
        LastRewardedDay = rotationLastAwarded;

        int boostIndex;

        ds.Get("activeBoostIndex", out boostIndex, 0);
        _boostDayIndex = boostIndex;

        ds.Get("boost_level_scale", out _boostScale, 0f);

        // Every stored boost is rescaled. If several share the active day index, the last one
        // enumerated becomes TodaysBoost. If none match, the previous TodaysBoost is kept.
        foreach (var boost in _claimedBoosts)
        {
            boost.Value.ApplyBoostScale(_boostScale);
            if (boost.Value.DayIndex == _boostDayIndex)
            {
                if (TodaysBoost != boost.Value)
                {
                    TodaysBoost = boost.Value;
                }
            }
        }
    }

    /// <summary>
    /// Clears the local flag and writes 0 back into the section, so both stay in agreement.
    /// </summary>
    public void ClearFlag(DataSection ds)
    {
        Flagged = false;
        ds.Set("flag", 0L);
    }

    public bool CheckBoost(BoostType boostType)
    {
        return null != FindValidBoost(boostType);
    }

    /// <summary>
    /// Example: 100 with strength 0.25 gives 125. Mathf.RoundToInt rounds halves to even, so 10
    /// with 0.25 gives 12 rather than 13.
    /// </summary>
    public static int ComputeBoostedQuantity(int currentValue, float boostStrength)
    {
        return Mathf.RoundToInt(currentValue * (1f + boostStrength));
    }

    public int GetBoost(BoostType boostType, int currentValue)
    {
        var boost = FindValidBoost(boostType);
        if (boost != null)
        {
            currentValue = boost.GetBoostedQuantity(currentValue);
        }
        return currentValue;
    }

    /// <summary>
    /// Returns the first unexpired boost of the type in dictionary enumeration order, checked
    /// against the current time, or null. Expired entries stay stored but are ignored.
    /// </summary>
    public Boost FindValidBoost(BoostType boostType)
    {
        Boost result = null;
        var now = TimeHelper.nowDT;
        foreach (var boost in _claimedBoosts)
        {
            if (boostType == boost.Value.Type && boost.Value.IsValid(now))
            {
                result = boost.Value;
                break;
            }
        }
        return result;
    }

    public Boost TodaysBoost { get; private set; }

    public Dictionary<int, Boost> BoostSlots
    {
        get
        {
            return _claimedBoosts;
        }
    }

    /// <summary>
    /// The section id must parse as an integer, or int.Parse throws. An existing slot is updated in
    /// place, so references held elsewhere stay current.
    /// </summary>
    public void UpdateBoostSection(DataSection ds)
    {
        var slotID = int.Parse(ds.id);

        Boost boost;

        if (!_claimedBoosts.TryGetValue(slotID, out boost))
        {
            boost = new Boost();
            _claimedBoosts.Add(slotID, boost);
        }
        boost.Update(ds, _boostScale);

        if (boost.DayIndex == _boostDayIndex)
        {
            TodaysBoost = boost;
        }
    }

    #endregion

    ////////////////////////////////////////////////////////////
    /// PRIVATE       
    ///
    #region Private       
    private bool _flagged;

    private int _boostDayIndex;

    private float _boostScale;

    /// <summary>
    /// Keyed by slot id. The code here only ever adds entries.
    /// </summary>
    private readonly Dictionary<int, Boost> _claimedBoosts = new Dictionary<int, Boost>(2);

    /// <summary>
    /// Null or unrecognised strings map to None, and the match is case-sensitive.
    /// </summary>
    private static DailyRewards.BoostType StringToBoostType(string s)
    {
        BoostType result = BoostType.None;
        switch (s)
        {
            case "cash":
                result = BoostType.Cash;
                break;
            case "xp":
                result = BoostType.XP;
                break;
            case "health":
                result = BoostType.Health;
                break;
            case "damage":
                result = BoostType.Damage;
                break;
            case "stamina":
                result = BoostType.Stamina;
                break;
        }
        return result;
    }
    #endregion
}
