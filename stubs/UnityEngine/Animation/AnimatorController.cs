// Stand-in for the Unity engine's animator controllers (RuntimeAnimatorController, AnimatorOverrideController,
// AnimationClipPair). Controller assets are not here, so a controller holds no clips; an override
// controller holds its base controller and override pairs and lists the base controller's clips.
namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
		public virtual AnimationClip[] animationClips
		{
			get { return new AnimationClip[0]; }
		}
	}

	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		public AnimationClipPair[] clips { get; set; } = new AnimationClipPair[0];

		public override AnimationClip[] animationClips
		{
			get { return runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0]; }
		}
	}

	public class AnimationClipPair
	{
	}
}
