// Stand-in for Photon PUN's Room: the room this client is in, held on this machine with the local
// player as its only member and master client.
using System.Collections.Generic;

public class Room
{
	internal readonly string name;
	internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();
	internal int masterClientId;

	internal Room(string name)
	{
		this.name = name;
	}

	/// <summary>Whether others may join.</summary>
	public bool open { get; set; } = true;
}
