/*
 * Packs an int into a short as a 12-bit mantissa under a base-ten exponent, e.g. 40950000 becomes
 * 4095 with exponent 4; Decode multiplies back.
 */
namespace Brameren {
	public static class Health16 {
		public const int min = 0;
		public const int max = 40950000;

		public static short Encode(int v) {
			long s = v;
			int e = 0;
			while(s > 4095) {
				s = (s * 429496730) >> 32;
				e++;
			}
			return (short)(s | (e << 12));
		}

		public static int Decode(short v) {
			int s = v & 4095;
			int e = (int)((uint)v >> 12);
			while(e-- > 0) {
				s *= 10;
			}
			return s;
		}
	}
}
