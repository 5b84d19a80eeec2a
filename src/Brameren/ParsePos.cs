namespace Brameren {
	/// <summary>
	/// A read position: the byte offset into the zero-terminated UTF-8 text handed to a
	/// Parse.ParseMethod or read by a ParseCsv. Parse.Token moves it past each token it reads.
	/// </summary>
	public struct ParsePos {
		public long offset;
	}
}
