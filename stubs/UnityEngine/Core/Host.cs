// Stand-in for the Unity engine, host side (not part of the engine's API). The start program and the
// tests drive the frame loop through it, register the code that builds each scene (and each
// resource that is not a text file), and read the captured log.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static partial class Host
	{
		// Seconds of game time per frame.
		public const float FrameStep = 1f / 30f;

		// Where Resources.Load finds text assets (by path without extension).
		public static readonly string ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");

		// Every Debug message as "Type: message"; exceptions caught from scripts are also kept whole.
		public static readonly List<string> Log = new List<string>();
		public static readonly List<Exception> Exceptions = new List<Exception>();
		public static bool LogToConsole;
		// The names of the text assets (the data's tables) that Resources.Load has read.
		public static readonly HashSet<string> LoadedTextAssets = new HashSet<string>();

		static readonly List<GameObject> s_Objects = new List<GameObject>();
		static readonly Dictionary<string, Action> s_SceneBuilders = new Dictionary<string, Action>();
		static readonly List<string> s_SceneOrder = new List<string>();
		static readonly Dictionary<string, Func<Object>> s_ResourceBuilders = new Dictionary<string, Func<Object>>();
		static readonly Dictionary<string, Object> s_BuiltResources = new Dictionary<string, Object>();
		static readonly List<KeyValuePair<AsyncOperation, Action>> s_Operations = new List<KeyValuePair<AsyncOperation, Action>>();

		internal static bool BuildingAsset;

		// One frame: queued loads complete, Start for new scripts, Update, Invoke calls and coroutines,
		// LateUpdate, end-of-frame coroutines, then the objects destroyed this frame go.
		public static void Step()
		{
			Time.BeginFrame();
			CompleteOperations();
			RunStarts();
			RunMessage("Update");
			RunInvokes();
			RunCoroutines(false);
			RunMessage("LateUpdate");
			RunCoroutines(true);
			RunDestroyQueue();
		}

		public static void Run(int frames)
		{
			for (int i = 0; i < frames; i++)
				Step();
		}

		// Steps until done() holds (checked before each frame); false if maxFrames pass first.
		public static bool RunUntil(Func<bool> done, int maxFrames)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (done())
					return true;
				Step();
			}
			return done();
		}

		// Back to a fresh start: every object destroyed, queued work dropped, PlayerPrefs cleared,
		// time, random seed, settings and log back to their first values. Registered scene and
		// resource builders stay unless forgetBuilders.
		public static void Reset(bool forgetBuilders = false)
		{
			foreach (GameObject go in s_Objects.ToArray())
				if (!go.m_Destroyed && go.transform.parent == null)
					DestroyNow(go);
			foreach (Object asset in s_BuiltResources.Values)
				DestroyAsset(asset);
			s_Objects.Clear();
			s_Behaviours.Clear();
			s_Coroutines.Clear();
			s_Invokes.Clear();
			s_DestroyQueue.Clear();
			s_Operations.Clear();
			s_BuiltResources.Clear();
			LoadedTextAssets.Clear();
			if (forgetBuilders)
			{
				s_SceneBuilders.Clear();
				s_SceneOrder.Clear();
				s_ResourceBuilders.Clear();
			}
			BuildingAsset = false;
			lock (Log)
			{
				Log.Clear();
				Exceptions.Clear();
			}
			PlayerPrefs.DeleteAll();
			Time.Reset();
			Random.InitState(0);
			Application.Reset();
			SceneManagement.SceneManager.Reset();
		}

		// The code that builds the objects of a scene, run when the game loads that scene by name.
		// Scenes get build indices in the order they are registered.
		public static void RegisterScene(string name, Action build)
		{
			if (!s_SceneBuilders.ContainsKey(name))
				s_SceneOrder.Add(name);
			s_SceneBuilders[name] = build;
		}

		// The code that makes a resource (a prefab, a data asset) that Resources.Load finds under this
		// path. It runs on first load; game objects made while it runs are assets, not in any scene.
		public static void RegisterResource(string path, Func<Object> build)
		{
			s_ResourceBuilders[path] = build;
			s_BuiltResources.Remove(path);
		}

		// ---- for the engine stand-in ----

		internal static Action SceneBuilder(string name)
		{
			Action build;
			return s_SceneBuilders.TryGetValue(name, out build) ? build : null;
		}

		internal static int SceneBuildIndex(string name)
		{
			return s_SceneOrder.IndexOf(name);
		}

		internal static Object RegisteredResource(string path)
		{
			Object asset;
			if (s_BuiltResources.TryGetValue(path, out asset))
				return asset;
			Func<Object> build;
			if (!s_ResourceBuilders.TryGetValue(path, out build))
				return null;
			bool was = BuildingAsset;
			BuildingAsset = true;
			try
			{
				asset = build();
			}
			finally
			{
				BuildingAsset = was;
			}
			s_BuiltResources[path] = asset;
			return asset;
		}

		static void DestroyAsset(Object asset)
		{
			if (ReferenceEquals(asset, null))
				return;
			GameObject go = asset as GameObject;
			if (!ReferenceEquals(go, null))
				DestroyNow(go);
			asset.m_Destroyed = true;
		}

		internal static void Register(GameObject go)
		{
			go.m_SceneHandle = SceneManagement.SceneManager.ActiveSceneHandle;
			if (!go.m_IsAsset)
				s_Objects.Add(go);
		}

		internal static List<GameObject> LiveObjects()
		{
			s_Objects.RemoveAll(go => go.m_Destroyed);
			return new List<GameObject>(s_Objects);
		}

		// Work that completes at the start of the next frame, then marks the operation done.
		internal static void QueueOperation(AsyncOperation op, Action complete)
		{
			s_Operations.Add(new KeyValuePair<AsyncOperation, Action>(op, complete));
		}

		static void CompleteOperations()
		{
			var due = s_Operations.ToArray();
			s_Operations.Clear();
			foreach (var entry in due)
			{
				try
				{
					entry.Value();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
				entry.Key.m_IsDone = true;
			}
		}

		// Scripts may log from other threads (socket callbacks), so the log is locked.
		internal static void WriteLog(LogType type, string message, Exception exception)
		{
			lock (Log)
			{
				Log.Add(type + ": " + message);
				if (exception != null)
					Exceptions.Add(exception);
				if (LogToConsole)
					Console.WriteLine(type + ": " + (exception != null ? exception.ToString() : message));
			}
			try
			{
				Application.NotifyLog(message, exception != null ? exception.StackTrace ?? string.Empty : string.Empty, type);
			}
			catch (Exception e)
			{
				// A failing log listener is not logged again, which could loop.
				lock (Log)
					Exceptions.Add(e);
			}
		}
	}
}
