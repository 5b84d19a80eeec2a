// Stand-in for the Unity engine's UI Image: holds its sprite and fill settings; draws nothing.
namespace UnityEngine.UI
{
	public class Image : Graphic
	{
		float _fillAmount = 1f;

		public Sprite sprite { get; set; }

		public float fillAmount
		{
			get { return _fillAmount; }
			set { _fillAmount = Mathf.Clamp01(value); }
		}

		public bool preserveAspect { get; set; }

		public float eventAlphaThreshold { get; set; }
	}
}
