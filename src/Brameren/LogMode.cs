namespace Brameren {
	/// <summary>
	/// The kind of a log line, written in front of it.
	/// </summary>
	public enum LogMode {
		LogError,
		Warn,
		Safe,
		Network,
		RVerbose,
	}
}
