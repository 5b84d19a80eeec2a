// Stand-in for Photon PUN's TypedLobby: the lobby a room is listed in. The callers pass null (the
// default lobby); rooms on this machine are listed nowhere.
public class TypedLobby
{
}
