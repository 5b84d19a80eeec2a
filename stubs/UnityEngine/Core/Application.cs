// Stand-in for the Unity engine's Application: a desktop player (not Android) with fixed answers;
// the data folders are a folder of this process under the system's temp folder, emptied by
// Host.Reset; OpenURL, Quit and CaptureScreenshot are logged only.
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		LinuxPlayer = 13
	}

	public enum SystemLanguage
	{
		English = 10
	}

	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaLocalAreaNetwork = 2
	}

	public enum ThreadPriority
	{
		Low = 0,
		Normal = 2,
		High = 4
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
		public static string unityVersion { get { return "5.6.0f3"; } }

		public static int targetFrameRate { get; set; }
		public static bool runInBackground { get; set; }
		public static ThreadPriority backgroundLoadingPriority { get; set; }

		static Application()
		{
			Reset();
		}

		/// <summary>
		/// Unlike Unity's persistentDataPath, which keeps its files between runs, this folder is
		/// named after the process ID, so a later process finds nothing saved here.
		/// </summary>
		public static string persistentDataPath { get { return DataFolder("persistent"); } }
		public static string temporaryCachePath { get { return DataFolder("cache"); } }

		static readonly string s_DataRoot = Path.Combine(Path.GetTempPath(), "game-standin-" + System.Environment.ProcessId);

		static string DataFolder(string kind)
		{
			string path = Path.Combine(s_DataRoot, kind);
			Directory.CreateDirectory(path);
			return path;
		}

		public static void OpenURL(string url)
		{
			Debug.Log("OpenURL: " + url);
		}

		public static void Quit()
		{
			Debug.Log("Application.Quit");
		}

		public static void CaptureScreenshot(string filename, int superSize)
		{
			Debug.Log("CaptureScreenshot: " + filename + " (nothing is drawn)");
		}

		internal static void Reset()
		{
			if (Directory.Exists(s_DataRoot))
				Directory.Delete(s_DataRoot, true);
			targetFrameRate = -1;
			backgroundLoadingPriority = ThreadPriority.Normal;
			// Dropping the handlers here ends every logMessageReceived subscription, which in
			// Unity lasts until removed.
			logMessageReceived = null;
		}

		internal static void NotifyLog(string condition, string stackTrace, LogType type)
		{
			LogCallback handlers = logMessageReceived;
			if (handlers != null)
				handlers(condition, stackTrace, type);
		}
	}
}
