// Stand-in for the Unity engine's HideFlags and SendMessageOptions.
using System;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		DontSave = 52,
		HideAndDontSave = 61
	}

	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
