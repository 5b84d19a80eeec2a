// Stand-in for the Unity engine's Canvas and CanvasGroup: a canvas holds its render mode and the
// camera set on it; a canvas group holds the alpha and interaction settings for the UI under it.
namespace UnityEngine
{
	public enum RenderMode
	{
		ScreenSpaceOverlay
	}

	public class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }

		public Camera worldCamera { get; set; }
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;

		public bool interactable { get; set; } = true;

		public bool blocksRaycasts { get; set; }
	}
}
