// Stand-in for the Unity engine's UI event data: what the event system hands to the handler interfaces.
namespace UnityEngine.EventSystems
{
	public class BaseEventData
	{
		readonly EventSystem _eventSystem;

		public BaseEventData(EventSystem eventSystem)
		{
			_eventSystem = eventSystem;
		}

		public GameObject selectedObject { get; set; }
	}

	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public Vector2 position { get; set; }

		public Vector2 delta { get; set; }

		public Vector2 pressPosition { get; set; }

		public GameObject pointerDrag { get; set; }

		public Camera pressEventCamera { get; set; }
	}
}
