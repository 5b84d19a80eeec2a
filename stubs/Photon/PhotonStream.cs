// Stand-in for Photon PUN's PhotonStream: the values an observed component writes for others or
// reads back, in the same order. With no other client here nothing sends a stream.
using System.Collections.Generic;
using UnityEngine;

public class PhotonStream
{
	readonly bool writing;
	readonly List<object> values;
	int next;

	internal PhotonStream(bool write, object[] incoming)
	{
		writing = write;
		values = incoming == null ? new List<object>() : new List<object>(incoming);
	}

	public bool isWriting
	{
		get { return writing; }
	}

	void Serialize<T>(ref T value)
	{
		if (writing)
			values.Add(value);
		else if (next < values.Count)
			value = (T)values[next++];
	}

	public void Serialize(ref short value)
	{
		Serialize<short>(ref value);
	}

	public void Serialize(ref float value)
	{
		Serialize<float>(ref value);
	}

	public void Serialize(ref Vector3 value)
	{
		Serialize<Vector3>(ref value);
	}

	public void Serialize(ref Quaternion value)
	{
		Serialize<Quaternion>(ref value);
	}
}
