// Stand-in for the Unity engine's MonoBehaviour: the base of the project's scripts. The host calls
// their Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy by name, runs their
// coroutines and their delayed Invoke calls (see Host).
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool m_Awoken;
		internal bool m_EnabledLive;
		internal bool m_Started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return Host.StartCoroutine(this, routine, null);
		}

		// Starts the coroutine method of this name, with one argument if given.
		public Coroutine StartCoroutine(string methodName)
		{
			return StartCoroutine(methodName, null);
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			MethodInfo m = Host.FindMethod(GetType(), methodName, value);
			if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			object[] args = m.GetParameters().Length == 0 ? null : new object[] { value };
			IEnumerator routine = (IEnumerator)m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
			return Host.StartCoroutine(this, routine, methodName);
		}

		public void StopCoroutine(IEnumerator routine)
		{
			Host.StopCoroutines(this, c => c.m_Routine == routine);
		}

		public void StopCoroutine(Coroutine routine)
		{
			Host.StopCoroutines(this, c => c == routine);
		}

		public void StopCoroutine(string methodName)
		{
			Host.StopCoroutines(this, c => c.m_MethodName == methodName);
		}

		public void StopAllCoroutines()
		{
			Host.StopCoroutines(this, c => true);
		}

		// Calls the method of this name after time seconds (scaled time).
		public void Invoke(string methodName, float time)
		{
			Host.QueueInvoke(this, methodName, time);
		}
	}
}
