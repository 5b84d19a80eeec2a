/*
 * Tracks the local player's membership in one party through the dataset found under "party",
 * sending named commands ("join party", "leave party", "update equip", "leader started") and
 * mirroring member sections into Members. Each public action that sends a command first throws if
 * another action is pending, sets its own pending value, and clears it in the reply callback, so a
 * second call before the reply throws. JoinParty binds the dataset to the party ID and subscribes
 * OnPartySectionChange; later section changes add or remove members, load the profile (user count,
 * start code, innerID) and raise the events. Join and leave also send follow-up commands to the
 * player's clan dataset, carrying innerID from the last profile load.
 */
using System;
using System.Collections.Generic;
using Brameren;
using UnityEngine;
using DALBEVEL;

public class Party {
	
	public const string ACTIVITY_NONE = "";
	/// <summary>
	/// The join paths choose between these two activities by calling isPartyLeader for the local
	/// user.
	/// </summary>
	public const string ACTIVITY_LEADING_PARTY = "ACTIVITY_LEADING_PARTY";
	public const string ACTIVITY_IN_PARTY = "ACTIVITY_IN_PARTY";
	public const string ACTIVITY_THIEVING = "ACTIVITY_THIEVING";
	public const string ACTIVITY_SNIPING = "ACTIVITY_SNIPING";

	public delegate void JoinCallback(bool success);
	public delegate void LeftPartyCallback(bool success);
	public delegate void PartyStartedCallback(bool success);

	public enum PendingAction {
		None,
		StartGame,
		LeaveParty,
		UpdateEquipped,
		JoinParty,
	}

	/// <summary>
	/// Last persona sent to the server; UpdateEquipped compares against it, and while it is null no
	/// update is sent.
	/// </summary>
	private MatchPersona? oldPersona = null;

	/// <summary>
	/// Matched against a section's type, while ProfileSection is matched against a section's id.
	/// </summary>
	const string ClanMemberPrefix = "member";
	const string ProfileSection = "profile";
	/// <summary>
	/// Fetched in the constructor and used directly by every command, even before it reports ready.
	/// </summary>
	Brameren.Dataset _partyData;

	public Action<string, Dictionary<string, string>> OnMemberJoined;
	public Action<string> OnMemberLeft;
	public Action OnPartyUpdated;
	public Action OnStartReceived;

	public int UserCount;
	/// <summary>
	/// Keyed by user ID, holding each member's dataJSON fields; JoinParty replaces it with a fresh
	/// dictionary.
	/// </summary>
	public Dictionary<string, Dictionary<string, string>> Members = new Dictionary<string, Dictionary<string, string>>();

	/// <summary>
	/// Read from the profile section and sent in clan commands; until a profile loads it keeps its
	/// previous value, 0 at first.
	/// </summary>
	int innerID;
	/// <summary>
	/// Set by JoinParty before the reply arrives and cleared on a failed join or at the start of
	/// LeaveParty; inParty reads only this.
	/// </summary>
	public string partyID;

	/// <summary>
	/// Set by LeaveParty so that the local member's removal does not show the disconnected modal;
	/// cleared once that removal is handled.
	/// </summary>
	bool leftPartyOnPurpose;

	public Party() {
		_partyData = Meta.Instance.FindDataSet("party");
	}

	/// <summary>
	/// Returns null until the dataset is ready, so callers test for null instead of checking ready
	/// themselves.
	/// </summary>
	public Brameren.Dataset partyData {
		get {
			if (_partyData != null && _partyData.ready)
				return _partyData;
			return null;
		}
	}

	public bool inParty {
		get { return !string.IsNullOrEmpty(partyID); }
	}

	/// <summary>
	/// Compares userID with the creatorID of this party's entry in PlayerProfile.PartiesByID; false
	/// when not in a party or when that entry is absent.
	/// </summary>
	public bool isPartyLeader(string userID) {
		bool isLeader = false;
		if (!string.IsNullOrEmpty(partyID)) {
			PlayerProfile c = PlayerProfile.instance;
			if (c.PartiesByID.ContainsKey(partyID)) {
				isLeader = c.PartiesByID[partyID].creatorID == userID;
			}
		}

		return isLeader;
	}

	private PendingAction _pending = PendingAction.None;
	public PendingAction pendingAction {
		get { return _pending; }
	}

	/// <summary>
	/// Party is not a MonoBehaviour, so Unity never calls this; it detaches the handler JoinParty
	/// subscribed.
	/// </summary>
	public void OnDestroy() {
		_partyData.Unsubscribe(OnPartySectionChange);
	}

	/// <summary>
	/// Sends the local public ID as startCode; other members see a nonzero start in the profile and
	/// raise OnStartReceived, while the sender ignores its own code.
	/// </summary>
	public void StartGame(PartyStartedCallback callback) {
		if (!inParty)
			throw new Exception("StartGame: not in party");
		if (_pending != PendingAction.None)
			throw new Exception("StartGame: " + _pending);

		_pending = PendingAction.StartGame;
		_partyData.Execute(
			"leader started",
			(Json json) => {
				json.Name("startCode").Value(PlayerProfile.instance.PublicIdAsInt);
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) => {
				_pending = PendingAction.None;
				if (!string.IsNullOrEmpty(error)) {
					Brameren.Debug.LogError(error);
					callback(false);
				} else {
					callback(true);
				}
			}
		);
	}
	void EmptyDatasetSynced(string err) { }

	/// <summary>
	/// When not in a party this reports success at once without checking the pending action.
	/// </summary>
	public void LeaveParty(LeftPartyCallback callback) {
		if (inParty) {
			if (_pending != PendingAction.None)
				throw new Exception("LeaveParty: " + _pending);

			PlayerProfile pp = PlayerProfile.instance;
			pp.SetActivity(string.Empty);
			leftPartyOnPurpose = true;
			_pending = PendingAction.LeaveParty;
			string pID = partyID;

			// Cleared before sending, so inParty is false during the round trip; after an error
			// reply it stays empty and the dataset stays bound.
			partyID = string.Empty;

			_partyData.Execute(
				"leave party",
				(Json json) => {
					json.Name("userID").Value(PlayerProfile.instance.publicID);
				},
				(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) => {
					_pending = PendingAction.None;
					if (!string.IsNullOrEmpty(error)) {
						Brameren.Debug.LogError(error);
						callback(false);
					} else {
						// A successful leave unbinds the dataset by giving it empty ID and token.
						_partyData.SetIdAndToken(string.Empty, string.Empty, EmptyDatasetSynced);

						ParseNode alreadyLeft;
						bool abandoned = false;
						if (recv.TryGetValue("alreadyLeftParty", out alreadyLeft)) {
							// The value is unboxed as long before narrowing, so it must arrive as
							// a 64-bit integer; 1 skips the clan "left party" command and reports
							// success directly.
							abandoned = (int)(long)alreadyLeft.value == 1;
						}

						if (!abandoned)
							pp.clanData.Execute(
								"left party",
								(Json json) => {
									json.Name("innerID").Value(innerID);
								},
								(string err, Dictionary<string, ParseNode> rcv, List<Dataset.DataChange> chngs) => {
									// The result here depends only on the clan command's error.
									callback(string.IsNullOrEmpty(err));
								}
							);
						else
							callback(true);
					}
				}
			);
		} else {
			callback(true);
		}
	}

	/// <summary>
	/// Rebuilds the local persona and compares the three gadget IDs and counts with oldPersona;
	/// only a difference sends "update equip", and only then do the party and pending checks throw.
	/// </summary>
	public void UpdateEquipped() {
		MatchPersona currentPersona = MatchPersona.GetLocalPersona(Matchmaking.matchRole, -1);

		bool personaChanged = false;
		if (oldPersona != null) {
			if (oldPersona.Value.gadgetID0 == currentPersona.gadgetID0 &&
				oldPersona.Value.gadgetID1 == currentPersona.gadgetID1 &&
				oldPersona.Value.gadgetID2 == currentPersona.gadgetID2 &&
				oldPersona.Value.gadgetCount0 == currentPersona.gadgetCount0 &&
				oldPersona.Value.gadgetCount1 == currentPersona.gadgetCount1 &&
				oldPersona.Value.gadgetCount2 == currentPersona.gadgetCount2) {

			}
			 else {
				personaChanged = true;
			}
		}
		if (personaChanged) {
			if (!inParty)
				throw new Exception("UpdateEquipped: not in party");
			if (_pending != PendingAction.None)
				throw new Exception("UpdateEquipped: " + _pending);

			_pending = PendingAction.UpdateEquipped;
			// Stored before the reply, so a failed send is not repeated by the next call unless
			// the equipment changes again.
			oldPersona = currentPersona;
			_partyData.Execute(
				"update equip",
				(Json json) => {
					json.Name("userID").Value(PlayerProfile.instance.publicID);
					json.Name("dataJSON").BeginObject();
						currentPersona.Write(json);
						json.Name("uid").Value(PlayerProfile.instance.publicID);
					json.EndObject();
				},
				(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) => {
					_pending = PendingAction.None;
					if (!string.IsNullOrEmpty(error)) {
						Brameren.Debug.LogError(error);
					}
				}
			);
		}
	}

	public void JoinParty(string partyID, bool reset, MatchPersona persona, JoinCallback cb) {
		if (string.IsNullOrEmpty(partyID))
			throw new Exception("JoinParty: invalid party ID");
		if (inParty)
			throw new Exception("JoinParty: already in party");
		if (_pending != PendingAction.None)
			throw new Exception("JoinParty: " + _pending);

		Members = new Dictionary<string, Dictionary<string, string>>();

		// Unsubscribing first keeps the handler from being attached twice across repeated joins.
		_partyData.Unsubscribe(OnPartySectionChange);
		_partyData.SetIdAndToken(partyID, partyID, DatasetSynced);
		_partyData.Subscribe(OnPartySectionChange);

		// Set before the reply so inParty is already true while the join is pending.
		this.partyID = partyID;
		oldPersona = persona;
		_pending = PendingAction.JoinParty;
		_partyData.Execute(
			"join party",
			(Json json) => {
				json.Name("userID").Value(PlayerProfile.instance.publicID);
				json.Name("reset").Value(reset ? 1 : 0);
				json.Name("dataJSON").BeginObject();
					persona.Write(json);
					json.Name("uid").Value(PlayerProfile.instance.publicID);
				json.EndObject();
			},
			(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) => {
				_pending = PendingAction.None;

				// Success is decided by the error code inside recv; the transport error string is
				// only logged.
				string partyError = PlayerProfile.instance.GetErrorCode(recv, true);
				bool success = string.IsNullOrEmpty(partyError);

				if (!string.IsNullOrEmpty(error)) {
					Brameren.Debug.LogError(error);
				}

				if (!success) {
					// A failed join unbinds the dataset and clears partyID so a later JoinParty
					// passes its checks.
					_partyData.SetIdAndToken(string.Empty, string.Empty, EmptyDatasetSynced);
					this.partyID = string.Empty;
					cb(success);
				} else {
					ParseNode alreadyJoined;
					bool reconnect = false;
					if (recv.TryGetValue("alreadyInParty", out alreadyJoined)) {
						reconnect = (int)(long)alreadyJoined.value == 1;
					}

					// Reset sends "reset party", a fresh join sends "joined party", and a
					// reconnect (alreadyInParty = 1) sends no clan command; for example reset
					// false with alreadyInParty 1 sets the activity and calls cb(true).
					if (reset) {
						PlayerProfile.instance.clanData.Execute(
							"reset party",
							(Json json) => {
								json.Name("innerID").Value(innerID);
							},
							(string err, Dictionary<string, ParseNode> rcv, List<Dataset.DataChange> chngs) => {
								success &= string.IsNullOrEmpty(err);
								if (success) {
									PlayerProfile pp = PlayerProfile.instance;
									// The leader test relies on the cached PartiesByID entry;
									// without it the player is marked ACTIVITY_IN_PARTY.
									pp.SetActivity(pp.Party.isPartyLeader(pp.publicID) ? ACTIVITY_LEADING_PARTY : ACTIVITY_IN_PARTY);
								}

								cb(success);
							}
						);
					} else if (!reconnect) {
						PlayerProfile.instance.clanData.Execute(
							"joined party",
							(Json json) => {
								json.Name("innerID").Value(innerID);
							},
							(string err, Dictionary<string, ParseNode> rcv, List<Dataset.DataChange> chngs) => {
								success &= string.IsNullOrEmpty(err);
								if (success) {
									PlayerProfile pp = PlayerProfile.instance;
									pp.SetActivity(pp.Party.isPartyLeader(pp.publicID) ? ACTIVITY_LEADING_PARTY : ACTIVITY_IN_PARTY);
								}

								cb(success);
							}
						);
					} else {
						if (success) {
							PlayerProfile pp = PlayerProfile.instance;
							pp.SetActivity(pp.Party.isPartyLeader(pp.publicID) ? ACTIVITY_LEADING_PARTY : ACTIVITY_IN_PARTY);
						}

						cb(success);
					}
				}
			});
	}

	void DatasetSynced(string err) {
		if (!string.IsNullOrEmpty(err)) {
			Brameren.Debug.LogError(err);
		}
	}

	/// <summary>
	/// Created sections are ignored; members are added when their section is modified and removed
	/// when it is deleted.
	/// </summary>
	void OnPartySectionChange(SectionChange change, DataSection ds) {
		if (ds == null)
			return;

		if (change == SectionChange.Created) {

		} else if (change == SectionChange.Deleted) {
			if (ds.type == ClanMemberPrefix) {
				RemovePartyMember(ds);
			}
		} else if (change == SectionChange.Modified) {
			if (ds.type == ClanMemberPrefix) {
				AddPartyMember(ds);
			}

			if (ds.id == ProfileSection) {
				LoadPartyProfile(ds);
			}
		}
	}

	/// <summary>
	/// Inserts or overwrites the member, so OnMemberJoined fires on every modification of a known
	/// member too.
	/// </summary>
	void AddPartyMember(DataSection ds) {
		string userID;
		ds.Get("uid", out userID);
		if (string.IsNullOrEmpty(userID)) {
			Brameren.Debug.LogErrorf("AddPartyMember: userID is invalid");
			return;
		}

		Dictionary<string, string> memberData = new Dictionary<string, string>();
		ds.Get("dataJSON", memberData);

		if (Members.ContainsKey(userID))
			Members[userID] = memberData;
		else
			Members.Add(userID, memberData);

		if (OnMemberJoined != null)
			OnMemberJoined(userID, memberData);
	}

	/// <summary>
	/// OnMemberLeft fires even for a user not in Members; if the removed user is the local player
	/// without a LeaveParty call, a disconnected modal appears when Core exists.
	/// </summary>
	void RemovePartyMember(DataSection ds) {
		string userID;
		ds.Get("uid", out userID);
		if (string.IsNullOrEmpty(userID)) {
			Brameren.Debug.LogErrorf("RemovePartyMember: userID is invalid");
			return;
		}

		if (Members != null && Members.ContainsKey(userID))
			Members.Remove(userID);
		if (Members == null) {
			Brameren.Debug.LogError(" ******* Party Members is null");
		}

		if (OnMemberLeft != null)
			OnMemberLeft(userID);

		if (userID == PlayerProfile.instance.publicID) {
			if (!leftPartyOnPurpose) {
				if (DALBEVEL.Core.instance != null) {
					int id;
					var p = new ModalParams();
					p.Message = TextBible.instance.GetText("general_text", "PARTY_DISCONNECTED");
					p.Features = ModalFeature.Ok | ModalFeature.TitleError;
					DALBEVEL.Core.instance.ShowSmallModal(out id, p);
				}
			}
			leftPartyOnPurpose = false;
		}
	}

	void LoadPartyProfile(DataSection ds) {
		// Missing fields default to 0; a start code of 0 means no start, and a code equal to the
		// local ID is the leader's own.
		ds.Get("userCount", out UserCount, 0);
		int startCode;
		ds.Get("start", out startCode, 0);
		if (startCode != 0) {
			if (startCode != PlayerProfile.instance.PublicIdAsInt) {
				if (OnStartReceived != null)
					OnStartReceived();
			}
		}

		// OnPartyUpdated fires after innerID is refreshed, so handlers see the new value.
		ds.Get("innerID", out innerID);

		if (OnPartyUpdated != null)
			OnPartyUpdated();
	}
}
