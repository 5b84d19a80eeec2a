/*
 * Describes one house ad loaded from a DataSection and decides whether it should be shown now. The
 * constructor copies the conditions and actions maps out of the section. Scalar settings are read
 * from the section again on each property access, through GetStr and GetLong. The active property
 * combines those settings with per-player state in the profile's "houseAds" section, where
 * MarkAsSeen counts views per id and MarkAsOpened records each id once. After MarkAsOpened the ad
 * no longer reports active.
 */
using UnityEngine;
using System.Collections.Generic;
using Brameren;
public class HouseAdDefinition {
    public DataSection ds;
    public int id;
    public Dictionary<string, string> conditions = new Dictionary<string, string>();
    public Dictionary<string, string> actions = new Dictionary<string, string>();
    public HouseAdDefinition(int id, DataSection ds) {
        this.ds = ds;
        this.id = id;
		ds.Get("conditions", conditions);
		ds.Get("actions", actions);
    }
    public int messageId { get { return (int)GetLong("messageId"); } }
    public string imageUrl { get { return GetStr("imageUrl"); } }
    /// <summary>
    /// Numeric settings fall back to 0 when the key is absent, so a missing activeFrom, activeTo or
    /// timesToShow means no bound.
    /// </summary>
    public long activeFrom { get { return GetLong("activeFrom"); } }
    public long activeTo { get { return GetLong("activeTo"); } }
    public int timesToShow { get { return (int)GetLong("timesToShow"); } }
    /// <summary>
    /// Reads this ad's view count from the profile's seen map, which is keyed by the id as a
    /// string; an id that has never been seen yields 0.
    /// </summary>
    public int timesSeen {
		get {
			var houseAdSection = PlayerProfile.instance.userData.GetSection("houseAds");
			var seen = new Dictionary<string, int>();
			houseAdSection.Get("seen", seen);
			int count = 0;
			seen.TryGetValue(id.ToString(), out count);
			return count;
		}
	}
    public bool opened {
		get {
			var houseAdSection = PlayerProfile.instance.userData.GetSection("houseAds");
			var opened = new List<int>();
			houseAdSection.Get("opened", opened);
			return opened.Contains(id);
		}
    }
    /// <summary>
    /// Checks run in order and the first failure returns false. Each level or custom value is an
    /// operator prefix, a range or a bare minimum. For level, "&gt;5" rejects levels 5 and below,
    /// "&lt;5" rejects 5 and above, "=5" needs exactly 5, "3-7" accepts 3 through 7 inclusive, and
    /// "10" needs at least 10. A number that fails to parse leaves n at 0.
    /// </summary>
    public bool active {
        get {
			if (opened) return false;
            if (GetLong("active") == 0) return false;
            if (activeFrom != 0 && activeFrom > Brameren.TimeHelper.now) return false;
            if (activeTo != 0 && activeTo < Brameren.TimeHelper.now) return false;
            // With timesToShow 3 and timesSeen 3 the ad is used up; a timesToShow of 0 or less
            // means no limit.
            if (timesToShow > 0 && timesSeen >= timesToShow) return false;
			int level = PlayerProfile.instance.Level;
			int rank = PlayerProfile.instance.DisplayRank;
			// Every entry in conditions must pass. A "none" key passes without checks, and any key
			// not handled here fails the whole ad.
			foreach (KeyValuePair<string,string> condition in conditions) {
				if (condition.Key == "level") {
					int n = 0; 
					if (condition.Value[0] == '>') {
						int.TryParse(condition.Value.Substring(1), out n);
						if (level <= n) return false;
					} else if (condition.Value[0] == '<') {
						int.TryParse(condition.Value.Substring(1), out n);
						if (level >= n) return false;
					} else if (condition.Value[0] == '=') {
						int.TryParse(condition.Value.Substring(1), out n);
						if (level != n) return false;
					} else if (condition.Value.Contains("-")) {
						string[] range = condition.Value.Split(new char[] { '-' });
						int start = 0; int end = 0;
						if (!int.TryParse(range[0], out start) || !int.TryParse(range[1], out end) || level < start || level > end) return false;
					} else {
						int.TryParse(condition.Value, out n);
						if (PlayerProfile.instance.Level < n) return false;
					}
				} else if (condition.Key == "custom") {
					int n = 0; 
					if (condition.Value[0] == '>') {
						int.TryParse(condition.Value.Substring(1), out n);
						if (rank <= n) return false;
					} else if (condition.Value[0] == '<') {
						int.TryParse(condition.Value.Substring(1), out n);
						if (rank >= n) return false;
					} else if (condition.Value[0] == '=') {
						int.TryParse(condition.Value.Substring(1), out n);
						if (rank != n) return false;
					} else if (condition.Value.Contains("-")) {
						string[] range = condition.Value.Split(new char[] { '-' });
						int start = 0; int end = 0;
						if (!int.TryParse(range[0], out start) || !int.TryParse(range[1], out end) || rank < start || rank > end) return false;
					} else {
						int.TryParse(condition.Value, out n);
						if (rank < n) return false;
					}
				} else if (condition.Key == "purchases") {
					// Passes only when the player has at least one recorded purchase.
					if (PlayerProfile.instance.IAPHistoryEntries == null || PlayerProfile.instance.IAPHistoryEntries.Count == 0) return false;
				} else if (condition.Key == "abtest") {
					// The value is a test name, optionally followed by a dot and a variant:
					// "intro.b" needs test intro set to b, while "intro" only needs the test to
					// exist.
					string[] range = condition.Value.Split(new char[] { '.' });
					if (!PlayerProfile.instance.userData.messenger.abTests.ContainsKey(range[0])) return false;
					if (range.Length == 2 && PlayerProfile.instance.userData.messenger.abTests[range[0]] != range[1]) return false;
				} else if (condition.Key == "none") {
				} else return false;
			}
			foreach (KeyValuePair<string,string> action in actions) {
				if (action.Key == "gacha") {
				}
			}
			{
				// A non-empty schedule string is parsed on every check, and the parsed schedule
				// must itself be active.
				string schedule = GetStr("schedule");
				if (!string.IsNullOrEmpty(schedule)) {
					ScheduleDef sched = ScheduleDef.CreateFromString(schedule);
					if (!sched.active) return false;
				}
			}
            return true;
        }
    }

    /// <summary>
    /// GetStr passes null and GetLong passes 0 as the fallback for a missing key.
    /// </summary>
    private string GetStr(string key) {
        string value = null;
		ds.Get(key, out value, null);
        return value;
    }

    private long GetLong(string key) {
        long value = 0;
		ds.Get(key, out value, 0L);
        return value;
    }
    /// <summary>
    /// Writes timesSeen plus one back into the seen map. timesSeen rereads the stored section, so a
    /// stored 2 becomes 3.
    /// </summary>
    public void MarkAsSeen() {
		var houseAdSection = PlayerProfile.instance.userData.GetSection("houseAds");
		var seen = new Dictionary<string, int>();
		houseAdSection.Get("seen", seen);
		seen[id.ToString()] = timesSeen + 1;
		houseAdSection.Set("seen", seen);
    }
    /// <summary>
    /// Adds the id only when it is absent, so repeated calls keep a single entry and write nothing.
    /// </summary>
    public void MarkAsOpened() {
		var houseAdSection = PlayerProfile.instance.userData.GetSection("houseAds");
		var opened = new List<int>();
		houseAdSection.Get("opened", opened);
		if (!opened.Contains(id)) {
			opened.Add(id);
			houseAdSection.Set("opened", opened);
		}
    }
}
