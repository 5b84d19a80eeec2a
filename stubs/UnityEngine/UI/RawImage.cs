// Stand-in for the Unity engine's UI RawImage: an image element that draws nothing; its colour is
// Graphic's.
namespace UnityEngine.UI
{
	public class RawImage : Graphic
	{
	}
}
