// Stand-in for the Unity engine's immediate drawing (Graphics, Gizmos, GUI): with nothing to draw to, the
// draw calls do nothing; the settings they take are held.
namespace UnityEngine
{
	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest)
		{
		}

		public static void Blit(Texture source, RenderTexture dest, Material mat)
		{
		}

		public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation)
		{
		}
	}

	public static class Gizmos
	{
		public static Color color { get; set; }

		public static Matrix4x4 matrix { get; set; }

		public static void DrawLine(Vector3 from, Vector3 to)
		{
		}

		public static void DrawSphere(Vector3 center, float radius)
		{
		}

		public static void DrawWireSphere(Vector3 center, float radius)
		{
		}
	}

	public static class GUI
	{
		public static bool enabled { get; set; }
	}
}
