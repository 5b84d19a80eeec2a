// Stand-in for the Unity engine's Sprite: a part of a texture with its pivot and scale, which it holds;
// draws nothing.
namespace UnityEngine
{
	public class Sprite : Object
	{
		Texture2D _texture;
		Rect _rect;
		Vector2 _pivot;
		float _pixelsPerUnit;

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
		{
			return Create(texture, rect, pivot, 100f);
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
		{
			return new Sprite { _texture = texture, _rect = rect, _pivot = pivot, _pixelsPerUnit = pixelsPerUnit };
		}
	}
}
