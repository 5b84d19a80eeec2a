// Stand-in for Photon PUN's PhotonStream: the values an observed component writes for other clients
// or reads from them. No other client is here, so nothing sends or receives a stream and none is
// ever made; the type is what OnPhotonSerializeView takes.
using UnityEngine;

public class PhotonStream
{
	PhotonStream()
	{
	}

	public bool isWriting
	{
		get { return false; }
	}

	public void Serialize(ref short value)
	{
	}

	public void Serialize(ref float value)
	{
	}

	public void Serialize(ref Vector3 value)
	{
	}

	public void Serialize(ref Quaternion value)
	{
	}
}
