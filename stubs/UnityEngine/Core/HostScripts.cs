// Stand-in for the Unity engine, host side (not part of the engine's API): how scripts run.
// Messages (Awake, OnEnable, Start, Update, ...) are found by name through reflection, public or
// not, as the engine does; an exception from a script is logged and the frame goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static partial class Host
	{
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<Invocation> s_Invokes = new List<Invocation>();
		static readonly List<Object> s_DestroyQueue = new List<Object>();
		static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_MethodCache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

		sealed class Invocation
		{
			public MonoBehaviour owner;
			public string methodName;
			public float time;
			public int frame;
		}

		// ---- finding and calling methods by name ----

		// The method of this name taking no argument (value == null) or one argument that value fits,
		// searched from the most derived class up.
		internal static MethodInfo FindMethod(Type type, string name, object value)
		{
			for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
			{
				MethodInfo noArgs = null;
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name || m.IsGenericMethodDefinition)
						continue;
					ParameterInfo[] ps = m.GetParameters();
					if (ps.Length == 1 && value != null && ps[0].ParameterType.IsInstanceOfType(value))
						return m;
					if (ps.Length == 0)
						noArgs = m;
				}
				if (noArgs != null)
					return noArgs;
			}
			return null;
		}

		static MethodInfo FindMessage(Type type, string name)
		{
			var key = new KeyValuePair<Type, string>(type, name);
			MethodInfo m;
			if (!s_MethodCache.TryGetValue(key, out m))
			{
				m = FindMethod(type, name, null);
				s_MethodCache[key] = m;
			}
			return m;
		}

		static object Call(MethodInfo m, object target, object value)
		{
			try
			{
				object[] args = m.GetParameters().Length == 0 ? null : new object[] { value };
				return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return null;
			}
		}

		// Calls a message method of a script if it has one; answers what it returned.
		static object CallMessage(MonoBehaviour b, string name)
		{
			MethodInfo m = FindMessage(b.GetType(), name);
			return m == null ? null : Call(m, b, null);
		}

		// SendMessage: every script on the object that has the method gets the call.
		internal static bool SendToObject(GameObject go, string methodName, object value)
		{
			bool received = false;
			foreach (Component c in go.m_Components.ToArray())
			{
				if (!(c is MonoBehaviour) || c.m_Destroyed)
					continue;
				MethodInfo m = FindMethod(c.GetType(), methodName, value);
				if (m == null)
					continue;
				received = true;
				Call(m, c, value);
			}
			return received;
		}

		// ---- life cycle ----

		internal static void ComponentAdded(Component c)
		{
			MonoBehaviour b = c as MonoBehaviour;
			if (b == null || c.gameObject.m_IsAsset)
				return;
			s_Behaviours.Add(b);
			if (c.gameObject.activeInHierarchy)
				Activate(b);
		}

		// Awake once, when the object is first active; then OnEnable if the script is enabled.
		static void Activate(MonoBehaviour b)
		{
			if (!b.m_Awoken)
			{
				b.m_Awoken = true;
				CallMessage(b, "Awake");
			}
			if (b.m_Enabled && !b.m_EnabledLive && !b.m_Destroyed && b.gameObject.activeInHierarchy)
			{
				b.m_EnabledLive = true;
				CallMessage(b, "OnEnable");
			}
		}

		static void Deactivate(MonoBehaviour b)
		{
			if (b.m_EnabledLive)
			{
				b.m_EnabledLive = false;
				CallMessage(b, "OnDisable");
			}
		}

		// The object became active or inactive in the hierarchy, and so did each descendant that is
		// active itself.
		internal static void ActivationChanged(GameObject go, bool nowActive)
		{
			foreach (GameObject o in Subtree(go, true))
			{
				foreach (Component c in o.m_Components.ToArray())
				{
					MonoBehaviour b = c as MonoBehaviour;
					if (b == null || b.m_Destroyed)
						continue;
					if (nowActive && o.activeInHierarchy)
						Activate(b);
					else if (!nowActive && !o.activeInHierarchy)
					{
						Deactivate(b);
						StopCoroutines(b, co => true);
					}
				}
			}
		}

		internal static void EnabledChanged(Behaviour behaviour)
		{
			MonoBehaviour b = behaviour as MonoBehaviour;
			if (b == null || b.m_Destroyed || !b.m_Awoken || !b.gameObject.activeInHierarchy)
				return;
			if (b.m_Enabled)
				Activate(b);
			else
				Deactivate(b);
		}

		// The object and its descendants, parents first; with onlyActiveSelf, stopping at objects
		// that are inactive themselves.
		static List<GameObject> Subtree(GameObject go, bool onlyActiveSelf)
		{
			List<GameObject> list = new List<GameObject>();
			AddSubtree(go, onlyActiveSelf, list);
			return list;
		}

		static void AddSubtree(GameObject go, bool onlyActiveSelf, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.m_Transform.m_Children.ToArray())
				if (!onlyActiveSelf || child.m_GameObject.m_ActiveSelf)
					AddSubtree(child.m_GameObject, onlyActiveSelf, list);
		}

		static bool IsLive(MonoBehaviour b)
		{
			return !b.m_Destroyed && b.m_Enabled && b.gameObject.activeInHierarchy;
		}

		static void RunStarts()
		{
			foreach (MonoBehaviour b in s_Behaviours.ToArray())
			{
				if (b.m_Started || !b.m_Awoken || !IsLive(b))
					continue;
				b.m_Started = true;
				IEnumerator routine = CallMessage(b, "Start") as IEnumerator;
				if (routine != null && IsLive(b))
					StartCoroutine(b, routine, null);
			}
		}

		static void RunMessage(string name)
		{
			foreach (MonoBehaviour b in s_Behaviours.ToArray())
				if (b.m_Started && IsLive(b))
					CallMessage(b, name);
		}

		// ---- destroying ----

		internal static void QueueDestroy(Object obj)
		{
			s_DestroyQueue.Add(obj);
		}

		// Objects destroyed while these go wait for the next frame's end.
		static void RunDestroyQueue()
		{
			Object[] due = s_DestroyQueue.ToArray();
			s_DestroyQueue.Clear();
			foreach (Object obj in due)
				DestroyNow(obj);
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj.m_Destroyed)
				return;
			GameObject go = obj as GameObject;
			if (!ReferenceEquals(go, null))
			{
				DestroyGameObject(go);
				return;
			}
			if (obj is Transform)
			{
				Debug.LogError("Can't destroy the Transform component of '" + obj.name + "'; destroy the game object instead.");
				return;
			}
			Component c = obj as Component;
			if (!ReferenceEquals(c, null))
			{
				MonoBehaviour b = c as MonoBehaviour;
				if (b != null)
				{
					Deactivate(b);
					if (b.m_Awoken)
						CallMessage(b, "OnDestroy");
					Forget(b);
				}
				c.m_Destroyed = true;
				c.m_GameObject.m_Components.Remove(c);
				return;
			}
			obj.m_Destroyed = true;
		}

		// OnDisable for the live scripts, then OnDestroy for every script that woke, then the
		// whole subtree is gone.
		static void DestroyGameObject(GameObject go)
		{
			List<GameObject> all = Subtree(go, false);
			foreach (GameObject o in all)
				foreach (Component c in o.m_Components.ToArray())
					if (c is MonoBehaviour && !c.m_Destroyed)
						Deactivate((MonoBehaviour)c);
			foreach (GameObject o in all)
				foreach (Component c in o.m_Components.ToArray())
					if (c is MonoBehaviour && !c.m_Destroyed && ((MonoBehaviour)c).m_Awoken)
						CallMessage((MonoBehaviour)c, "OnDestroy");
			foreach (GameObject o in all)
			{
				foreach (Component c in o.m_Components)
				{
					c.m_Destroyed = true;
					if (c is MonoBehaviour)
						Forget((MonoBehaviour)c);
				}
				o.m_Destroyed = true;
			}
			Transform parent = go.m_Transform.m_Parent;
			if (parent != null)
				parent.m_Children.Remove(go.m_Transform);
			s_Objects.RemoveAll(o => o.m_Destroyed);
		}

		static void Forget(MonoBehaviour b)
		{
			StopCoroutines(b, co => true);
			s_Invokes.RemoveAll(i => i.owner == (object)b);
			s_Behaviours.Remove(b);
		}

		// ---- Invoke ----

		internal static void QueueInvoke(MonoBehaviour owner, string methodName, float delay)
		{
			s_Invokes.Add(new Invocation { owner = owner, methodName = methodName, time = Time.time + delay, frame = Time.frameCount });
		}

		static void RunInvokes()
		{
			foreach (Invocation i in s_Invokes.ToArray())
			{
				if (i.time > Time.time || i.frame >= Time.frameCount)
					continue;
				s_Invokes.Remove(i);
				if (i.owner.m_Destroyed)
					continue;
				MethodInfo m = FindMethod(i.owner.GetType(), i.methodName, null);
				if (m == null)
					Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.methodName + " couldn't be called.");
				else
					Call(m, i.owner, null);
			}
		}

		// ---- coroutines ----

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			if (owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
				return null;
			}
			Coroutine co = new Coroutine(owner, routine, methodName);
			s_Coroutines.Add(co);
			Advance(co);
			return co;
		}

		internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
		{
			foreach (Coroutine co in s_Coroutines.ToArray())
				if (co.m_Owner == (object)owner && !co.m_Done && which(co))
					Finish(co);
		}

		static void Finish(Coroutine co)
		{
			co.m_Done = true;
			co.m_Stack.Clear();
			s_Coroutines.Remove(co);
		}

		// Runs the coroutine until it yields something to wait for, or ends. A yielded IEnumerator
		// runs nested, at once; the enclosing one goes on when it ends.
		static void Advance(Coroutine co)
		{
			while (!co.m_Done)
			{
				IEnumerator top = co.m_Stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Finish(co);
					return;
				}
				if (co.m_Done)
					return;
				if (!more)
				{
					co.m_Stack.Pop();
					if (co.m_Stack.Count == 0)
					{
						Finish(co);
						return;
					}
					continue;
				}
				object wait = top.Current;
				IEnumerator nested = wait as IEnumerator;
				if (nested != null)
				{
					co.m_Stack.Push(nested);
					continue;
				}
				co.m_Wait = wait;
				co.m_YieldFrame = Time.frameCount;
				WaitForSeconds seconds = wait as WaitForSeconds;
				if (seconds != null)
					co.m_ResumeTime = Time.time + seconds.m_Seconds;
				return;
			}
		}

		// Whether what the coroutine waits for has come: null (or anything else) waits one frame,
		// WaitForSeconds for scaled time, WaitForEndOfFrame for the end of the frame, a Coroutine
		// until it ends, an AsyncOperation until it is done.
		static bool Ready(Coroutine co, bool endOfFrame)
		{
			object wait = co.m_Wait;
			if (wait is WaitForEndOfFrame)
				return endOfFrame;
			if (endOfFrame)
				return false;
			Coroutine other = wait as Coroutine;
			if (other != null)
				return other.m_Done;
			AsyncOperation op = wait as AsyncOperation;
			if (op != null)
				return op.isDone;
			if (co.m_YieldFrame >= Time.frameCount)
				return false;
			if (wait is WaitForSeconds)
				return Time.time >= co.m_ResumeTime;
			return true;
		}

		static void RunCoroutines(bool endOfFrame)
		{
			foreach (Coroutine co in s_Coroutines.ToArray())
			{
				if (co.m_Done)
					continue;
				if (co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy)
				{
					Finish(co);
					continue;
				}
				if (Ready(co, endOfFrame))
					Advance(co);
			}
		}
	}
}
