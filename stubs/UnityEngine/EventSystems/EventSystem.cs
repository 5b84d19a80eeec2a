// Stand-in for the Unity engine's EventSystem: the current event system of the scene. There is no pointer
// input here, so no pointer is ever over a UI object.
namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		public static EventSystem current { get; private set; }

		// How far, in pixels, a pointer moves before a press becomes a drag.
		public int pixelDragThreshold { get; set; }

		void OnEnable()
		{
			current = this;
		}

		void OnDisable()
		{
			if (current == this)
				current = null;
		}

		public bool IsPointerOverGameObject(int pointerId)
		{
			return false;
		}
	}
}
