// Stand-in for Photon's ExitGames.Client.Photon.PhotonPeer, as far as PhotonExtension uses it: the
// table of custom types that Photon can send, each with its code and its (de)serialize methods.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
	public delegate short SerializeStreamMethod(StreamBuffer outStream, object customObject);

	public delegate object DeserializeStreamMethod(StreamBuffer inStream, short length);

	public class PhotonPeer
	{
		sealed class CustomType
		{
			internal byte code;
			internal SerializeStreamMethod serialize;
			internal DeserializeStreamMethod deserialize;
		}

		static readonly Dictionary<Type, CustomType> customTypes = new Dictionary<Type, CustomType>();

		/// <summary>Registers a custom type under a code; false if the type or the code is taken.</summary>
		public static bool RegisterType(Type customType, byte code, SerializeStreamMethod serializeMethod, DeserializeStreamMethod constructor)
		{
			if (customTypes.ContainsKey(customType))
				return false;
			foreach (var t in customTypes.Values)
				if (t.code == code)
					return false;
			customTypes.Add(customType, new CustomType { code = code, serialize = serializeMethod, deserialize = constructor });
			return true;
		}
	}
}
