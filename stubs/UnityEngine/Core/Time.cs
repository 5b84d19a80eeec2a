// Stand-in for the Unity engine's Time: the host advances it by a fixed step each frame (Host.FrameStep),
// so runs are repeatable. Nothing changes the time scale, so it stays at 1 and realtimeSinceStartup
// is the game time.
namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; private set; }
		public static float deltaTime { get; } = Host.FrameStep;
		public static int frameCount { get; private set; }
		public static float realtimeSinceStartup { get { return time; } }
		public static float timeSinceLevelLoad { get { return time - s_LevelLoadTime; } }
		public static float timeScale { get; } = 1f;

		static float s_LevelLoadTime;

		internal static void BeginFrame()
		{
			frameCount++;
			time += deltaTime;
		}

		internal static void LevelLoaded()
		{
			s_LevelLoadTime = time;
		}

		internal static void Reset()
		{
			time = 0f;
			frameCount = 0;
			s_LevelLoadTime = 0f;
		}
	}
}
