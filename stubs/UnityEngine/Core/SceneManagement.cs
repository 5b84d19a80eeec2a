// Stand-in for the Unity engine's scene management. Scenes are not stored here: loading a scene runs
// the builder the host registered under its name (Host.RegisterScene) on the next frame. A single
// load first destroys every root object not kept by DontDestroyOnLoad. A scene with no builder is
// logged as not here and nothing is loaded.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}

	public struct Scene
	{
		internal int m_Handle;

		internal Scene(int handle)
		{
			m_Handle = handle;
		}

		SceneManager.SceneData Data { get { return SceneManager.Find(m_Handle); } }

		public string name { get { return Data != null ? Data.name : null; } }
		public int buildIndex { get { return Data != null ? Data.buildIndex : -1; } }
		public bool isLoaded { get { return Data != null && Data.loaded; } }

		public bool IsValid()
		{
			return Data != null;
		}

		public int rootCount { get { return GetRootGameObjects().Length; } }

		public GameObject[] GetRootGameObjects()
		{
			List<GameObject> roots = new List<GameObject>();
			foreach (GameObject go in Host.LiveObjects())
				if (go.transform.parent == null && go.m_SceneHandle == m_Handle)
					roots.Add(go);
			return roots.ToArray();
		}
	}

	public static class SceneManager
	{
		internal sealed class SceneData
		{
			public int handle;
			public string name;
			public int buildIndex;
			public bool loaded;
		}

		// Objects kept by DontDestroyOnLoad belong to this scene, which is never listed.
		internal const int DontDestroyHandle = -1;

		static readonly List<SceneData> s_Loaded = new List<SceneData>();
		static int s_NextHandle;
		static int s_Active;

		static SceneManager()
		{
			Reset();
		}

		// Back to the one untitled scene the host starts in.
		internal static void Reset()
		{
			s_Loaded.Clear();
			s_NextHandle = 0;
			s_Active = Add("Untitled", -1).handle;
		}

		static SceneData Add(string name, int buildIndex)
		{
			SceneData d = new SceneData { handle = ++s_NextHandle, name = name, buildIndex = buildIndex, loaded = true };
			s_Loaded.Add(d);
			return d;
		}

		internal static SceneData Find(int handle)
		{
			foreach (SceneData d in s_Loaded)
				if (d.handle == handle)
					return d;
			return null;
		}

		internal static int ActiveSceneHandle { get { return s_Active; } }

		public static void LoadScene(string sceneName)
		{
			LoadScene(sceneName, LoadSceneMode.Single);
		}

		public static void LoadScene(string sceneName, LoadSceneMode mode)
		{
			LoadSceneAsync(sceneName, mode);
		}

		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			AsyncOperation op = new AsyncOperation();
			Host.QueueOperation(op, () => Load(sceneName, mode));
			return op;
		}

		static void Load(string sceneName, LoadSceneMode mode)
		{
			System.Action build = Host.SceneBuilder(sceneName);
			if (build == null)
			{
				Debug.LogError("Scene '" + sceneName + "' is not here: no builder is registered for it.");
				return;
			}
			if (mode == LoadSceneMode.Single)
			{
				foreach (GameObject go in Host.LiveObjects())
					if (go.transform.parent == null && go.m_SceneHandle != DontDestroyHandle && !go.m_Destroyed)
						Host.DestroyNow(go);
				s_Loaded.Clear();
			}
			SceneData scene = Add(sceneName, Host.SceneBuildIndex(sceneName));
			int previous = s_Active;
			s_Active = scene.handle;
			try
			{
				build();
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
			if (mode == LoadSceneMode.Single)
				Time.LevelLoaded();
			else if (Find(previous) != null)
				s_Active = previous;
			foreach (GameObject go in Host.LiveObjects())
				if (go.activeInHierarchy)
					Host.SendToObject(go, "OnLevelWasLoaded", scene.buildIndex);
		}

		// Unloads at once: the scene's root objects are destroyed.
		public static bool UnloadScene(int sceneBuildIndex)
		{
			foreach (SceneData d in s_Loaded)
			{
				if (d.buildIndex != sceneBuildIndex)
					continue;
				foreach (GameObject go in new Scene(d.handle).GetRootGameObjects())
					Host.DestroyNow(go);
				d.loaded = false;
				s_Loaded.Remove(d);
				if (s_Active == d.handle && s_Loaded.Count > 0)
					s_Active = s_Loaded[0].handle;
				return true;
			}
			return false;
		}

		public static Scene GetActiveScene()
		{
			return new Scene(s_Active);
		}

		public static bool SetActiveScene(Scene scene)
		{
			if (!scene.isLoaded)
				return false;
			s_Active = scene.m_Handle;
			return true;
		}

		/// <summary>
		/// Only a scene whose stored name matches exactly is found here, and an unmatched name
		/// gives the default Scene, which is not valid; the engine also accepts the scene's path.
		/// </summary>
		public static Scene GetSceneByName(string name)
		{
			foreach (SceneData d in s_Loaded)
				if (d.name == name)
					return new Scene(d.handle);
			return new Scene();
		}

		public static Scene GetSceneAt(int index)
		{
			return new Scene(s_Loaded[index].handle);
		}
	}
}
