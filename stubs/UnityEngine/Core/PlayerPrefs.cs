// Stand-in for the Unity engine's PlayerPrefs: settings kept in memory for the run (the host clears
// them on Reset); Save has nothing to write. The game-server stand-in's store (StubContext) keeps its
// data here from its socket thread, so the table takes use from two threads.
using System.Collections.Concurrent;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly ConcurrentDictionary<string, object> s_Values = new ConcurrentDictionary<string, object>();

		public static void SetInt(string key, int value) { s_Values[key] = value; }
		public static void SetFloat(string key, float value) { s_Values[key] = value; }
		public static void SetString(string key, string value) { s_Values[key] = value; }

		public static int GetInt(string key)
		{
			object v;
			return s_Values.TryGetValue(key, out v) && v is int ? (int)v : 0;
		}

		public static float GetFloat(string key)
		{
			object v;
			return s_Values.TryGetValue(key, out v) && v is float ? (float)v : 0f;
		}

		public static string GetString(string key) { return GetString(key, string.Empty); }

		public static string GetString(string key, string defaultValue)
		{
			object v;
			return s_Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
		}

		public static bool HasKey(string key) { return s_Values.ContainsKey(key); }
		public static void DeleteKey(string key) { object v; s_Values.TryRemove(key, out v); }
		public static void DeleteAll() { s_Values.Clear(); }
		public static void Save() { }
	}
}
