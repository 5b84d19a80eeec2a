// Stand-in for the Unity engine's legacy animation (Animation, AnimationClip, AnimationEvent) and
// AnimationCurve. A clip holds its length and the events added to it; nothing is played, and an Animation
// component, having no clips here, finds none to play.
using System.Collections.Generic;

namespace UnityEngine
{
	public class AnimationEvent
	{
		public string functionName { get; set; } = string.Empty;

		public Object objectReferenceParameter { get; set; }

		public int intParameter { get; set; }

		public float time { get; set; }
	}

	public class AnimationClip : Object
	{
		readonly List<AnimationEvent> _events = new List<AnimationEvent>();

		// No keyframes here, so a clip lasts no time.
		public float length { get; }

		public void AddEvent(AnimationEvent evt)
		{
			_events.Add(evt);
		}
	}

	public class Animation : Behaviour
	{
		public bool Play(string animation)
		{
			return false;
		}
	}

	public class AnimationCurve
	{
	}
}
