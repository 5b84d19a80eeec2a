// Stand-in for the Unity engine's UI event data: what the event system hands to the handler interfaces.
namespace UnityEngine.EventSystems
{
	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem)
		{
		}

		public GameObject selectedObject { get; set; }
	}

	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public Vector2 position { get; }

		public Vector2 delta { get; }

		public Vector2 pressPosition { get; }

		public GameObject pointerDrag { get; set; }

		public Camera pressEventCamera { get; }
	}
}
