/*
 * Registers Vector4 with Photon's custom type serialization under code 'X', writing x, y, z, w as
 * four 4-byte floats in a 16-byte payload. Register must run before any Vector4 is sent or
 * received; the flag makes later calls do nothing. Both directions share one static buffer and
 * lock on it.
 */
using ExitGames.Client.Photon;
using UnityEngine;

///<summary>
///This class provides serialization extensions to the Photon library for some
///custom data types that are used to send and receive update packets.
///</summary>
internal static class PhotonExtension {

	private static bool _registered = false;

	internal static void Register() {
		if (_registered)
			return;
		PhotonPeer.RegisterType(typeof(Vector4), (System.Byte)'X', SerializeVector4, DeserializeVector4);
		_registered = true;
	}

	#region FINAL GAME

	/// <summary>
	/// Shared scratch buffer; locking it keeps serialize and deserialize from overlapping, and its
	/// length is returned as the payload size.
	/// </summary>
	private static readonly byte[] _memVector4 = new byte[4 * 4];//4, 4 byte fields

	private static short SerializeVector4(StreamBuffer outStream, object customobject) {
		Vector4 v = (Vector4)customobject;

		lock (_memVector4) {

			byte[] bytes = _memVector4;
			int index = 0;

			Protocol.Serialize(v.x, bytes, ref index);
			Protocol.Serialize(v.y, bytes, ref index);
			Protocol.Serialize(v.z, bytes, ref index);
			Protocol.Serialize(v.w, bytes, ref index);

			outStream.Write(bytes, 0, bytes.Length);
		}
		return (short)_memVector4.Length;
	}

	/// <summary>
	/// Always reads 16 bytes, whatever length is passed.
	/// </summary>
	private static object DeserializeVector4(StreamBuffer inStream, short length) {
		Vector4 v = new Vector4();

		lock (_memVector4) {

			byte[] value = _memVector4;
			inStream.Read(value, 0, value.Length);

			int index = 0;

			Protocol.Deserialize(out v.x, value, ref index);
			Protocol.Deserialize(out v.y, value, ref index);
			Protocol.Deserialize(out v.z, value, ref index);
			Protocol.Deserialize(out v.w, value, ref index);
		}
		return v;
	}

	#endregion
}
