// Stand-in for the Unity engine's Resources, TextAsset and ResourceRequest. A path names either a
// resource the host registered (Host.RegisterResource: prefabs and data assets built in code) or a
// text file under Host.ResourcesPath with any extension, loaded as a TextAsset. Anything else is
// not here and loads as null. Asynchronous loads complete on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] m_Bytes;

		internal TextAsset(string name, byte[] bytes)
		{
			this.name = name;
			m_Bytes = bytes;
		}

		public string text
		{
			get
			{
				int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
			}
		}
	}

	public sealed class ResourceRequest : AsyncOperation
	{
		internal Object m_Asset;

		public Object asset { get { return m_Asset; } }
	}

	public static class Resources
	{
		static readonly Dictionary<string, Object> s_BuiltIn = new Dictionary<string, Object>();

		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		public static T Load<T>(string path) where T : Object
		{
			return (T)Load(path, typeof(T));
		}

		public static Object Load(string path, Type systemTypeInstance)
		{
			Object registered = Host.RegisteredResource(path);
			if (!ReferenceEquals(registered, null))
				return systemTypeInstance.IsInstanceOfType(registered) ? registered : null;
			if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
				return null;
			string file = FindFile(path);
			if (file == null)
				return null;
			Host.LoadedTextAssets.Add(path);
			return new TextAsset(Path.GetFileName(path), File.ReadAllBytes(file));
		}

		// The file at this path under Host.ResourcesPath, whatever its extension (names compared
		// without regard to case, as the engine does).
		static string FindFile(string path)
		{
			string full = Path.Combine(Host.ResourcesPath, path.Replace('/', Path.DirectorySeparatorChar));
			string dir = Path.GetDirectoryName(full);
			string name = Path.GetFileName(full);
			if (!Directory.Exists(dir))
				return null;
			List<string> files = new List<string>(Directory.GetFiles(dir));
			files.Sort(StringComparer.Ordinal);
			foreach (string f in files)
				if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
					return f;
			return null;
		}

		public static ResourceRequest LoadAsync(string path)
		{
			return LoadAsync(path, typeof(Object));
		}

		public static ResourceRequest LoadAsync(string path, Type type)
		{
			ResourceRequest request = new ResourceRequest();
			Host.QueueOperation(request, () => request.m_Asset = Load(path, type));
			return request;
		}

		public static void UnloadAsset(Object assetToUnload)
		{
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			AsyncOperation op = new AsyncOperation();
			Host.QueueOperation(op, () => { });
			return op;
		}

		// The engine's built-in assets (a font): a plain object of that type, one per path.
		public static T GetBuiltinResource<T>(string path) where T : Object
		{
			Object asset;
			if (!s_BuiltIn.TryGetValue(path, out asset))
			{
				asset = (Object)Activator.CreateInstance(typeof(T), true);
				asset.name = Path.GetFileNameWithoutExtension(path);
				s_BuiltIn[path] = asset;
			}
			return (T)asset;
		}
	}
}
