namespace Brameren {
	/// <summary>
	/// The kind of a DataValue: Int holds a long, Float a double, Str a string, and List and
	/// Dictionary hold the List&lt;ParseNode&gt; of a parsed array or object.
	/// </summary>
	public enum DataType {
		Int,
		Float,
		Str,
		List,
		Dictionary,
	}
}
