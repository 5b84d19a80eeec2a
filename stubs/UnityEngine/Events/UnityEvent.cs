// Stand-in for the Unity engine's UnityEvent and UnityAction, with and without an argument: a list of
// listeners that Invoke calls in order.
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

	public delegate void UnityAction<T0>(T0 arg0);

	// An event that hands its listeners an argument: the listeners added to it, called in order.
	[Serializable]
	public abstract class UnityEvent<T0>
	{
		readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call)
		{
			_listeners.Add(call);
		}

		public void Invoke(T0 arg0)
		{
			foreach (UnityAction<T0> call in _listeners.ToArray())
				call(arg0);
		}
	}
}
