// Stand-in for the Unity engine's textures (Texture, Texture2D, RenderTexture) and their enums. A Texture2D
// keeps its pixels as 8-bit RGBA; EncodeToPNG writes them as a PNG file and LoadImage reads such a file
// back (other images are refused), so an image stored and read back comes back whole. Render textures
// hold their size and render nothing.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum FilterMode
	{
		Bilinear = 1
	}

	public enum TextureFormat
	{
		RGBA32 = 4
	}

	public class Texture : Object
	{
		public virtual int width { get; protected set; }

		public virtual int height { get; protected set; }
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
		}

		public bool Create()
		{
			return true;
		}

		public void DiscardContents()
		{
		}

		public void Release()
		{
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
		{
			return new RenderTexture(width, height, depthBuffer);
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
		}
	}

	public class Texture2D : Texture
	{
		static Texture2D _blackTexture;

		byte[] _pixels;

		public Texture2D(int width, int height)
		{
			Resize(width, height);
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			Resize(width, height);
		}

		// A small opaque black texture, as the engine's.
		public static Texture2D blackTexture
		{
			get
			{
				if (_blackTexture == null)
				{
					_blackTexture = new Texture2D(4, 4);
					for (int i = 3; i < _blackTexture._pixels.Length; i += 4)
						_blackTexture._pixels[i] = 255;
				}
				return _blackTexture;
			}
		}

		void Resize(int width, int height)
		{
			this.width = width;
			this.height = height;
			_pixels = new byte[width * height * 4];
		}

		// Places the textures side by side in rows and makes this texture the atlas; returns each one's
		// place as a fraction of the atlas, in order (an empty rect for a missing texture).
		public Rect[] PackTextures(Texture2D[] textures, int padding)
		{
			const int maxSize = 2048;
			var places = new int[textures.Length, 2];
			int x = 0, y = 0, rowHeight = 0, usedWidth = 0;
			for (int i = 0; i < textures.Length; i++)
			{
				Texture2D t = textures[i];
				if (t == null)
					continue;
				if (x > 0 && x + t.width > maxSize)
				{
					x = 0;
					y += rowHeight + padding;
					rowHeight = 0;
				}
				places[i, 0] = x;
				places[i, 1] = y;
				x += t.width + padding;
				rowHeight = Math.Max(rowHeight, t.height);
				usedWidth = Math.Max(usedWidth, x - padding);
			}
			Resize(PowerOfTwoAtLeast(usedWidth), PowerOfTwoAtLeast(y + rowHeight));
			var rects = new Rect[textures.Length];
			for (int i = 0; i < textures.Length; i++)
			{
				Texture2D t = textures[i];
				if (t == null)
					continue;
				for (int row = 0; row < t.height; row++)
					Buffer.BlockCopy(t._pixels, row * t.width * 4, _pixels, ((places[i, 1] + row) * width + places[i, 0]) * 4, t.width * 4);
				rects[i] = new Rect((float)places[i, 0] / width, (float)places[i, 1] / height, (float)t.width / width, (float)t.height / height);
			}
			return rects;
		}

		public byte[] EncodeToPNG()
		{
			var output = new MemoryStream();
			output.Write(PngSignature, 0, PngSignature.Length);
			var header = new byte[13];
			WriteBigEndian(header, 0, width);
			WriteBigEndian(header, 4, height);
			header[8] = 8;
			header[9] = 6;
			WriteChunk(output, "IHDR", header);
			// PNG rows run top to bottom; the texture's rows run bottom to top.
			var raw = new MemoryStream();
			for (int row = height - 1; row >= 0; row--)
			{
				raw.WriteByte(0);
				raw.Write(_pixels, row * width * 4, width * 4);
			}
			var compressed = new MemoryStream();
			using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
				raw.WriteTo(z);
			WriteChunk(output, "IDAT", compressed.ToArray());
			WriteChunk(output, "IEND", new byte[0]);
			return output.ToArray();
		}

		// Replaces the size and pixels with the image's; false, leaving the texture as it was, when the
		// data is not an image that can be read here.
		public bool LoadImage(byte[] data)
		{
			try
			{
				return ReadPng(data);
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Reads a PNG as EncodeToPNG writes it: 8-bit RGBA, not interlaced, rows unfiltered.
		bool ReadPng(byte[] data)
		{
			for (int i = 0; i < PngSignature.Length; i++)
				if (data[i] != PngSignature[i])
					return false;
			int w = 0, h = 0;
			var idat = new MemoryStream();
			int pos = PngSignature.Length;
			while (pos < data.Length)
			{
				int length = ReadBigEndian(data, pos);
				string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
				int body = pos + 8;
				if (type == "IHDR")
				{
					w = ReadBigEndian(data, body);
					h = ReadBigEndian(data, body + 4);
					if (data[body + 8] != 8 || data[body + 9] != 6 || data[body + 12] != 0)
						return false;
				}
				else if (type == "IDAT")
					idat.Write(data, body, length);
				else if (type == "IEND")
					break;
				pos = body + length + 4;
			}
			var raw = new MemoryStream();
			idat.Position = 0;
			using (var z = new ZLibStream(idat, CompressionMode.Decompress))
				z.CopyTo(raw);
			byte[] bytes = raw.ToArray();
			int stride = w * 4;
			var pixels = new byte[stride * h];
			for (int row = 0; row < h; row++)
			{
				int start = row * (stride + 1);
				if (bytes[start] != 0)
					return false;
				Buffer.BlockCopy(bytes, start + 1, pixels, (h - 1 - row) * stride, stride);
			}
			width = w;
			height = h;
			_pixels = pixels;
			return true;
		}

		static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

		static int PowerOfTwoAtLeast(int value)
		{
			int result = 1;
			while (result < value)
				result <<= 1;
			return result;
		}

		static void WriteChunk(Stream output, string type, byte[] body)
		{
			var chunk = new byte[body.Length + 12];
			WriteBigEndian(chunk, 0, body.Length);
			System.Text.Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
			Buffer.BlockCopy(body, 0, chunk, 8, body.Length);
			WriteBigEndian(chunk, body.Length + 8, (int)Crc(chunk, 4, body.Length + 4));
			output.Write(chunk, 0, chunk.Length);
		}

		static void WriteBigEndian(byte[] buffer, int offset, int value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}

		static int ReadBigEndian(byte[] buffer, int offset)
		{
			return (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
		}

		// The CRC-32 that PNG chunks carry.
		static uint Crc(byte[] buffer, int offset, int count)
		{
			uint crc = 0xFFFFFFFF;
			for (int i = offset; i < offset + count; i++)
			{
				crc ^= buffer[i];
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return ~crc;
		}
	}
}
