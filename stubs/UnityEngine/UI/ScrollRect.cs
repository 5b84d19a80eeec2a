// Stand-in for the Unity engine's UI ScrollRect: holds its content, the axes it scrolls on and the scroll
// positions set on it. There is no layout here, so dragging moves nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		public RectTransform content { get; set; }

		public bool horizontal { get; set; } = true;

		public bool vertical { get; set; } = true;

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
