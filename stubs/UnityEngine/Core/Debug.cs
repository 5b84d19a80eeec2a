// Stand-in for the Unity engine's Debug and LogType: messages go to the host's log (Host.Log), to
// Application.logMessageReceived, and to the console when Host.LogToConsole is set.
using System;

namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public static class Debug
	{
		static string Text(object message)
		{
			return message == null ? "Null" : message.ToString();
		}

		public static void Log(object message) { Host.WriteLog(LogType.Log, Text(message), null); }
		public static void LogWarning(object message) { Host.WriteLog(LogType.Warning, Text(message), null); }
		/// <summary>
		/// The context object is dropped here, while Unity attaches it to the message so the
		/// console can point at that object.
		/// </summary>
		public static void LogWarning(object message, Object context) { LogWarning(message); }
		public static void LogError(object message) { Host.WriteLog(LogType.Error, Text(message), null); }
		public static void LogError(object message, Object context) { LogError(message); }

		public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
		public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
		public static void LogWarningFormat(Object context, string format, params object[] args) { LogWarning(string.Format(format, args)); }
		public static void LogErrorFormat(Object context, string format, params object[] args) { LogErrorFormat(format, args); }

		public static void LogException(Exception exception)
		{
			Host.WriteLog(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception);
		}
	}
}
