namespace Brameren {
	/// <summary>
	/// What Parse.Token found. Every token up to Brace ends or opens a group; Comma and the value
	/// tokens after it come inside one, and the text-bearing ones run from Let through Str.
	/// </summary>
	public enum ParseToken {
		End,		// end of the text
		Close,		// ')', ']' or '}'
		Paren,		// '(' ; as a tree node, the list of what the parentheses hold
		Bracket,	// '[' ; as a tree node, the list of the array's items
		Brace,		// '{' ; as a tree node, the list of the object's names and values
		Comma,		// ','
		Line,		// a CSV record ended (ParseCsv.result only)
		Int,		// integer, in ParseValue.i
		Float,		// number with a fraction or exponent, in ParseValue.f
		Let,		// a name followed by ':', in ParseValue.s
		Sym,		// a bare word such as true, null or +, in ParseValue.s
		Str,		// quoted text, in ParseValue.s
		Any,		// a tree node holding any object (set by scripts, never parsed)
	}
}
