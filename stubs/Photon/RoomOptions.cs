// Stand-in for Photon PUN's RoomOptions: the settings a room is created with.
using ExitGames.Client.Photon;

public class RoomOptions
{
	public bool IsVisible { get; set; } = true;

	public byte MaxPlayers { get; set; }

	public Hashtable CustomRoomProperties { get; set; }
}
