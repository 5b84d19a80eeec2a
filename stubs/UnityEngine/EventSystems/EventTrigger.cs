// Stand-in for the Unity engine's EventTrigger: only its event type, a UnityEvent that takes the event data.
using System;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
	public class EventTrigger : MonoBehaviour
	{
		[Serializable]
		public class TriggerEvent : UnityEvent<BaseEventData>
		{
		}
	}
}
