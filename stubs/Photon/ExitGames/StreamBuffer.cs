// Stand-in for Photon's ExitGames.Client.Photon.StreamBuffer: the bytes a custom type is written
// into and read back from (see PhotonPeer.RegisterType).
using System;

namespace ExitGames.Client.Photon
{
	public class StreamBuffer
	{
		byte[] bytes = new byte[16];
		int length;
		int position;

		/// <summary>Writes count bytes from buffer at the current position.</summary>
		public void Write(byte[] buffer, int srcOffset, int count)
		{
			if (position + count > bytes.Length)
				Array.Resize(ref bytes, Math.Max(bytes.Length * 2, position + count));
			Buffer.BlockCopy(buffer, srcOffset, bytes, position, count);
			position += count;
			length = Math.Max(length, position);
		}

		/// <summary>Reads up to count bytes into buffer from the current position; returns how many.</summary>
		public int Read(byte[] buffer, int dstOffset, int count)
		{
			int n = Math.Max(0, Math.Min(count, length - position));
			Buffer.BlockCopy(bytes, position, buffer, dstOffset, n);
			position += n;
			return n;
		}
	}
}
