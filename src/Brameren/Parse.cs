/*
 * Reads a parsed value whose meaning depends on the token kind passed with it. Int and Float
 * tokens use the stored long or double, while Let, Sym and Str tokens point at null-terminated
 * UTF-8 bytes that are parsed with the invariant culture. Empty or null text yields the caller's
 * default. Text becomes a string through a shared cache keyed only by a MurmurHash3 of the bytes.
 * Adding a token to a value gives a ParsePair that compares with a string.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Brameren {
	public struct ParsePair {
		public ParseValue pv;
		public ParseToken pt;
		
		public ParsePair(ParseValue pv, ParseToken pt) {
			this.pv = pv;
			this.pt = pt;
		}
		
		public override int GetHashCode() { return 0; }
		public override bool Equals(object o) { return false; }
		
		/// <summary>
		/// Matches only text tokens and compares each byte with each char, so only ASCII text can
		/// match. After the loop, the byte at index n must be the terminator, so the string "ab"
		/// against the bytes "abc" fails on 'c'.
		/// </summary>
		public unsafe static bool operator ==(ParsePair pc, string s) {
			if(pc.pt < ParseToken.Let || pc.pt > ParseToken.Str)
				return false;
			
			int n = s.Length;
			
			// A null pointer stands for empty text.
			if(pc.pv.s == null)
				return n == 0;
			
			for(int i = 0; i < n; ++i) {
				unsafe { if(pc.pv.s[i] == 0 || pc.pv.s[i] != s[i]) return false; }
			}
			
			unsafe { return pc.pv.s == null ? n == 0 : pc.pv.s[n] == 0; }
		}
		
		public static bool operator !=(ParsePair pc, string s) {
			return !(pc == s);
		}
	}
	
	[StructLayout(LayoutKind.Explicit)]
	public partial struct ParseValue {
		/// <summary>
		/// All three fields share offset 0, so only the one the token names holds meaningful bits.
		/// </summary>
		[FieldOffset(0)]
		public unsafe sbyte* s;
		
		[FieldOffset(0)]
		public long i;
		
		[FieldOffset(0)]
		public double f;
		
		/// <summary>
		/// Shared by every value and guarded by a lock; the code here only adds entries.
		/// </summary>
		private static readonly Dictionary<int, string> interns = new Dictionary<int, string>(2048);
		
		/// <summary>
		/// Each CopyTo passes the zero default, so empty text gives 0, false or null.
		/// </summary>
		public void CopyTo(out float v, ParseToken pt) { v = ToFloat(pt, 0); }
		public void CopyTo(out double v, ParseToken pt) { v = ToDouble(pt, 0); }
		public void CopyTo(out byte v, ParseToken pt) { v = ToByte(pt, 0); }
		public void CopyTo(out short v, ParseToken pt) { v = ToShort(pt, 0); }
		public void CopyTo(out int v, ParseToken pt) { v = ToInt(pt, 0); }
		public void CopyTo(out long v, ParseToken pt) { v = ToLong(pt, 0); }
		public void CopyTo(out string v, ParseToken pt) { v = ToString(pt); }
		public void CopyTo(out bool v, ParseToken pt) { v = ToBool(pt); }
		
		/// <summary>
		/// Parse throws on text that is not a number rather than returning the default.
		/// </summary>
		public unsafe float ToFloat(ParseToken pt, float dv = 0f) {
			if(pt == ParseToken.Int)
				return i;
			if(pt == ParseToken.Float)
				return (float)f;
			if(pt == ParseToken.Let || pt == ParseToken.Sym || pt == ParseToken.Str)
				if((s != null && *s != 0))
					return float.Parse(InternString(s), CultureInfo.InvariantCulture);
			
			return dv;
		}
		
		public unsafe double ToDouble(ParseToken pt, double dv = 0.0) {
			if(pt == ParseToken.Int)
				return i;
			if(pt == ParseToken.Float)
				return f;
			if(pt == ParseToken.Let || pt == ParseToken.Sym || pt == ParseToken.Str)
				if((s != null && *s != 0))
					return double.Parse(InternString(s), CultureInfo.InvariantCulture);
			
			return dv;
		}
		
		/// <summary>
		/// Narrowing is unchecked by default, so 300 becomes 44.
		/// </summary>
		public byte ToByte(ParseToken pt, byte dv = 0) {
			return (byte)ToInt(pt, dv);
		}
		
		public short ToShort(ParseToken pt, short dv = 0) {
			return (short)ToInt(pt, dv);
		}
		
		/// <summary>
		/// A Float truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
		/// </summary>
		public unsafe int ToInt(ParseToken pt, int dv = 0) {
			if(pt == ParseToken.Int)
				return (int)i;
			if(pt == ParseToken.Float)
				return (int)f;
			if(pt == ParseToken.Let || pt == ParseToken.Sym || pt == ParseToken.Str)
				if((s != null && *s != 0))
					return int.Parse(InternString(s), CultureInfo.InvariantCulture);
			
			return dv;
		}
		
		public unsafe long ToLong(ParseToken pt, long dv = 0) {
			if(pt == ParseToken.Int)
				return i;
			if(pt == ParseToken.Float)
				return (long)f;
			if(pt == ParseToken.Let || pt == ParseToken.Sym || pt == ParseToken.Str)
				if(s != null && *s != 0)
					return long.Parse(InternString(s), CultureInfo.InvariantCulture);
			
			return dv;
		}
		
		public unsafe string ToString(ParseToken pt, string dv = null) {
			if(pt == ParseToken.Int)
				return i.ToString(CultureInfo.InvariantCulture);
			if(pt == ParseToken.Float)
				return f.ToString(CultureInfo.InvariantCulture);
			if(pt == ParseToken.Let || pt == ParseToken.Sym || pt == ParseToken.Str)
				if((s != null && *s != 0))
					return InternString(s);
			
			return dv;
		}
		
		public unsafe bool ToBool(ParseToken pt, bool dv = false) {
			if(pt == ParseToken.Int)
				return !(i == 0);
			if(pt == ParseToken.Float)
				return !(f == 0);
			if(pt == ParseToken.Let || pt == ParseToken.Sym || pt == ParseToken.Str)
				if((s != null && *s != 0))
					return bool.Parse(InternString(s));
			
			return dv;
		}
		
		internal unsafe static string CreateString(sbyte* s) {
			int n = 0;
			while(s[n] != 0)
				n++;
			
			unsafe { return new string(s, 0, n, System.Text.Encoding.UTF8); }
		}
		
		/// <summary>
		/// The hash is computed outside the lock, and Dictionary.Add throws on a duplicate key, so
		/// lookup and insert sit under one lock.
		/// </summary>
		unsafe static string InternString(sbyte* s) {
			string r;
			int hash = ParseValue.MurmurHash3.Calculate(s);
			lock(interns) {
				if(interns.TryGetValue(hash, out r))
					return r;
				
				r = s == null ? string.Empty : CreateString(s);
				interns.Add(hash, r);
			}
			return r;
		}
		
		public static ParsePair operator +(ParseValue pv, ParseToken pt) {
			return new ParsePair(pv, pt);
		}
		
		private static partial class MurmurHash3 {
			/// <summary>
			/// Rotates left: Rotl32(0x80000001, 1) gives 0x00000003.
			/// </summary>
			static uint Rotl32(uint x, byte r) {
				return (x << r) | (x >> (32 - r));
			}
		}
	}
	
}
