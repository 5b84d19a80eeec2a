// Stand-in for the Unity engine's UnityEvent and UnityAction: a list of listeners that Invoke calls in order.
// Listeners added from code are not copied when the owning object is instantiated, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	[Serializable]
	public class UnityEvent
	{
		readonly List<UnityAction> _listeners = new List<UnityAction>();

		public void AddListener(UnityAction call)
		{
			_listeners.Add(call);
		}

		public void RemoveListener(UnityAction call)
		{
			_listeners.Remove(call);
		}

		public void RemoveAllListeners()
		{
			_listeners.Clear();
		}

		public void Invoke()
		{
			// A copy, so a listener may add or remove listeners while the event runs.
			foreach (UnityAction call in _listeners.ToArray())
				call();
		}
	}

	// An event that hands its listeners an argument. Its listeners are the ones set up on the object in the
	// editor, which are not here, so it has none to call.
	[Serializable]
	public abstract class UnityEvent<T0>
	{
		public void Invoke(T0 arg0)
		{
		}
	}
}
