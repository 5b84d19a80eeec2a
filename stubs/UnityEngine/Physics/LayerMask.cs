// Stand-in for the Unity engine's LayerMask: a bit mask of layers that converts to and from int, and the
// lookup of layers by name. The engine's built-in layers keep their numbers. The project's own layer names
// live in its settings, which are not among these scripts: here each other name takes the next free user
// layer (8 to 31) the first time it is asked for, and keeps it; with all of them taken a new name has no
// layer (-1), as an unknown name has in the engine.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct LayerMask
	{
		const int FirstUserLayer = 8;
		const int LayerCount = 32;

		static readonly Dictionary<string, int> s_Layers = new Dictionary<string, int>
		{
			{ "Default", 0 },
			{ "TransparentFX", 1 },
			{ "Ignore Raycast", 2 },
			{ "Water", 4 },
			{ "UI", 5 },
		};
		static int s_NextUserLayer = FirstUserLayer;

		int m_Mask;

		public static implicit operator int(LayerMask mask)
		{
			return mask.m_Mask;
		}

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask mask;
			mask.m_Mask = intVal;
			return mask;
		}

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName))
				return -1;
			int layer;
			if (s_Layers.TryGetValue(layerName, out layer))
				return layer;
			if (s_NextUserLayer >= LayerCount)
				return -1;
			layer = s_NextUserLayer++;
			s_Layers[layerName] = layer;
			return layer;
		}

		public static int GetMask(params string[] layerNames)
		{
			int mask = 0;
			foreach (string name in layerNames)
			{
				int layer = NameToLayer(name);
				if (layer >= 0)
					mask |= 1 << layer;
			}
			return mask;
		}
	}
}
