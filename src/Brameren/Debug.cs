using System;

namespace Brameren {
	/// <summary>
	/// The project's log calls over the engine's log: the f forms take a format and its arguments
	/// (string.Format), a context object is passed on to the engine, and a LogMode is written in
	/// brackets in front of the line.
	/// </summary>
	public static class Debug {
		public static void LogWarningf(string format, params object[] args) {
			UnityEngine.Debug.LogWarning(string.Format(format, args));
		}

		public static void LogError(object message) {
			UnityEngine.Debug.LogError(message);
		}

		public static void LogError(UnityEngine.Object context, object message) {
			UnityEngine.Debug.LogError(message, context);
		}

		public static void LogErrorf(string format, params object[] args) {
			UnityEngine.Debug.LogError(string.Format(format, args));
		}

		public static void LogErrorf(UnityEngine.Object context, string format, params object[] args) {
			UnityEngine.Debug.LogError(string.Format(format, args), context);
		}

		public static void LogErrorf(LogMode mode, string format, params object[] args) {
			UnityEngine.Debug.LogError("[" + mode + "] " + string.Format(format, args));
		}

		public static void LogErrorf(UnityEngine.Object context, LogMode mode, string format, params object[] args) {
			UnityEngine.Debug.LogError("[" + mode + "] " + string.Format(format, args), context);
		}

		public static void LogException(Exception exception) {
			UnityEngine.Debug.LogError(exception);
		}
	}
}
