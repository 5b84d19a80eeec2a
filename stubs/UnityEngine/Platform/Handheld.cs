// Stand-in for the Unity engine's Handheld: a desktop player plays no full-screen movies.
namespace UnityEngine
{
	public enum FullScreenMovieControlMode
	{
		Hidden = 3
	}

	public static class Handheld
	{
		public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode)
		{
			return false;
		}
	}
}
