/*
 * Computes the 32-bit MurmurHash3 of a zero-terminated byte string: it counts the length, mixes
 * each whole 4-byte block into the hash, folds in the one to three leftover bytes, then mixes in
 * the length and scrambles the bits.
 */
namespace Brameren {
	public partial struct ParseValue {
		private static partial class MurmurHash3 {
			/// <summary>
			/// 32-bit MurmurHash3 (seed 0) of the bytes before the zero terminator; 0 for null.
			/// </summary>
			internal static unsafe int Calculate(sbyte* s) {
				if(s == null)
					return 0;

				const uint c1 = 0xcc9e2d51;
				const uint c2 = 0x1b873593;
				uint h = 0;
				int n = 0;
				while(s[n] != 0)
					n++;

				byte* p = (byte*)s;
				int blocks = n / 4;
				for(int i = 0; i < blocks; ++i) {
					// Blocks are read little-endian, so bytes 01 02 03 04 give k = 0x04030201.
					uint k = (uint)(p[0] | (p[1] << 8) | (p[2] << 16) | (p[3] << 24));
					p += 4;
					k *= c1;
					k = Rotl32(k, 15);
					k *= c2;
					h ^= k;
					h = Rotl32(h, 13);
					h = h * 5 + 0xe6546b64;
				}

				uint t = 0;
				// The cases fall through to gather the leftover bytes; with n = 7 there is one
				// block, and p[2], p[1] and p[0] are the last three bytes.
				switch(n & 3) {
				case 3: t ^= (uint)p[2] << 16; goto case 2;
				case 2: t ^= (uint)p[1] << 8; goto case 1;
				case 1:
					t ^= p[0];
					t *= c1;
					t = Rotl32(t, 15);
					t *= c2;
					h ^= t;
					break;
				}

				h ^= (uint)n;
				h ^= h >> 16;
				h *= 0x85ebca6b;
				h ^= h >> 13;
				h *= 0xc2b2ae35;
				h ^= h >> 16;
				return (int)h;
			}
		}
	}
}
