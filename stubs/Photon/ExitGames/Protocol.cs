// Stand-in for Photon's ExitGames.Client.Photon.Protocol, as far as PhotonExtension uses it: writes
// and reads a float as four bytes, most significant first.
using System;
using System.Buffers.Binary;

namespace ExitGames.Client.Photon
{
	public static class Protocol
	{
		public static void Serialize(float value, byte[] target, ref int targetOffset)
		{
			BinaryPrimitives.WriteSingleBigEndian(new Span<byte>(target, targetOffset, 4), value);
			targetOffset += 4;
		}

		public static void Deserialize(out float value, byte[] source, ref int offset)
		{
			value = BinaryPrimitives.ReadSingleBigEndian(new ReadOnlySpan<byte>(source, offset, 4));
			offset += 4;
		}
	}
}
