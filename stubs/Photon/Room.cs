// Stand-in for Photon PUN's Room: the room this client is in, held on this machine with the local
// player as its only member and master client.
public class Room
{
	internal readonly string name;

	internal Room(string name)
	{
		this.name = name;
	}

	/// <summary>Whether others may join.</summary>
	public bool open { get; set; } = true;
}
