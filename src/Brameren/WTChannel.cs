/*
 * Runs a two-party channel over a Dataset shared by two users: first a session handshake, then
 * transmissions sent as numbered chunks. CreateChannel finds or builds the Dataset under a name
 * both users derive the same way. OpenChannel subscribes to its changes and replays what it
 * already holds, and all outbound actions are Dataset.Execute commands. Incoming chunks are
 * buffered by number and delivered through the delegates when a change batch finishes, with
 * "trbegin" and "trend" markers raised as start and end events. In binary mode the streams carry
 * raw bytes, sent and received as base64.
 */
namespace Brameren {

	using System.IO;
	using System.Linq;
	using System.Collections.Generic;

	public class WTChannel : UnityEngine.MonoBehaviour {

		public const int version = 1;
		public bool ready = false;
		public MemoryStream outgoingStream = null;
		public MemoryStream incomingStream = null;
		public delegate void OnReady();
		public delegate void OnSessionData(bool ours, string data);
		public delegate void OnTransmissionStarted(bool ours);
		public delegate void OnTransmissionEnded(bool ours);
		public delegate void OnTransmissionData(bool ours, string data);
		public OnReady onReady = delegate() {};
		public OnSessionData onSessionData = delegate(bool ours, string data) {};
		public OnTransmissionStarted onTransmissionStarted = delegate(bool ours) {};
		public OnTransmissionEnded onTransmissionEnded = delegate(bool ours) {};
		public OnTransmissionData onTransmissionData = delegate(bool ours, string data) {};

		private Dataset dset = null;
		private bool sending = false;
		private bool newSession = false;
		private bool acceptSession = false;
		private int chunkIndex = 0;
		/// <summary>
		/// Scratch map that GetData reuses to sort chunks by number.
		/// </summary>
		private SortedDictionary<int, string> OrderedData =  new SortedDictionary<int, string>();
		/// <summary>
		/// Chunk data from the current change batch, keyed by chunk number so that delivery on
		/// Finish follows numeric order, not arrival order.
		/// </summary>
		private SortedDictionary<int, string> messageData = new SortedDictionary<int, string>();

		/// <summary>
		/// Returns null when no user id is known.
		/// </summary>
		public static WTChannel CreateChannel(ServerMessenger messenger, string targetUid, bool binary = false) {
			if (string.IsNullOrEmpty(myUid)) return null;

			// The smaller uid goes first, so both ends build the same name: for version 1 between
			// "bob" and "alice", either side gets "wt1-alice-bob".
			string dsetName = string.Format(
					"wt{0}-{1}-{2}", version, (myUid.CompareTo(targetUid) >= 0 ? targetUid : myUid), (myUid.CompareTo(targetUid) >= 0 ? myUid : targetUid));
			Dataset dset = null;
			UnityEngine.GameObject dg = UnityEngine.GameObject.Find(dsetName);
			if (dg == null) {
				dg = new UnityEngine.GameObject(dsetName);
				// The holder object survives scene loads, so later calls find it with
				// GameObject.Find and reuse its Dataset.
				UnityEngine.Object.DontDestroyOnLoad(dg);
				dset = dg.AddComponent<Dataset>();
				dset.model = "wtchannel";
				dset.uniqueId = dsetName;
				dset.messenger = messenger;
				dset.Init();
			} else {
				dset = dg.GetComponent<Dataset>();
			}
			
			// Every call adds a new WTChannel component, even when the object and Dataset already
			// exist.
			var gameObj = dg.AddComponent<WTChannel>();
			gameObj.dset = dset;
			if (binary) {
				gameObj.outgoingStream = new MemoryStream();
				gameObj.incomingStream = new MemoryStream();
			}
			return gameObj;
		}

		public void OpenChannel() {
			dset.Subscribe(OnDsetChange);
			// ready is set and onReady fires only in the completion callback of the open command.
			dset.Execute("brameren wtchannel open", (json) => {}, delegate(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) {
				ready = true;
				this.onReady.Invoke();
			});
			// Called right after subscribing, so data already in the Dataset goes through the same
			// delivery path as later changes.
			ReplayData();
		}

		public void CloseChannel() {
			dset.Unsubscribe(OnDsetChange);
			UnityEngine.Object.Destroy(this);
		}

		public void ResetChannel() {
			if (dset == null) return;
			dset.Execute("brameren wtchannel reset", (json) => {}, delegate {});
		}

		public void NewSession(string data) {
			newSession = true;
			Send(data);
		}

		/// <summary>
		/// Accepting needs an open session that is still handshaking and was started by the other
		/// user; otherwise it logs and returns.
		/// </summary>
		public void AcceptSession(string data) {
			if (GetLong("session") == 0) {
				UnityEngine.Debug.LogError("WTChannel: no open session to accept");
				return;
			}

			if (!IsHandshaking()) {
				UnityEngine.Debug.LogError("WTChannel: session already negotiated");
				return;
			}

			if (GetFrom() == myUid) {
				UnityEngine.Debug.LogError("WTChannel: cannot accept own sessions");
				return;
			}
			
			acceptSession = true;
			Send(data);
		}

		/// <summary>
		/// Needs a finished handshake and no open transmission addressed to us. Resetting
		/// chunkIndex makes the next Send start a new message.
		/// </summary>
		public void BeginTransmission() {
			if (IsHandshaking()) {
				UnityEngine.Debug.LogError("WTChannel: cannot begin transmission before the handshaking is over");
				return;
			}
			if (IsReceiving()) {
				UnityEngine.Debug.LogError("WTChannel: cannot begin transmission when in receiving state");
				return;
			}
			sending = true;
			chunkIndex = 0;
		}

		public void EndTransmission() {
			if (!IsSending()) {
				UnityEngine.Debug.LogError("WTChannel: cannot end transmission when not in sending state");
				return;
			}

			sending = false;
			dset.Execute("brameren wtchannel end", (json) => {}, delegate {});
		}

		/// <summary>
		/// Allowed while sending, or for the single send that a pending NewSession or AcceptSession
		/// needs. cb receives the refusal text or the command's error.
		/// </summary>
		public void Send(string data, System.Action<string> cb = null) {
			if (!IsSending() && !this.newSession && !this.acceptSession) {
				UnityEngine.Debug.LogError("WTChannel: cannot send data when not in sending state");
				if (cb != null) cb("WTChannel: cannot send data when not in sending state");
				return;
			}

			// In binary mode, the bytes written to outgoingStream up to Position replace data as
			// base64, and the stream is emptied for the next chunk.
			if (outgoingStream != null && outgoingStream.Position > 0) {
				byte[] remain = outgoingStream.GetBuffer();
				data = System.Convert.ToBase64String(remain, 0, (int)outgoingStream.Position);
				outgoingStream.Seek(0, SeekOrigin.Begin);
				outgoingStream.SetLength(0);
			}

			if (string.IsNullOrEmpty(data)) {
				if (cb != null) cb("WTChannel: no data to send; bailing out");
				return;
			}

			// The json builder reads these copies, because the completion callback clears the
			// fields once the command returns.
			bool newSession = this.newSession;
			bool acceptSession = this.acceptSession;
			// Only the first chunk after BeginTransmission is flagged newMessage; chunkIndex also
			// grows on handshake sends.
			bool newMessage = sending && chunkIndex == 0;
			chunkIndex++;
			dset.Execute("brameren wtchannel send",
				(json) => {
					if (newSession) {
						json.Name("newSession").Value(true);
					} else if (acceptSession) {
						json.Name("acceptSession").Value(GetLong("session"));
					} else if (newMessage) {
						json.Name("newMessage").Value(true);
					}
					json.Name("data").EscapedValue(data);
				}, (string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) => {
					this.newSession = false;
					this.acceptSession = false;
					if (cb != null) cb(error);
				});
		}

		/// <summary>
		/// True when the current session exists, was opened by another user and has no second
		/// participant yet.
		/// </summary>
		public bool ShouldAcceptSession() {
			long session = GetLong("session");
			if (session == 0) return false;
			// check if we should accept the session
			DataSection ds = dset.GetSection(string.Format("s_{0}", session));
			if (ds == null) return false;
			string uid1, uid2;
			if (!ds.Get("uid1", out uid1) || !ds.Get("uid2", out uid2)) return false;

			return uid1 != myUid && string.IsNullOrEmpty(uid2);
		}

		/// <summary>
		/// The handshake counts as ongoing until the section "s_&lt;id&gt;" exists with both uid1
		/// and uid2 filled; a session id of 0 also counts.
		/// </summary>
		public bool IsHandshaking() {
			long session = GetLong("session");
			if (session == 0) return true;
			DataSection ds = dset.GetSection(string.Format("s_{0}", session));
			if (ds == null) return true;
			string uid1, uid2;
			if (!ds.Get("uid1", out uid1) || !ds.Get("uid2", out uid2)) return true;

			return string.IsNullOrEmpty(uid1) || string.IsNullOrEmpty(uid2);
		}

		public bool IsInTransmission() {
			return GetLong("open") != 0;
		}

		public bool IsLastTransmissionFromUs() {
			return GetFrom() == myUid;
		}

		public string GetFrom() {
			return GetStr("from");
		}

		public string GetTo() {
			return GetStr("to");
		}

		/// <summary>
		/// Returns the stored chunk payloads ordered by numeric section id, without the trbegin and
		/// trend markers, or null when none exist. Each section id must parse as int.
		/// </summary>
		public string[] GetData() {
			if (OrderedData == null) {
				OrderedData = new SortedDictionary<int, string>();
			} else {
				OrderedData.Clear();
			}
			dset.EnumSections("p", delegate(DataSection ds) {
				string data;
				int num = int.Parse(ds.id);
				ds.Get("data", out data);
				if (data != "trbegin" && data != "trend") {
					OrderedData[num] = data;
				}
			});
			if (OrderedData.Count == 0) return null;
			string[] ret = new string[OrderedData.Count];
			OrderedData.Values.CopyTo(ret, 0);
			return ret;
		}

		/// <summary>
		/// Feeds each existing section as Added, then Modified, and ends with Finish. OnDsetChange
		/// acts only on Modified and Finish.
		/// </summary>
		public void ReplayData() {
			dset.EnumSections(null, delegate(DataSection ds) {
				OnDsetChange(SectionChange.Added, ds);
				OnDsetChange(SectionChange.Modified, ds);
			});
			OnDsetChange(SectionChange.Finish, null);
		}

		public bool IsSending() {
			return sending;
		}

		public bool IsReceiving() {
			string to = GetStr("to");
			return IsInTransmission() && to == myUid;
		}

		private static string myUid {
			get {
				return Dataset.userUniqueId;
			}
		}

		/// <summary>
		/// In binary mode the incoming stream is refilled with the decoded chunk and rewound before
		/// the delegate runs, so a handler reads from position 0; it is rewound again afterwards.
		/// </summary>
		private void OnData(bool session, bool mine, string data) {
			if (incomingStream != null) {
				byte[] bytes = System.Convert.FromBase64String(data);
				incomingStream.Seek(0, SeekOrigin.Begin);
				incomingStream.SetLength(0);
				incomingStream.Write(bytes, 0, bytes.Length);
				incomingStream.Seek(0, SeekOrigin.Begin);
			}
			if (session) {
				onSessionData.Invoke(mine, data);
			} else {
				onTransmissionData.Invoke(mine, data);
			}
			if (incomingStream != null) {
				incomingStream.Seek(0, SeekOrigin.Begin);
			}
		}

		private void OnDsetChange(SectionChange change, DataSection ds) {
			if (change == SectionChange.Modified) {
				// Chunk sections only buffer their data; delivery waits for Finish.
				if (ds.type == "p") {
					int num = int.Parse(ds.id);
					string data;
					if (ds.Get("data", out data)) {
						messageData[num] = data;
					}
				} else if (ds.type == "s") {
					string data, who;
					if (ds.Get("uid1", out who) && !string.IsNullOrEmpty(who)) {
						ds.Get("data1", out data);
						OnData(true, who == myUid, data);
					}
					if (ds.Get("uid2", out who) && !string.IsNullOrEmpty(who)) {
						ds.Get("data2", out data);
						OnData(true, who == myUid, data);
					}
				}
			} else if (change == SectionChange.Finish) {
				// end of transmission
				bool mine = GetStr("from") == myUid;
				// All chunks in one batch share the sender flag taken from the config "from"
				// field.
				foreach(var kv in messageData) {
					if (kv.Value == "trbegin") {
						onTransmissionStarted.Invoke(mine);
					} else if (kv.Value == "trend") {
						onTransmissionEnded.Invoke(mine);
					} else {
						OnData(false, mine, kv.Value);
					}
				}
				// Cleared after delivery so the next batch starts empty.
				messageData.Clear();
			}
		}

		/// <summary>
		/// Both readers look in the "config" section; a missing section leaves null or 0.
		/// </summary>
		private string GetStr(string key) {
			string ret = null;
			DataSection configSec = dset.GetSection("config");
			if (configSec != null) {
				configSec.Get(key, out ret);
			}
			return ret;
		}

		private long GetLong(string key) {
			long ret = 0;
			DataSection configSec = dset.GetSection("config");
			if (configSec != null) {
				configSec.Get(key, out ret);
			}
			return ret;
		}
	
	}

}
