// Stand-in for the Unity engine's UI Image: holds its sprite and fill settings; draws nothing.
namespace UnityEngine.UI
{
	public class Image : Graphic
	{
		public Sprite sprite { get; set; }

		public float fillAmount { get; set; }

		public bool preserveAspect { get; set; }

		public float eventAlphaThreshold { get; set; }
	}
}
