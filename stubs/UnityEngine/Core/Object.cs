// Stand-in for the Unity engine's Object: the base of everything the engine owns (game objects,
// components, assets). A destroyed object compares equal to null and converts to false, as in the
// engine; Destroy takes effect at the end of the frame (see Host).
using System;

namespace UnityEngine
{
	public class Object
	{
		static int s_NextInstanceId;

		int m_InstanceId;
		string m_Name;
		internal bool m_Destroyed;

		public Object()
		{
			m_InstanceId = ++s_NextInstanceId;
		}

		public string name
		{
			get
			{
				Component c = this as Component;
				if (c != null)
					return c.gameObject.name;
				return m_Name ?? string.Empty;
			}
			set
			{
				Component c = this as Component;
				if (c != null)
					c.gameObject.name = value;
				else
					m_Name = value;
			}
		}

		public HideFlags hideFlags { get; set; }

		// A copy of an object that is not a game object or component (see Instantiate).
		internal Object CopyAsset()
		{
			Object copy = (Object)MemberwiseClone();
			copy.m_InstanceId = ++s_NextInstanceId;
			copy.m_Name = name + "(Clone)";
			return copy;
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public override int GetHashCode()
		{
			return m_InstanceId;
		}

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object))
				return false;
			return Compare(this, other as Object);
		}

		static bool IsAlive(Object o)
		{
			return !ReferenceEquals(o, null) && !o.m_Destroyed;
		}

		static bool Compare(Object a, Object b)
		{
			bool aNull = ReferenceEquals(a, null);
			bool bNull = ReferenceEquals(b, null);
			if (aNull && bNull)
				return true;
			if (bNull)
				return !IsAlive(a);
			if (aNull)
				return !IsAlive(b);
			return ReferenceEquals(a, b);
		}

		public static bool operator ==(Object a, Object b) { return Compare(a, b); }
		public static bool operator !=(Object a, Object b) { return !Compare(a, b); }

		public static implicit operator bool(Object o) { return IsAlive(o); }

		// ---- creating and destroying ----

		public static Object Instantiate(Object original)
		{
			return Host.Clone(original, null, false, false, Vector3.zero, Quaternion.identity);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Host.Clone(original, null, false, true, position, rotation);
		}

		public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
		{
			return Host.Clone(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Host.Clone(original, null, false, false, Vector3.zero, Quaternion.identity);
		}

		// Destroys the object at the end of the current frame.
		public static void Destroy(Object obj)
		{
			if (ReferenceEquals(obj, null))
				return;
			Host.QueueDestroy(obj);
		}

		public static void DestroyObject(Object obj)
		{
			Destroy(obj);
		}

		// Keeps the object's root game object when a scene is loaded in single mode.
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if (ReferenceEquals(go, null) && target is Component)
				go = ((Component)target).gameObject;
			if (ReferenceEquals(go, null))
				return;
			go.transform.root.gameObject.m_SceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
		}
	}
}
