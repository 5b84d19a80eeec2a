// Stand-in helper for Photon PUN: PUN reaches its callbacks (OnJoinedRoom, ...) and the [PunRPC]
// methods of a component by name; this finds such a method on a component, with parameters that
// fit the arguments, and calls it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

internal static class PunCalls
{
	const BindingFlags DeclaredInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	static readonly Dictionary<KeyValuePair<Type, string>, List<MethodInfo>> cache = new Dictionary<KeyValuePair<Type, string>, List<MethodInfo>>();

	/// <summary>
	/// Methods called name on the type and its bases, most derived first. An override or a method
	/// that hides one with the same parameters stands for it, as a call by name finds only that one.
	/// </summary>
	static List<MethodInfo> Methods(Type type, string name)
	{
		var key = new KeyValuePair<Type, string>(type, name);
		List<MethodInfo> found;
		if (cache.TryGetValue(key, out found))
			return found;
		found = new List<MethodInfo>();
		var signatures = new HashSet<string>();
		for (var t = type; t != null && t != typeof(object); t = t.BaseType)
		{
			foreach (var m in t.GetMethods(DeclaredInstance))
			{
				if (m.Name != name)
					continue;
				var sig = string.Join(",", Array.ConvertAll(m.GetParameters(), p => p.ParameterType.FullName));
				if (signatures.Add(sig))
					found.Add(m);
			}
		}
		cache[key] = found;
		return found;
	}

	static bool Fits(ParameterInfo[] ps, object[] args)
	{
		for (int i = 0; i < args.Length; i++)
		{
			var type = ps[i].ParameterType;
			var arg = args[i];
			if (arg == null ? type.IsValueType : !type.IsInstanceOfType(arg))
				return false;
		}
		return true;
	}

	static void Call(MethodInfo m, object target, object[] args)
	{
		try
		{
			m.Invoke(target, args);
		}
		catch (TargetInvocationException e)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
		}
	}

	/// <summary>
	/// Calls the method called name whose parameters take args; returns whether there was one.
	/// </summary>
	internal static bool Message(object target, string name, object[] args)
	{
		bool called = false;
		foreach (var m in Methods(target.GetType(), name))
		{
			var ps = m.GetParameters();
			if (ps.Length == args.Length && Fits(ps, args))
			{
				Call(m, target, args);
				called = true;
			}
		}
		return called;
	}

	/// <summary>
	/// Calls each [PunRPC] method called name that takes args, or args and then a PhotonMessageInfo;
	/// returns whether there was one.
	/// </summary>
	internal static bool Rpc(object target, string name, object[] args)
	{
		bool called = false;
		foreach (var m in Methods(target.GetType(), name))
		{
			if (!m.IsDefined(typeof(PunRPC), true))
				continue;
			var ps = m.GetParameters();
			if (ps.Length == args.Length && Fits(ps, args))
			{
				Call(m, target, args);
				called = true;
			}
			else if (ps.Length == args.Length + 1 && ps[args.Length].ParameterType == typeof(PhotonMessageInfo) && Fits(ps, args))
			{
				var withInfo = new object[args.Length + 1];
				args.CopyTo(withInfo, 0);
				withInfo[args.Length] = new PhotonMessageInfo();
				Call(m, target, withInfo);
				called = true;
			}
		}
		return called;
	}
}
