// Stand-in for the Unity engine's GameObject: a named node holding components, with its own active
// flag, tag and layer. Its Transform places it in the hierarchy. Objects built while the host builds
// a resource (a prefab) are assets: they take part in no frame loop until cloned by Instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		internal Transform m_Transform;
		internal bool m_ActiveSelf = true;
		internal bool m_IsAsset;
		internal int m_SceneHandle;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			m_IsAsset = Host.BuildingAsset;
			m_Transform = new Transform();
			m_Transform.m_GameObject = this;
			m_Components.Add(m_Transform);
			Host.Register(this);
		}

		public GameObject gameObject { get { return this; } }

		public Transform transform { get { return m_Transform; } }

		public int layer { get; set; }

		public bool isStatic { get; set; }

		public string tag { get; set; } = "Untagged";

		public bool activeSelf { get { return m_ActiveSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				if (m_Destroyed)
					return false;
				for (Transform t = m_Transform; t != null; t = t.m_Parent)
					if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_IsAsset)
						return false;
				return true;
			}
		}

		public void SetActive(bool value)
		{
			// A destroyed object ignores SetActive here, while Unity throws
			// MissingReferenceException when a method is called on a destroyed object.
			if (m_ActiveSelf == value || m_Destroyed)
				return;
			bool was = activeInHierarchy;
			m_ActiveSelf = value;
			if (activeInHierarchy != was)
				Host.ActivationChanged(this, !was);
		}

		// ---- components ----

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				if (GetComponent(req.m_Type) == null)
					AddComponent(req.m_Type);
			if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
				return ReplaceTransform(componentType);
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.m_GameObject = this;
			Host.CreateSavedEvents(c);
			m_Components.Add(c);
			Host.ComponentAdded(c);
			return c;
		}

		// A game object has one transform; adding a RectTransform turns it into one.
		Component ReplaceTransform(Type componentType)
		{
			if (componentType.IsInstanceOfType(m_Transform))
				return m_Transform;
			Transform old = m_Transform;
			Transform t = (Transform)Activator.CreateInstance(componentType, true);
			t.m_GameObject = this;
			t.TakeOver(old);
			m_Components[m_Components.IndexOf(old)] = t;
			m_Transform = t;
			old.m_Destroyed = true;
			return t;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in m_Components)
				if (c is T && !c.m_Destroyed)
					return (T)(object)c;
			return default(T);
		}

		Component GetComponent(Type type)
		{
			foreach (Component c in m_Components)
				if (type.IsInstanceOfType(c) && !c.m_Destroyed)
					return c;
			return null;
		}

		public T[] GetComponents<T>()
		{
			List<T> found = new List<T>();
			foreach (Component c in m_Components)
				if (c is T && !c.m_Destroyed)
					found.Add((T)(object)c);
			return found.ToArray();
		}

		public T GetComponentInChildren<T>()
		{
			return GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			List<T> found = new List<T>();
			CollectInChildren(this, includeInactive, found, true);
			return found.Count > 0 ? found[0] : default(T);
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> found = new List<T>();
			CollectInChildren(this, includeInactive, found, false);
			return found.ToArray();
		}

		// Depth first, this object first; inactive objects only when asked for.
		static bool CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
		{
			if (includeInactive || go.activeInHierarchy)
			{
				foreach (Component c in go.m_Components)
				{
					if (c is T && !c.m_Destroyed)
					{
						found.Add((T)(object)c);
						if (firstOnly)
							return true;
					}
				}
			}
			foreach (Transform child in go.m_Transform.m_Children.ToArray())
				if (CollectInChildren(child.m_GameObject, includeInactive, found, firstOnly) && firstOnly)
					return true;
			return false;
		}

		public T GetComponentInParent<T>()
		{
			for (Transform t = m_Transform; t != null; t = t.m_Parent)
			{
				if (!t.m_GameObject.activeInHierarchy)
					continue;
				T c = t.m_GameObject.GetComponent<T>();
				if (c != null)
					return c;
			}
			return default(T);
		}

		// ---- messages ----

		public void SendMessage(string methodName, object value)
		{
			SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!Host.SendToObject(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		// ---- finding ----

		// The active object with this name, or with this path of names ("a/b/c").
		public static GameObject Find(string name)
		{
			string path = name.TrimStart('/');
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash);
			foreach (GameObject go in Host.LiveObjects())
			{
				if (!go.activeInHierarchy || go.name != first)
					continue;
				if (name.StartsWith("/") && go.m_Transform.m_Parent != null)
					continue;
				if (slash < 0)
					return go;
				Transform t = go.m_Transform.Find(path.Substring(slash + 1));
				if (t != null && t.gameObject.activeInHierarchy)
					return t.gameObject;
			}
			return null;
		}

		/// <summary>
		/// Any tag, defined or not, gives null here when nothing matches, while Unity throws for a
		/// tag that is not defined in the tag manager.
		/// </summary>
		public static GameObject FindWithTag(string tag)
		{
			foreach (GameObject go in Host.LiveObjects())
				if (go.activeInHierarchy && go.tag == tag)
					return go;
			return null;
		}
	}
}
