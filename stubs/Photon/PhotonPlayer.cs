// Stand-in for Photon PUN's PhotonPlayer: a player, here only ever the local one.
using ExitGames.Client.Photon;

public class PhotonPlayer
{
	internal PhotonPlayer(int id)
	{
		ID = id;
		customProperties = new Hashtable();
	}

	/// <summary>The only player here is this client's.</summary>
	public bool isLocal
	{
		get { return true; }
	}

	/// <summary>The player's number in the room; -1 outside a room (1 in offline mode).</summary>
	public int ID { get; internal set; }

	/// <summary>Properties the player set; they stay with the player from room to room.</summary>
	public Hashtable customProperties { get; }
}
