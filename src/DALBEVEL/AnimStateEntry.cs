using System;
using UnityEngine;

namespace DALBEVEL
{
	/// <summary>
	/// State machine behaviour that reports the animator states it enters and leaves, so a screen
	/// can subscribe through Animator.GetBehaviours and react to its own animation states.
	/// </summary>
	public class AnimStateEntry : StateMachineBehaviour
	{
		public event Action<AnimatorStateInfo> OnEntry;
		public event Action<AnimatorStateInfo> OnExit;

		public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
			if (null != OnEntry)
			{
				OnEntry(stateInfo);
			}
		}

		public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
			if (null != OnExit)
			{
				OnExit(stateInfo);
			}
		}
	}
}
