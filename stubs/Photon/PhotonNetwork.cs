// Stand-in for Photon PUN's PhotonNetwork: the client's view of the network, here without a cloud.
// Connecting succeeds at once on this machine; a room is created or joined locally with the local
// player as its only member and master client; offline mode works as in PUN. PUN's callbacks
// (OnConnectedToMaster, OnJoinedRoom, ...) are called at once, by name, on the components of the
// GameObjects in SendMonoMessageTargets. RaiseEvent reaches the local OnEventCall listeners when the
// receivers include this client.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class PhotonNetwork
{
	public delegate void EventCallback(byte eventCode, object content, int senderId);

	/// <summary>Listeners for events raised with RaiseEvent.</summary>
	public static EventCallback OnEventCall;

	/// <summary>
	/// The GameObjects whose components get PUN's callbacks. When null, those of the active scene
	/// get them (PUN looks through every MonoBehaviour).
	/// </summary>
	public static HashSet<GameObject> SendMonoMessageTargets;

	/// <summary>Whether connecting (and leaving a room) goes on to the lobby rather than stopping on the master server.</summary>
	public static bool autoJoinLobby { get; set; } = true;

	/// <summary>Seconds in the background before the connection would drop; nothing drops here.</summary>
	public static float BackgroundTimeout { get; set; }

	/// <summary>Resends of a command before the connection would drop; nothing is resent here.</summary>
	public static int MaxResendsBeforeDisconnect { get; set; }

	static bool offline;
	static bool connected;
	static Room current;
	static int lastViewSubId;
	static bool queueRunning = true;
	static readonly List<object[]> heldEvents = new List<object[]>();
	static readonly PhotonPlayer localPlayer = new PhotonPlayer(-1);

	/// <summary>
	/// Offline mode: no connection; rooms are entered at once. Turning it on is refused while
	/// connected, and calls OnConnectedToMaster.
	/// </summary>
	public static bool offlineMode
	{
		get { return offline; }
		set
		{
			if (value == offline)
				return;
			if (connected)
			{
				Debug.LogError("PhotonNetwork: can't start offline mode while connected.");
				return;
			}
			offline = value;
			current = null;
			localPlayer.ID = value ? 1 : -1;
			if (value)
				SendMonoMessage("OnConnectedToMaster");
		}
	}

	public static bool inRoom
	{
		get { return current != null; }
	}

	public static Room room
	{
		get { return current; }
	}

	public static PhotonPlayer player
	{
		get { return localPlayer; }
	}

	/// <summary>In offline mode or in a room (where this client is the only member), this client is master.</summary>
	public static bool isMasterClient
	{
		get { return offline || current != null; }
	}

	public static PhotonPlayer masterClient
	{
		get { return isMasterClient ? localPlayer : null; }
	}

	/// <summary>The players in the room, or outside a room, this one alone: either way this one alone.</summary>
	public static PhotonPlayer[] playerList
	{
		get { return new PhotonPlayer[] { localPlayer }; }
	}

	/// <summary>The players in the room other than this one: none ever joins here.</summary>
	public static PhotonPlayer[] otherPlayers
	{
		get { return new PhotonPlayer[0]; }
	}

	/// <summary>While false, events that reach this client are held; they are delivered when it is set again.</summary>
	public static bool isMessageQueueRunning
	{
		get { return queueRunning; }
		set
		{
			queueRunning = value;
			while (queueRunning && heldEvents.Count > 0)
			{
				var e = heldEvents[0];
				heldEvents.RemoveAt(0);
				DeliverEvent((byte)e[0], e[1], (int)e[2]);
			}
		}
	}

	internal static PhotonPlayer FindPlayer(int id)
	{
		return isMasterClient && id == localPlayer.ID ? localPlayer : null;
	}

	internal static int AllocateViewID(int ownerId)
	{
		lastViewSubId = lastViewSubId % (PhotonView.MaxViewIds - 1) + 1;
		return ownerId * PhotonView.MaxViewIds + lastViewSubId;
	}

	/// <summary>
	/// Calls the callback called methodName, with args, on every component of the target
	/// GameObjects that has it.
	/// </summary>
	static void SendMonoMessage(string methodName, params object[] args)
	{
		var targets = new List<GameObject>();
		if (SendMonoMessageTargets != null)
			targets.AddRange(SendMonoMessageTargets);
		else
			targets.AddRange(SceneManager.GetActiveScene().GetRootGameObjects());
		foreach (var go in targets)
		{
			if (go == null || !go.activeInHierarchy)
				continue;
			var components = SendMonoMessageTargets != null ? go.GetComponents<MonoBehaviour>() : go.GetComponentsInChildren<MonoBehaviour>();
			foreach (var component in components)
			{
				if (component != null)
					PunCalls.Message(component, methodName, args);
			}
		}
	}

	// -------- connection --------

	/// <summary>Connects at once: OnConnectedToPhoton, then OnJoinedLobby or OnConnectedToMaster.</summary>
	public static bool ConnectUsingSettings(string gameVersion)
	{
		if (offline)
		{
			Debug.LogWarning("PhotonNetwork.ConnectUsingSettings: in offline mode; not connecting.");
			return false;
		}
		if (connected)
		{
			Debug.LogWarning("PhotonNetwork.ConnectUsingSettings: already connected.");
			return false;
		}
		connected = true;
		SendMonoMessage("OnConnectedToPhoton");
		OnMasterServer();
		return true;
	}

	static void OnMasterServer()
	{
		SendMonoMessage(autoJoinLobby ? "OnJoinedLobby" : "OnConnectedToMaster");
	}

	/// <summary>Leaves the room if in one (OnLeftRoom), ends offline mode or the connection, then OnDisconnectedFromPhoton.</summary>
	public static void Disconnect()
	{
		if (!offline && !connected)
			return;
		bool wasInRoom = current != null;
		current = null;
		offline = false;
		connected = false;
		localPlayer.ID = -1;
		if (wasInRoom)
			SendMonoMessage("OnLeftRoom");
		SendMonoMessage("OnDisconnectedFromPhoton");
	}

	/// <summary>Removes another player from the room; no other player is ever here, so there is nobody to remove.</summary>
	public static bool CloseConnection(PhotonPlayer kickPlayer)
	{
		return false;
	}

	// -------- rooms --------

	static bool CanEnterRoom()
	{
		if (current != null)
		{
			Debug.LogError("PhotonNetwork: can't enter a room while in one.");
			return false;
		}
		if (!offline && !connected)
		{
			Debug.LogError("PhotonNetwork: can't enter a room while not connected.");
			return false;
		}
		return true;
	}

	/// <summary>Makes a room on this machine and enters it as master client: OnCreatedRoom, OnJoinedRoom.</summary>
	static void EnterNewRoom(string roomName)
	{
		current = new Room(roomName);
		localPlayer.ID = 1;
		SendMonoMessage("OnCreatedRoom");
		SendMonoMessage("OnJoinedRoom");
	}

	public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
	{
		if (!CanEnterRoom())
			return false;
		EnterNewRoom(roomName);
		return true;
	}

	/// <summary>A room lives on this machine only while this client is in it, so this always creates one.</summary>
	public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
	{
		return CreateRoom(roomName, roomOptions, typedLobby);
	}

	/// <summary>Offline, enters a new room. Online, no other room exists here: OnPhotonJoinRoomFailed.</summary>
	public static bool JoinRoom(string roomName)
	{
		if (!CanEnterRoom())
			return false;
		if (offline)
			EnterNewRoom(roomName);
		else
			SendMonoMessage("OnPhotonJoinRoomFailed", (object)new object[] { (short)32758, "Game does not exist" });
		return true;
	}

	/// <summary>Offline, enters a new room. Online, no other room exists here: OnPhotonRandomJoinFailed.</summary>
	public static bool JoinRandomRoom()
	{
		if (!CanEnterRoom())
			return false;
		if (offline)
			EnterNewRoom("offline room");
		else
			SendMonoMessage("OnPhotonRandomJoinFailed", (object)new object[] { (short)32760, "No match found" });
		return true;
	}

	/// <summary>OnLeftRoom; online, the client is back on the master server (OnJoinedLobby or OnConnectedToMaster).</summary>
	public static bool LeaveRoom()
	{
		if (current == null)
		{
			Debug.LogWarning("PhotonNetwork.LeaveRoom: not in a room.");
			return false;
		}
		current = null;
		if (!offline)
			localPlayer.ID = -1;
		SendMonoMessage("OnLeftRoom");
		if (!offline)
			OnMasterServer();
		return true;
	}

	/// <summary>Merges the properties into the local player's.</summary>
	public static void SetPlayerCustomProperties(Hashtable customProperties)
	{
		foreach (var pair in customProperties)
			localPlayer.customProperties[pair.Key] = pair.Value;
	}

	// -------- events --------

	/// <summary>Sends an event to the room; this client gets it through OnEventCall when the receivers include it.</summary>
	public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
	{
		if (current == null)
		{
			Debug.LogWarning("PhotonNetwork.RaiseEvent: needs a room.");
			return false;
		}
		bool toThisClient;
		if (options.TargetActors != null)
			toThisClient = System.Array.IndexOf(options.TargetActors, localPlayer.ID) >= 0;
		else
			toThisClient = options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && isMasterClient);
		if (toThisClient)
		{
			if (queueRunning)
				DeliverEvent(eventCode, eventContent, localPlayer.ID);
			else
				heldEvents.Add(new object[] { eventCode, eventContent, localPlayer.ID });
		}
		return true;
	}

	static void DeliverEvent(byte eventCode, object content, int senderId)
	{
		if (OnEventCall != null)
			OnEventCall(eventCode, content, senderId);
	}

	// -------- objects --------

	/// <summary>Makes the prefab (from Resources) with a PhotonView owned by the local player.</summary>
	public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data = null)
	{
		if (current == null)
		{
			Debug.LogError("PhotonNetwork.Instantiate " + prefabName + ": the client should be in a room.");
			return null;
		}
		return Make(prefabName, position, rotation, localPlayer.ID, data);
	}

	/// <summary>Makes the prefab as an object of the room (owned by no player); master client only.</summary>
	public static GameObject InstantiateSceneObject(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data)
	{
		if (current == null || !isMasterClient)
		{
			Debug.LogError("PhotonNetwork.InstantiateSceneObject " + prefabName + ": only the master client in a room may.");
			return null;
		}
		return Make(prefabName, position, rotation, 0, data);
	}

	// The prefab gets its PhotonView before it is copied, so the copy's scripts find theirs when they
	// awake.
	static GameObject Make(string prefabName, Vector3 position, Quaternion rotation, int ownerId, object[] data)
	{
		GameObject prefab = Resources.Load<GameObject>(prefabName);
		if (prefab == null)
		{
			Debug.LogError("PhotonNetwork.Instantiate: no prefab " + prefabName + " in Resources.");
			return null;
		}
		if (prefab.GetComponent<PhotonView>() == null)
			prefab.AddComponent<PhotonView>();

		PhotonView.birth = new PhotonView.Birth { ownerId = ownerId, data = data };
		try
		{
			var go = (GameObject)Object.Instantiate(prefab, position, rotation);
			foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
				view.Settle();
			return go;
		}
		finally
		{
			PhotonView.birth = null;
		}
	}

	/// <summary>Destroys an object made by Instantiate.</summary>
	public static void Destroy(GameObject targetGo)
	{
		Object.Destroy(targetGo);
	}
}
