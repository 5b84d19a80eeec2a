// Stand-in for the Unity engine's legacy animation (Animation, AnimationClip, AnimationEvent) and
// AnimationCurve. A clip has no keyframes here and nothing is played, so it lasts no time and the events
// added to it are not kept; an Animation component, having no clips here, finds none to play.
namespace UnityEngine
{
	public class AnimationEvent
	{
		public string functionName { get; set; }

		public Object objectReferenceParameter { get; set; }

		public int intParameter { get; set; }

		public float time { get; set; }
	}

	public class AnimationClip : Object
	{
		public float length { get; }

		public void AddEvent(AnimationEvent evt)
		{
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
