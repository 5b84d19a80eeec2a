// Stand-in for Photon PUN's PhotonView: gives a GameObject a network identity (viewID, owner,
// instantiation data) and calls its [PunRPC] methods by name. No other client exists here, so an
// RPC is called at once on this object when its targets include this client, and nowhere else.
using UnityEngine;

public class PhotonView : MonoBehaviour
{
	/// <summary>View IDs per player: the creator of view n is n / MaxViewIds (0 for the scene).</summary>
	internal const int MaxViewIds = 1000;

	/// <summary>What PhotonNetwork.Instantiate gives the views of the object it is making.</summary>
	internal sealed class Birth
	{
		internal int ownerId;
		internal object[] data;
	}

	internal static Birth birth;

	// Not saved with the object, so a copy of a prefab starts unsettled.
	[System.NonSerialized]
	bool settled;
	int id;
	int ownerId;
	object[] data;

	void Awake()
	{
		Settle();
	}

	/// <summary>
	/// A view made during PhotonNetwork.Instantiate takes a new ID, its owner and the data the first
	/// time it awakes or is asked, whichever is first (another component's Awake may ask first); any
	/// other view keeps what it has.
	/// </summary>
	internal void Settle()
	{
		if (settled)
			return;
		settled = true;
		if (birth != null)
		{
			ownerId = birth.ownerId;
			data = birth.data;
			id = PhotonNetwork.AllocateViewID(birth.ownerId);
		}
	}

	public int viewID
	{
		get { Settle(); return id; }
	}

	/// <summary>The data given to PhotonNetwork.Instantiate, or null.</summary>
	public object[] instantiationData
	{
		get { Settle(); return data; }
	}

	/// <summary>Made by the scene or by InstantiateSceneObject rather than by a player.</summary>
	public bool isSceneView
	{
		get { return viewID / MaxViewIds == 0; }
	}

	/// <summary>The player who controls this view, or null when no player in the room does.</summary>
	public PhotonPlayer owner
	{
		get { Settle(); return PhotonNetwork.FindPlayer(ownerId); }
	}

	/// <summary>Controlled here: owned by the local player, or owned by nobody present and this client is master.</summary>
	public bool isMine
	{
		get
		{
			Settle();
			return ownerId == PhotonNetwork.player.ID || (owner == null && PhotonNetwork.isMasterClient);
		}
	}

	public void TransferOwnership(int newOwnerId)
	{
		Settle();
		ownerId = newOwnerId;
	}

	public void RPC(string methodName, PhotonTargets target, params object[] parameters)
	{
		if (!InRoom(methodName))
			return;
		if (target == PhotonTargets.All)
			CallHere(methodName, parameters);
	}

	// The local player is the only one there is to target.
	public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
	{
		if (InRoom(methodName))
			CallHere(methodName, parameters);
	}

	static bool InRoom(string methodName)
	{
		if (PhotonNetwork.inRoom)
			return true;
		Debug.LogWarning("PhotonView.RPC \"" + methodName + "\": RPCs can only be sent in rooms; not called.");
		return false;
	}

	void CallHere(string methodName, object[] parameters)
	{
		var args = parameters ?? new object[0];
		bool found = false;
		foreach (var component in GetComponents<MonoBehaviour>())
		{
			if (component != null && PunCalls.Rpc(component, methodName, args))
				found = true;
		}
		if (!found)
			Debug.LogError("PhotonView with ID " + viewID + " has no [PunRPC] method \"" + methodName + "\" that takes " + args.Length + " argument(s).");
	}
}
