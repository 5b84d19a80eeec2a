// Stand-in for Photon's ExitGames.Client.Photon.PhotonPeer, as far as PhotonExtension uses it: the
// table of custom types that Photon can send, each under its own code. Nothing is sent here, so the
// (de)serialize methods given with a type are never called and are not kept.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public delegate short SerializeStreamMethod(StreamBuffer outStream, object customObject);

	public delegate object DeserializeStreamMethod(StreamBuffer inStream, short length);

	public class PhotonPeer
	{
		static readonly Dictionary<byte, Type> customTypes = new Dictionary<byte, Type>();

		/// <summary>Registers a custom type under a code; false if the code is taken.</summary>
		public static bool RegisterType(Type customType, byte code, SerializeStreamMethod serializeMethod, DeserializeStreamMethod constructor)
		{
			return customTypes.TryAdd(code, customType);
		}
	}
}
