// The CSV format that ParseCsv reads (through Parse.CsvText; the game data in src/Resources/):
// - UTF-8 text. Fields are separated by ','; a record ends at a line break (\n or \r\n). Blank
//   lines are skipped. There are no comment lines: every other line is a record.
// - The first record is the header and names the columns. ReadAll calls its delegate once per
//   field of the current record with that field's column name (a field past the last header
//   column gets the name ""); the delegate takes the field with Read, ReadString or Skip.
//   Read, ReadString and Skip take fields strictly in order and go on into the next record when
//   one ends, so a loader that reads fields by count needs records of exactly that many fields.
// - A field in double quotes is text (Str) as written: it may hold commas and line breaks, and
//   "" stands for one quote. An unquoted field is trimmed of spaces and tabs and is then an Int
//   if it is a whole number ("-12"), a Float if it is a number with a fraction or exponent
//   ("1.5", "2e3"), and text (Sym) otherwise; empty is empty text. Quote a field to keep its
//   text exactly (for example an id such as "007", or a list such as "1,2,3").
// - Read(ref v) converts the field to v's type (ParseValue.To...) and leaves v as it was when the
//   field is empty. A bool is a number (0 is false) or true/false in any case. ReadString gives
//   its default (null) for an empty field.
// - The modifier (ParseCsvModifier, for tuning; null for none) sees every field that is read or
//   skipped, in order, and may replace the value read; NextRecord is called on it after the
//   header and after each record. MetaCsvTuner keys a record by its first index fields joined
//   with '|' and replaces fields by column name from the tuning data (see CsvTuner).
using System.Collections.Generic;

namespace Brameren {
	/// <summary>
	/// Gives a value in place of a field's, or passes the field's own through.
	/// </summary>
	public interface ParseCsvModifier {
		void NextRecord();
		void GetModifiedRecordValue(ParseCsv p, out float v, float dv);
		void GetModifiedRecordValue(ParseCsv p, out byte v, byte dv);
		void GetModifiedRecordValue(ParseCsv p, out int v, int dv);
		void GetModifiedRecordValue(ParseCsv p, out long v, long dv);
		void GetModifiedRecordValue(ParseCsv p, out string v, string dv);
		void GetModifiedRecordValue(ParseCsv p, out bool v, bool dv);
	}

	/// <summary>
	/// Reads the records of a CSV text one field at a time (format at the top of this file). After
	/// each field, token and value hold what was read and result what ended it: Comma inside a
	/// record, Line at the end of one, End at the end of the text.
	/// </summary>
	public unsafe class ParseCsv {
		public delegate void ReadMethod(string column);

		public sbyte* input;		// the zero-terminated UTF-8 text
		public ParsePos* start;		// where the current record begins
		public ParsePos* end;		// where the next field begins
		public ParseToken result;
		public ParseToken token;
		public ParseValue value;
		public List<string> header = new List<string>();
		public ParseCsvModifier modifier;

		int column;
		bool taken;

		public ParseCsv(sbyte* input, ParsePos* start, ParsePos* end, ParseCsvModifier modifier) {
			this.input = input;
			this.start = start;
			this.end = end;
			SkipBlankLines();
			if(result != ParseToken.End) {
				do {
					Next();
					header.Add(value.ToString(token, string.Empty));
				} while(result == ParseToken.Comma);
			}
			this.modifier = modifier;
			if(modifier != null)
				modifier.NextRecord();
		}

		/// <summary>
		/// True when every record has been read.
		/// </summary>
		public bool done {
			get { return result == ParseToken.End; }
		}

		/// <summary>
		/// Calls m with the column name of each field left in the current record.
		/// </summary>
		public void ReadAll(ReadMethod m) {
			if(done)
				return;
			do {
				m(column < header.Count ? header[column] : string.Empty);
			} while(result == ParseToken.Comma);
		}

		public void Skip() {
			string v;
			if(Next() && modifier != null) {
				modifier.GetModifiedRecordValue(this, out v, null);
				if(v != value.ToString(token)) {
					byte[] b = System.Text.Encoding.UTF8.GetBytes(v + "\0");
					fixed(byte* w = b)
						Unquoted(w, b.Length - 1);
				}
			}
			Taken();
		}

		public string ReadString(string dv = null) {
			string v = dv;
			Read(ref v);
			return v;
		}

		public void Read(ref float v) {
			if(Next()) {
				if(modifier != null)
					modifier.GetModifiedRecordValue(this, out v, v);
				else
					v = value.ToFloat(token, v);
			}
			Taken();
		}

		public void Read(ref byte v) {
			if(Next()) {
				if(modifier != null)
					modifier.GetModifiedRecordValue(this, out v, v);
				else
					v = value.ToByte(token, v);
			}
			Taken();
		}

		public void Read(ref int v) {
			if(Next()) {
				if(modifier != null)
					modifier.GetModifiedRecordValue(this, out v, v);
				else
					v = value.ToInt(token, v);
			}
			Taken();
		}

		public void Read(ref long v) {
			if(Next()) {
				if(modifier != null)
					modifier.GetModifiedRecordValue(this, out v, v);
				else
					v = value.ToLong(token, v);
			}
			Taken();
		}

		public void Read(ref string v) {
			if(Next()) {
				if(modifier != null)
					modifier.GetModifiedRecordValue(this, out v, v);
				else
					v = value.ToString(token, v);
			}
			Taken();
		}

		public void Read(ref bool v) {
			if(Next()) {
				if(modifier != null)
					modifier.GetModifiedRecordValue(this, out v, v);
				else
					v = value.ToBool(token, v);
			}
			Taken();
		}

		/// <summary>
		/// Reads the next field into token and value; false when the text has ended.
		/// </summary>
		bool Next() {
			if(result == ParseToken.End) {
				token = ParseToken.End;
				value = new ParseValue();
				taken = false;
				return false;
			}
			if(result != ParseToken.Comma)
				*start = *end;

			byte* p = (byte*)input + end->offset;
			while(*p == ' ' || *p == '\t')
				p++;

			if(*p == '"') {
				// Measure, then copy with each "" made one quote.
				byte* q = p + 1;
				while(*q != 0 && !(*q == '"' && q[1] != '"'))
					q += *q == '"' ? 2 : 1;
				byte* o = Parse.Reserve((int)(q - p));
				value = new ParseValue();
				value.s = (sbyte*)o;
				for(q = p + 1; *q != 0 && !(*q == '"' && q[1] != '"'); q++) {
					if(*q == '"')
						q++;
					*o++ = *q;
				}
				*o = 0;
				p = *q == '"' ? q + 1 : q;
				while(*p != 0 && *p != ',' && *p != '\r' && *p != '\n')
					p++;
				token = ParseToken.Str;
			} else {
				byte* w = p;
				while(*p != 0 && *p != ',' && *p != '\r' && *p != '\n')
					p++;
				byte* e = p;
				while(e > w && (e[-1] == ' ' || e[-1] == '\t'))
					e--;
				Unquoted(w, (int)(e - w));
			}

			if(*p == ',') {
				end->offset = p + 1 - (byte*)input;
				result = ParseToken.Comma;
				column++;
			} else {
				end->offset = p - (byte*)input;
				SkipBlankLines();
				column = 0;
			}
			taken = true;
			return true;
		}

		/// <summary>
		/// Takes n bytes at w as an unquoted field: an Int, a Float or text; empty is empty text.
		/// </summary>
		void Unquoted(byte* w, int n) {
			value = new ParseValue();
			value.s = Parse.Copy(w, n);
			token = n == 0 ? ParseToken.Str : Parse.Number(w, n, ref value);
		}

		/// <summary>
		/// Moves past line breaks and blank lines; result becomes Line, or End when nothing but
		/// white space is left.
		/// </summary>
		void SkipBlankLines() {
			byte* p = (byte*)input + end->offset;
			byte* line = p;
			for(;;) {
				byte c = *p;
				if(c == '\n') {
					line = ++p;
				} else if(c == ' ' || c == '\t' || c == '\r') {
					p++;
				} else {
					break;
				}
			}
			end->offset = line - (byte*)input;
			result = *p == 0 ? ParseToken.End : ParseToken.Line;
		}

		/// <summary>
		/// After a field is taken: tells the modifier when its record has ended.
		/// </summary>
		void Taken() {
			if(taken && result != ParseToken.Comma && modifier != null)
				modifier.NextRecord();
			taken = false;
		}
	}
}
