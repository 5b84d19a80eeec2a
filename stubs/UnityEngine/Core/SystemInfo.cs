// Stand-in for the Unity engine's SystemInfo: fixed answers for a desktop machine.
namespace UnityEngine
{
	public static class SystemInfo
	{
		public static string operatingSystem { get { return "Linux (desktop)"; } }
		public static string deviceModel { get { return "Desktop"; } }
		public static string deviceName { get { return "desktop"; } }
		public static int systemMemorySize { get { return 8192; } }
	}
}
