// Stand-in for the Unity engine's Sprite: a part of a texture with its pivot and scale. Nothing here reads
// those back or draws the sprite, so a sprite keeps none of them.
namespace UnityEngine
{
	public class Sprite : Object
	{
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
		{
			return new Sprite();
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
		{
			return new Sprite();
		}
	}
}
