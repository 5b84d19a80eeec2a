// Stand-in for the Unity engine's UI ScrollRect: holds the scroll positions set on it; it scrolls on both
// axes and has no content (nothing sets either). There is no layout here, so dragging moves nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		public RectTransform content { get; }

		public bool horizontal { get; } = true;

		public bool vertical { get; } = true;

		public float horizontalNormalizedPosition { get; set; }

		public float verticalNormalizedPosition { get; set; }

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
		}

		public virtual void OnDrag(PointerEventData eventData)
		{
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{
		}
	}
}
