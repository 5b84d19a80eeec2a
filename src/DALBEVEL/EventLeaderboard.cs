/*
 * Builds event leaderboard rows from a server ranking table. Each show, button press or profile
 * change destroys the current rows and asks the profile for 50 rows of the bookie bet wins table
 * in the chosen view. The reply handler then stores parsed users by player ID and turns each
 * ranking row into an entry. The view is reset to focus on the player whenever the component is
 * enabled.
 */
using UnityEngine;
using System.Collections.Generic;

using Brameren;

namespace DALBEVEL {
	public class EventLeaderboard : MonoBehaviour {
		public GameObjectsContainer entryContainer;
		public LeaderboardEntry entryPrefab;
		
		Dictionary<int, PlayerPublicProfile> _users;
		List<LeaderboardEntry> _entries;
		int _offset;
		PlayerProfile.RankingView _view;
		
		protected void OnEnable() {
			if (_users == null)
				_users = new Dictionary<int, PlayerPublicProfile>();
			if (_entries == null)
				_entries = new List<LeaderboardEntry>(64);
			PlayerProfile.profileChangeCallback += OnProfileChange;
			_view = PlayerProfile.RankingView.FocusUser;
		}
		
		protected void OnDisable() {
			PlayerProfile.profileChangeCallback -= OnProfileChange;
		}
		
		public void Show() {
			OnProfileChange(PlayerProfile.instance);
		}

		public void OnTop10Clicked() {
			_view = PlayerProfile.RankingView.Top;
			OnProfileChange(PlayerProfile.instance);
		}

		public void OnRefreshClicked() {
			_view = PlayerProfile.RankingView.FocusUser;
			OnProfileChange(PlayerProfile.instance);
		}
		
		/// <summary>
		/// Rows are destroyed before the request, so the list stays empty until the reply arrives,
		/// and it stays empty on error.
		/// </summary>
		void OnProfileChange(PlayerProfile pp) {
			for (int i = 0, j = _entries.Count; i < j; ++i)
				Destroy(_entries[i].gameObject);
			_entries.Clear();
			entryContainer.gameObject.SetActive(true);
			entryContainer.Clear();
			pp.RetrieveRankingTable("bookieBetWins", _view, 50, OnRankingTableRetrieved);
		}

		void OnRankingTableRetrieved(string error, Dictionary<string, ParseNode> response) {
			if (!string.IsNullOrEmpty(error)) {
				Brameren.Debug.LogErrorf("OnResultsRetrieved: {0}", error);
				return;
			}

			ParseNode pn;
			if (response.TryGetValue("offset", out pn)) {
				// The offset shifts the displayed ranks, so the first row is numbered offset plus
				// one. The value is read as a long and narrowed to int.
				_offset = (int)(long)pn.value;
			} else {
				_offset = 0;
			}

			if (response.TryGetValue("users", out pn) && (pn.token == ParseToken.Bracket)) {
				List<ParseNode> users = (List<ParseNode>)pn.value;
				for (int i = 0, j = users.Count; i < j; ++i) {
					ParseNode user = users[i];
					if (user.token == ParseToken.Brace) {
						PlayerPublicProfile pp = FriendUtil.ParseUser(users[i]);
						// Users without a nickname are not stored, so a ranking row naming them
						// is skipped in CreateEntry.
						if (!string.IsNullOrEmpty(pp.Nickname)) {
							_users[pp.PlayerID] = pp;
						}
					}
				}
			}

			if (response.TryGetValue("rankings", out pn) && (pn.token == ParseToken.Bracket)) {
				List<ParseNode> rankings = (List<ParseNode>)pn.value;
				for (int i = 0, j = 0, k = rankings.Count; i < k; ++i) {
					if (rankings[i].token == ParseToken.Brace) {
						CreateEntry(rankings[i]);
						++j;
					}
				}
			}
		}
		
		/// <summary>
		/// Reads a ranking row as alternating key and value nodes, where a Let key is followed by
		/// its value. Known keys step past the value with ++i, and unknown keys skip it the same
		/// way. Returns whether the row is the local player.
		/// </summary>
		bool CreateEntry(ParseNode node) {
			List<ParseNode> kvps = (List<ParseNode>)node.value;
			string pid = null;
			int score = 0;
			for (int i = 0, j = kvps.Count; i < j; ++i) {
				if (kvps[i].token == ParseToken.Let) {
					switch ((string)kvps[i].value) {
					case "id":
						pid = kvps[++i].value as string;
						continue;
					case "score":
						score = (int)(long)kvps[++i].value;
						continue;
					}
					++i;
				}
			}
			PlayerPublicProfile pp;
			int playerID;
			// Rows whose pid is missing or not numeric, or whose user was not parsed from the
			// "users" list, are skipped.
			if (!int.TryParse(pid, out playerID) || !_users.TryGetValue(playerID, out pp))
				return false;
			LeaderboardEntry e = GameObject.Instantiate(entryPrefab) as LeaderboardEntry;
			bool isFocused = pid == PlayerProfile.instance.publicID;
			// Rank is the offset plus one plus the rows already added, e.g. offset 20 with 3 rows
			// shown numbers this row 24.
			e.Init(_offset + 1 + _entries.Count, score, LeaderboardEntry.NumberType.Generic, pp, isFocused);
			_entries.Add(e);
			entryContainer.AttachChild(e.gameObject);
			return isFocused;
		}
	}
}
