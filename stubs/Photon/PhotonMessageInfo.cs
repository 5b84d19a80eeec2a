// Stand-in for Photon PUN's PhotonMessageInfo: who sent an RPC or instantiate, and through which view.
public struct PhotonMessageInfo
{
	public readonly PhotonPlayer sender;
	public readonly PhotonView photonView;

	internal PhotonMessageInfo(PhotonPlayer sender, PhotonView view)
	{
		this.sender = sender;
		this.photonView = view;
	}
}
