// Stand-in for the Unity engine's UI Graphic: the base of the UI elements that draw (Text, Image,
// RawImage). It holds its colour and material and draws nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class Graphic : UIBehaviour
	{
		public virtual Color color { get; set; } = Color.white;

		public virtual Material material { get; set; }

		public RectTransform rectTransform
		{
			get { return transform as RectTransform; }
		}
	}
}
