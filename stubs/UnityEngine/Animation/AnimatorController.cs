// Stand-in for the Unity engine's animator controllers (RuntimeAnimatorController, AnimatorOverrideController,
// AnimationClipPair). Controller assets are not here, so a controller holds no clips, nor does an override
// controller's base; an override controller holds its base controller and override pairs.
namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
		public AnimationClip[] animationClips
		{
			get { return new AnimationClip[0]; }
		}
	}

	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		public AnimationClipPair[] clips { get; set; }
	}

	public class AnimationClipPair
	{
	}
}
