// Stand-in for Photon PUN's PhotonTargets: who a PhotonView.RPC goes to.
public enum PhotonTargets
{
	/// <summary>Everyone in the room, this client included (called at once here).</summary>
	All = 0,
	/// <summary>Everyone in the room but this client.</summary>
	Others = 1
}
