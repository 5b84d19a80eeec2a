namespace Brameren
{
	public partial class ServerMessenger
	{
		/// <summary>
		/// A reply, or a push message, is one object:
		///   {"id":"gu3sync","index":7,"error":null,"timestamp":1700000000000,"payload":{...}}
		/// id and index are those of the request answered (a push has index -1); error is text
		/// or null; timestamp is the server's clock in milliseconds since 1970 (0 or absent: not
		/// given); payload is required and is the value handed to the callback. Keys may come in
		/// any order and others are passed over.
		/// </summary>
		static partial class ReplyHeader
		{
			static unsafe void OnParse (sbyte* str, ParsePos* end)
			{
				ParseValue v;
				if (Parse.Token (out v, str, end) != ParseToken.Brace) {
					return;
				}

				for (;;) {
					ParseToken t = Parse.Token (out v, str, end);
					if (t == ParseToken.Comma) {
						continue;
					}
					if (t != ParseToken.Let) {
						return;
					}

					if (v + t == "payload") {
						payload = end->offset;
						SkipValue (str, end);
						continue;
					}

					bool isId = v + t == "id";
					bool isIndex = v + t == "index";
					bool isError = v + t == "error";
					bool isTimestamp = v + t == "timestamp";

					t = Parse.Token (out v, str, end);
					if (isId) {
						id = v.ToString (t);
					} else if (isIndex) {
						index = v.ToInt (t);
					} else if (isError) {
						error = t == ParseToken.Str ? v.ToString (t) : null;
					} else if (isTimestamp) {
						timestamp = v.ToLong (t);
					}
					SkipGroup (t, str, end);
				}
			}

			static unsafe void SkipValue (sbyte* str, ParsePos* end)
			{
				ParseValue v;
				SkipGroup (Parse.Token (out v, str, end), str, end);
			}

			/// <summary>
			/// After an opening token, moves past the matching close.
			/// </summary>
			static unsafe void SkipGroup (ParseToken t, sbyte* str, ParsePos* end)
			{
				if (t != ParseToken.Brace && t != ParseToken.Bracket && t != ParseToken.Paren) {
					return;
				}

				ParseValue v;
				int depth = 1;
				while (depth > 0) {
					t = Parse.Token (out v, str, end);
					if (t == ParseToken.End) {
						return;
					}
					if (t == ParseToken.Close) {
						--depth;
					} else if (t == ParseToken.Brace || t == ParseToken.Bracket || t == ParseToken.Paren) {
						++depth;
					}
				}
			}
		}
	}
}
