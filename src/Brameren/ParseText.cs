using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Brameren {
	/// <summary>
	/// Reads the JSON-like text the server sends, scripts and CSV tables. Text is turned into
	/// zero-terminated UTF-8, which is read but never changed; Token reads one token at a time and
	/// Tree builds nested ParseNode lists.
	///
	/// Tokens: { [ ( open a group and } ] ) close it; a comma is a token of its own; a number is
	/// Int or Float (a fraction or exponent makes it Float); "text" with JSON escapes is Str; a
	/// bare word (up to white space or one of {}[](),:") is Sym; a Str or bare word followed by
	/// ':' is Let (a name), and the ':' is taken with it. Text values (ParseValue.s) are copied,
	/// zero-terminated, into a per-thread buffer that the next token or CSV field reuses.
	/// </summary>
	public static class Parse {
		public unsafe delegate void ParseMethod(sbyte* str, ParsePos* end);
		public delegate void ParseCsvMethod(ParseCsv csv);

		[ThreadStatic]
		static byte[] scratch;

		/// <summary>
		/// Hands the text, as zero-terminated UTF-8, and a read position at its start to m.
		/// </summary>
		public static unsafe void Text(string text, ParseMethod m) {
			fixed(byte* b = ToBuffer(text)) {
				ParsePos pos = new ParsePos();
				m((sbyte*)b, &pos);
			}
		}

		/// <summary>
		/// The nodes from the byte offset start (in the UTF-8 text) to the end of the text or to a
		/// close that has no open, whichever comes first.
		/// </summary>
		public static unsafe List<ParseNode> Tree(string text, long start = 0) {
			fixed(byte* b = ToBuffer(text)) {
				ParsePos pos = new ParsePos { offset = start };
				return Group((sbyte*)b, &pos);
			}
		}

		/// <summary>
		/// Reads the CSV text (see ParseCsv for the format), its header first, and hands the
		/// reader to m for the records. A modifier, if given, may replace values as they are read.
		/// </summary>
		public static unsafe void CsvText(string text, ParseCsvModifier modifier, ParseCsvMethod m) {
			fixed(byte* b = ToBuffer(text)) {
				ParsePos start = new ParsePos();
				ParsePos end = new ParsePos();
				m(new ParseCsv((sbyte*)b, &start, &end, modifier));
			}
		}

		/// <summary>
		/// The text as UTF-8 with a zero after it; null reads as empty text.
		/// </summary>
		static byte[] ToBuffer(string text) {
			if(text == null)
				text = string.Empty;
			int n = Encoding.UTF8.GetByteCount(text);
			byte[] buf = new byte[n + 1];
			Encoding.UTF8.GetBytes(text, 0, text.Length, buf, 0);
			return buf;
		}

		static unsafe List<ParseNode> Group(sbyte* str, ParsePos* end) {
			var list = new List<ParseNode>();
			for(;;) {
				ParseValue v;
				ParseToken t = Token(out v, str, end);
				switch(t) {
				case ParseToken.End:
				case ParseToken.Close:
					return list;
				case ParseToken.Paren:
				case ParseToken.Bracket:
				case ParseToken.Brace:
					list.Add(new ParseNode { token = t, value = Group(str, end) });
					break;
				case ParseToken.Int:
					list.Add(new ParseNode { token = t, value = v.i });
					break;
				case ParseToken.Float:
					list.Add(new ParseNode { token = t, value = v.f });
					break;
				case ParseToken.Let:
				case ParseToken.Sym:
				case ParseToken.Str:
					list.Add(new ParseNode { token = t, value = ParseValue.CreateString(v.s) });
					break;
				default:
					list.Add(new ParseNode { token = t, value = null });
					break;
				}
			}
		}

		static bool IsSpace(byte c) {
			return c == ' ' || c == '\t' || c == '\r' || c == '\n';
		}

		static bool IsDigit(byte c) {
			return c >= '0' && c <= '9';
		}

		static bool EndsWord(byte c) {
			switch((char)c) {
			case '\0': case ' ': case '\t': case '\r': case '\n':
			case '{': case '}': case '[': case ']': case '(': case ')':
			case ',': case ':': case '"':
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads the next token at *end and moves *end past it; at the end of the text it returns
		/// End and stays there.
		/// </summary>
		public static unsafe ParseToken Token(out ParseValue v, sbyte* str, ParsePos* end) {
			v = new ParseValue();
			byte* p = (byte*)str + end->offset;
			while(IsSpace(*p))
				p++;

			ParseToken t;
			byte c = *p;
			switch(c) {
			case 0:
				end->offset = p - (byte*)str;
				return ParseToken.End;
			case (byte)'{': p++; t = ParseToken.Brace; break;
			case (byte)'[': p++; t = ParseToken.Bracket; break;
			case (byte)'(': p++; t = ParseToken.Paren; break;
			case (byte)'}':
			case (byte)']':
			case (byte)')': p++; t = ParseToken.Close; break;
			case (byte)',': p++; t = ParseToken.Comma; break;
			case (byte)':':
				v.s = Copy(p, 1);
				p++;
				t = ParseToken.Sym;
				break;
			case (byte)'"':
				p = ReadQuoted(p + 1, out v.s);
				t = NameOrValue(ref p, ParseToken.Str);
				break;
			default: {
				byte* w = p;
				while(!EndsWord(*p))
					p++;
				int n = (int)(p - w);
				v.s = Copy(w, n);
				t = NameOrValue(ref p, ParseToken.Sym);
				if(t == ParseToken.Sym)
					t = Number(w, n, ref v);
				break;
			}
			}

			end->offset = p - (byte*)str;
			return t;
		}

		/// <summary>
		/// A ':' after the text (white space allowed between) makes it a name.
		/// </summary>
		static unsafe ParseToken NameOrValue(ref byte* p, ParseToken t) {
			byte* q = p;
			while(IsSpace(*q))
				q++;
			if(*q != ':')
				return t;
			p = q + 1;
			return ParseToken.Let;
		}

		/// <summary>
		/// Int or Float (v set) when the n bytes at w are a number, else Sym (v left as it is).
		/// </summary>
		internal static unsafe ParseToken Number(byte* w, int n, ref ParseValue v) {
			if(!IsDigit(w[0]) && !((w[0] == '-' || w[0] == '+' || w[0] == '.') && n > 1 && IsDigit(w[1])))
				return ParseToken.Sym;
			string s = Encoding.ASCII.GetString(w, n);
			long i;
			if(long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i)) {
				v.i = i;
				return ParseToken.Int;
			}
			double f;
			if(double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) {
				v.f = f;
				return ParseToken.Float;
			}
			return ParseToken.Sym;
		}

		/// <summary>
		/// Decodes the quoted text starting after the opening quote into the scratch buffer and
		/// returns the position after the closing quote.
		/// </summary>
		static unsafe byte* ReadQuoted(byte* p, out sbyte* s) {
			byte* q = p;
			while(*q != 0 && *q != '"') {
				if(*q == '\\' && q[1] != 0)
					q++;
				q++;
			}
			byte* o = Reserve((int)(q - p));
			s = (sbyte*)o;
			while(*p != 0 && *p != '"') {
				byte c = *p++;
				if(c != '\\' || *p == 0) {
					*o++ = c;
					continue;
				}
				c = *p++;
				switch(c) {
				case (byte)'n': *o++ = (byte)'\n'; break;
				case (byte)'r': *o++ = (byte)'\r'; break;
				case (byte)'t': *o++ = (byte)'\t'; break;
				case (byte)'b': *o++ = (byte)'\b'; break;
				case (byte)'f': *o++ = (byte)'\f'; break;
				case (byte)'u': {
					int cp = Hex4(p);
					p += 4;
					if(cp >= 0xd800 && cp < 0xdc00 && p[0] == '\\' && p[1] == 'u') {
						int lo = Hex4(p + 2);
						if(lo >= 0xdc00 && lo < 0xe000) {
							cp = 0x10000 + ((cp - 0xd800) << 10) + (lo - 0xdc00);
							p += 6;
						}
					}
					o = PutUtf8(o, cp);
					break;
				}
				default: *o++ = c; break;
				}
			}
			*o = 0;
			return *p == '"' ? p + 1 : p;
		}

		static unsafe int Hex4(byte* p) {
			int v = 0;
			for(int i = 0; i < 4; ++i) {
				byte c = p[i];
				int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
				if(d < 0)
					return 0xfffd;
				v = v * 16 + d;
			}
			return v;
		}

		static unsafe byte* PutUtf8(byte* o, int cp) {
			if(cp < 0x80) {
				*o++ = (byte)cp;
			} else if(cp < 0x800) {
				*o++ = (byte)(0xc0 | (cp >> 6));
				*o++ = (byte)(0x80 | (cp & 0x3f));
			} else if(cp < 0x10000) {
				*o++ = (byte)(0xe0 | (cp >> 12));
				*o++ = (byte)(0x80 | ((cp >> 6) & 0x3f));
				*o++ = (byte)(0x80 | (cp & 0x3f));
			} else {
				*o++ = (byte)(0xf0 | (cp >> 18));
				*o++ = (byte)(0x80 | ((cp >> 12) & 0x3f));
				*o++ = (byte)(0x80 | ((cp >> 6) & 0x3f));
				*o++ = (byte)(0x80 | (cp & 0x3f));
			}
			return o;
		}

		/// <summary>
		/// Copies n bytes into the scratch buffer with a zero after them.
		/// </summary>
		internal static unsafe sbyte* Copy(byte* p, int n) {
			byte* o = Reserve(n);
			for(int i = 0; i < n; ++i)
				o[i] = p[i];
			o[n] = 0;
			return (sbyte*)o;
		}

		/// <summary>
		/// Room for n bytes and a terminator in this thread's scratch buffer, which is pinned so
		/// that the pointers handed out stay valid until the next call.
		/// </summary>
		internal static unsafe byte* Reserve(int n) {
			if(scratch == null || scratch.Length < n + 1)
				scratch = GC.AllocateArray<byte>(Math.Max(n + 1, 256) * 2, true);
			fixed(byte* b = scratch)
				return b;
		}
	}
}
