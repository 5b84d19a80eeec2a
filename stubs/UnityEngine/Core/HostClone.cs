// Stand-in for the Unity engine, host side (not part of the engine's API): how Instantiate copies a
// game object. The copy gets the same tree of objects and components; each component's saved fields (public or
// [SerializeField] in the project's scripts, all fields in the engine's own components) are copied,
// references into the copied tree pointing at the copy. The new scripts wake as they would after a
// scene load: Awake and OnEnable once everything is in place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public static partial class Host
	{
		// Copying a serialisable class inside a component stops this deep, as the engine does.
		const int MaxCopyDepth = 7;

		internal static Object Clone(Object original, Transform parent, bool worldSpace, bool hasPose, Vector3 position, Quaternion rotation)
		{
			Component component = original as Component;
			GameObject source = component != null ? component.gameObject : original as GameObject;
			if (ReferenceEquals(source, null))
				return original.CopyAsset();

			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			bool wasBuildingAsset = BuildingAsset;
			BuildingAsset = true;
			GameObject copy;
			List<GameObject> created = new List<GameObject>();
			try
			{
				copy = CopyTree(source, map, created);
				foreach (var pair in map)
					if (pair.Key is Component && !(pair.Key is Transform))
						CopyFields(pair.Key, pair.Value, map, 0);
			}
			finally
			{
				BuildingAsset = wasBuildingAsset;
			}
			copy.name = source.name + "(Clone)";

			Transform t = copy.m_Transform;
			if (hasPose)
			{
				t.position = position;
				t.rotation = rotation;
			}
			else if (parent == null || worldSpace)
			{
				t.position = source.m_Transform.position;
				t.rotation = source.m_Transform.rotation;
			}
			if (parent != null)
				t.SetParent(parent, worldSpace || hasPose);

			if (!wasBuildingAsset)
			{
				foreach (GameObject o in created)
				{
					o.m_IsAsset = false;
					Register(o);
					foreach (Component c in o.m_Components)
						if (c is MonoBehaviour)
							s_Behaviours.Add((MonoBehaviour)c);
				}
				if (copy.activeInHierarchy)
					ActivationChanged(copy, true);
			}
			return component != null ? map[component] : copy;
		}

		static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<GameObject> created)
		{
			GameObject copy = new GameObject(source.name);
			created.Add(copy);
			map[source] = copy;
			copy.m_ActiveSelf = source.m_ActiveSelf;
			copy.tag = source.tag;
			copy.layer = source.layer;
			copy.isStatic = source.isStatic;
			copy.hideFlags = source.hideFlags;

			Transform st = source.m_Transform;
			if (st is RectTransform)
				copy.AddComponent(typeof(RectTransform));
			Transform ct = copy.m_Transform;
			ct.localPosition = st.localPosition;
			ct.localRotation = st.localRotation;
			ct.localScale = st.localScale;
			map[st] = ct;
			if (st is RectTransform)
				CopyFields(st, ct, map, 0);

			foreach (Component c in source.m_Components)
			{
				if (c is Transform || c.m_Destroyed)
					continue;
				Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
				cc.m_GameObject = copy;
				if (c is Behaviour)
					((Behaviour)cc).m_Enabled = ((Behaviour)c).m_Enabled;
				copy.m_Components.Add(cc);
				map[c] = cc;
			}
			foreach (Transform child in st.m_Children)
			{
				GameObject childCopy = CopyTree(child.m_GameObject, map, created);
				childCopy.m_Transform.m_Parent = ct;
				ct.m_Children.Add(childCopy.m_Transform);
			}
			return copy;
		}

		static bool IsEngineType(Type t)
		{
			return t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
		}

		// A scene holds an event object for each saved event field of a script, so one added in
		// code starts with an empty event rather than null.
		internal static void CreateSavedEvents(Component c)
		{
			for (Type t = c.GetType(); t != null && !IsEngineType(t); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (typeof(UnityEngine.Events.UnityEvent).IsAssignableFrom(f.FieldType) && IsSaved(f, false) && f.GetValue(c) == null)
						f.SetValue(c, Activator.CreateInstance(f.FieldType));
		}

		// The engine keeps public fields and [SerializeField] ones of a script, never static,
		// read-only or [NonSerialized] ones; its own components keep all their state.
		static bool IsSaved(FieldInfo f, bool engineOwned)
		{
			if (f.IsStatic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
				return false;
			return engineOwned || f.IsPublic || f.IsDefined(typeof(SerializeField), true);
		}

		static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
		{
			for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform))
					continue;
				bool engineOwned = IsEngineType(t);
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!IsSaved(f, engineOwned))
						continue;
					object value;
					if (CopyValue(f.GetValue(from), engineOwned, map, depth, out value))
						f.SetValue(to, value);
				}
			}
		}

		// The copy of a field's value; false where the engine would not save the value at all.
		static bool CopyValue(object v, bool engineOwned, Dictionary<Object, Object> map, int depth, out object copy)
		{
			copy = v;
			if (v == null || v is string)
				return true;
			Type valueType = v.GetType();
			if (valueType.IsValueType)
			{
				// A saved struct of a script keeps its references into the copied tree pointed at the
				// copy; v is a boxed copy of its own, so it is mended in place.
				if (!valueType.IsPrimitive && !valueType.IsEnum && !IsEngineType(valueType) && depth < MaxCopyDepth
					&& valueType.IsDefined(typeof(SerializableAttribute), false))
					CopyFields(v, v, map, depth + 1);
				return true;
			}
			Object o = v as Object;
			if (!ReferenceEquals(o, null))
			{
				Object mapped;
				if (map.TryGetValue(o, out mapped))
					copy = mapped;
				return true;
			}
			if (depth >= MaxCopyDepth)
				return engineOwned;
			Type type = v.GetType();
			if (type.IsArray)
			{
				Array source = (Array)v;
				Array target = Array.CreateInstance(type.GetElementType(), source.Length);
				for (int i = 0; i < source.Length; i++)
				{
					object element;
					if (CopyValue(source.GetValue(i), engineOwned, map, depth + 1, out element))
						target.SetValue(element, i);
				}
				copy = target;
				return true;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList target = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)v)
				{
					object element;
					CopyValue(item, engineOwned, map, depth + 1, out element);
					target.Add(element);
				}
				copy = target;
				return true;
			}
			if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type))
			{
				object target = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
					? Activator.CreateInstance(type, true)
					: RuntimeHelpers.GetUninitializedObject(type);
				CopyFields(v, target, map, depth + 1);
				copy = target;
				return true;
			}
			if (engineOwned && v is IDictionary)
			{
				IDictionary target = (IDictionary)Activator.CreateInstance(type);
				foreach (DictionaryEntry entry in (IDictionary)v)
					target[entry.Key] = entry.Value;
				copy = target;
				return true;
			}
			return engineOwned;
		}
	}
}
