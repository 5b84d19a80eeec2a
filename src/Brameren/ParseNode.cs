namespace Brameren {
	/// <summary>
	/// One node of a parse tree. The value is a long for Int, a double for Float, a string for
	/// Let, Sym and Str, a List&lt;ParseNode&gt; for Paren, Bracket and Brace, and null for Comma.
	/// </summary>
	public struct ParseNode {
		public ParseToken token;
		public object value;
	}
}
