// Stand-in for Photon PUN's PhotonMessageInfo: who sent an RPC and through which view. The RPC
// methods here take it but read nothing from it (the sender is always this client), so it carries
// nothing.
public struct PhotonMessageInfo
{
}
