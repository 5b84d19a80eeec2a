#if BRAMEREN
using ND;
using Photon;
using ExitGames.Client.Photon;
using Scripts;
using Scripts.Jalmetro;
using Vallara;
#endif
using Brameren;
using System;
using System.Collections.Generic;
using UnityEngine;

public struct GadgetActivationData
{
	public int index;
	public bool active;
	public GadgetActivationFlags flags;
	// Something to randomize the paramter (i.e. random, param)
	public byte salt;
	// Global identifier of local sniper
	public short netID;

	public GadgetActivationData(int index, bool active, GadgetActivationFlags flags, byte salt)
	{
		this.index = index;
		this.active = active;
		this.flags = flags;
		this.salt = salt;
		this.netID = 0;
	}

	public int GetSeed(int bits)
	{
		return (bits & 0xFF) * salt ^ netID;
	}
	
	public int ToBits()
	{
		return (
			(index & 15)
			| (!active ? 0 : 1<<7)
			| ((flags & GadgetActivationFlags.NoEveryone) == 0 ? 0 : 1<<6)
			| (salt << 8)
			| (netID << 16)
		);
	}
	
	public static GadgetActivationData FromBits(int bits)
	{
		return new GadgetActivationData {
			index = bits & 15,
			active = (bits & (1<<7)) != 0,
			flags = ((bits & (1<<6)) == 0 ? GadgetActivationFlags.None : GadgetActivationFlags.NoEveryone),
			salt = (byte)((bits >> 8) & 0xFF),
			netID = (short)((bits >> 16) & 0xFFFF),
		};
	}
}

public static class GadgetDataFactory
{
	public static unsafe GadgetData Create(ParseCsv csv, out Dictionary<string, object> properties)
	{
		var values = new Dictionary<string, object>();

		csv.ReadAll(x => {
			csv.Skip();
			if (csv.token == ParseToken.Int) {
				values[x] = csv.value.i;
			} else if (csv.token == ParseToken.Float) {
				values[x] = csv.value.f;
			} else if (csv.token == ParseToken.Let || csv.token == ParseToken.Sym || csv.token == ParseToken.Str) {
				values[x] = csv.value.s != null && *csv.value.s != 0 ? new string(csv.value.s) : null;
			}
		});

		var cls = Type.GetType((string)values["class"]);
		var args = new Type[] { typeof(Dictionary<string, object>) };
		var obj = new object[] { values };
		properties = values;
		return (GadgetData)cls.GetConstructor(args).Invoke(obj);
	}

	public static bool Set<T>(Dictionary<string, object> values, string key, out T x, T n = default(T))
	{
		object value;
		if (!values.TryGetValue(key, out value) || (typeof(T) != typeof(string) && (value == null || value is string) && string.IsNullOrEmpty((string)value))) {
			x = n;
			return false;
		}
		x = (T)Convert.ChangeType(value, typeof(T));
		return true;
	}

	public static bool SetRange(Dictionary<string, object> values, string key, float min, float max, out float x, float n = 0f)
	{
		if (Set(values, key, out x, n)) {
			x = Mathf.Clamp(x, min, max);
			return true;
		}
		return false;
	}

	public static bool SetRange(Dictionary<string, object> values, string key, int min, int max, out int x, int n = 0)
	{
		if (Set(values, key, out x, n)) {
			x = Mathf.Clamp(x, min, max);
			return true;
		}
		return false;
	}

	public static bool SetEnum<T>(Dictionary<string, object> values, string key, out T x, T n = default(T)) where T : struct, IConvertible
	{
		object value;
		if (!values.TryGetValue(key, out value) || string.IsNullOrEmpty(Convert.ToString(value))) {
			x = n;
			return false;
		}
		x = (T)Enum.Parse(typeof(T), Convert.ToString(value).Replace('|', ','));
		return true;
	}
}
