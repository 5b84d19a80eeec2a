// Stand-in for the Unity engine's Time: the host advances it by a fixed step each frame (Host.FrameStep),
// so runs are repeatable; realtimeSinceStartup counts the same steps unscaled.
namespace UnityEngine
{
	public static class Time
	{
		static float s_TimeScale = 1f;

		static Time()
		{
			deltaTime = Host.FrameStep;
		}

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static int frameCount { get; private set; }
		public static float realtimeSinceStartup { get; private set; }
		public static float timeSinceLevelLoad { get { return time - s_LevelLoadTime; } }

		static float s_LevelLoadTime;

		public static float timeScale
		{
			get { return s_TimeScale; }
			set { s_TimeScale = value < 0f ? 0f : value; }
		}

		internal static void BeginFrame(float step)
		{
			frameCount++;
			deltaTime = step * s_TimeScale;
			time += deltaTime;
			realtimeSinceStartup += step;
		}

		internal static void LevelLoaded()
		{
			s_LevelLoadTime = time;
		}

		internal static void Reset(float step)
		{
			s_TimeScale = 1f;
			time = 0f;
			deltaTime = step;
			frameCount = 0;
			realtimeSinceStartup = 0f;
			s_LevelLoadTime = 0f;
		}
	}
}
