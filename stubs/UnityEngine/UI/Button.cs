// Stand-in for the Unity engine's UI Button: a click on an active, interactable button invokes the
// listeners of onClick.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Button : Selectable, IPointerClickHandler
	{
		public UnityEvent onClick { get; set; } = new UnityEvent();

		public void OnPointerClick(PointerEventData eventData)
		{
			if (!isActiveAndEnabled || !IsInteractable())
				return;
			onClick.Invoke();
		}
	}
}
