// Stand-in for the Unity engine's Screen and SleepTimeout: a fixed desktop screen.
namespace UnityEngine
{
	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class Screen
	{
		public static int width { get { return 1280; } }
		public static int height { get { return 720; } }
		public static float dpi { get { return 96f; } }
		public static int sleepTimeout { get; set; }
	}
}
