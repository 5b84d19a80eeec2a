/*
 * Drives the page-wipe Animator through its forward and back triggers and tracks whether it is at
 * rest. GoForwards and GoBackward fire a trigger and mark the wiper busy. AnimStateEntry
 * behaviours on the Animator report each state entry while the component is enabled, and entering
 * the idle state sets Idle back to true. MaskPageSpread polls Idle and follows _wipeAmount during
 * a page turn.
 */
using UnityEngine;

namespace DALBEVEL
{
	/// <summary>
	/// Handles state transition changes for the MaskPageWiperAnimation. Setting the animation state
	/// brings the wiper to the left, right or center of the book.
	/// </summary>
	[RequireComponent(typeof(Animator))]
	public class MaskPageWiper : MonoBehaviour
    {
		/// <summary>
		/// MaskPageSpread reads this as the wipe progress while Idle is false. Nothing in this
		/// class writes it.
		/// </summary>
		public float _wipeAmount;
		
		private Animator _animator;
    	private int _animIdBack;
		private int _animIdForward;
		private int _animIdStateIdle;
		private int _animIdStateBack;
		private int _animIdStateForward;

		public bool Idle { get; private set; }

	    // Use this for initialization
	    private void Awake ()
	    {
			_animator				= GetComponent<Animator>();
			_animIdBack				= Animator.StringToHash("back");
			_animIdForward			= Animator.StringToHash("forward");
			_animIdStateIdle		= Animator.StringToHash("wiper_idle");
			_animIdStateBack		= Animator.StringToHash("wiper_back");
			_animIdStateForward		= Animator.StringToHash("wiper_forward");
			Idle					= true; 
		}

		private void OnEnable()
		{
			RegisterAnimationCallbacks();
		}
		private void OnDisable()
		{
			UnregisterAnimationCallbacks();
		}

		private void RegisterAnimationCallbacks()
		{
			// Subscriptions are tied to OnEnable and OnDisable, so a disabled wiper stops updating
			// Idle.
			foreach(AnimStateEntry behaviour in _animator.GetBehaviours<AnimStateEntry>() )
			{
				behaviour.OnEntry += OnEnterAnimationState;
			}
		}
		
		private void UnregisterAnimationCallbacks()
		{
			foreach(AnimStateEntry behaviour in _animator.GetBehaviours<AnimStateEntry>() )
			{
				behaviour.OnEntry -= OnEnterAnimationState;
			}
		}

		private void OnEnterAnimationState(AnimatorStateInfo si)
		{
			if(si.shortNameHash == _animIdStateIdle)
			{
				Idle = true;
			}
			else if(si.shortNameHash == _animIdStateBack || si.shortNameHash == _animIdStateForward)
			{
				Idle = false;
			}
		}
		
		public void GoForwards()
		{
			// Clearing the opposite trigger first keeps a pending back request from firing after
			// this forward one.
			_animator.ResetTrigger(_animIdBack);
			_animator.SetTrigger(_animIdForward);
			// Idle is cleared at once because the trigger only takes effect on a later Animator
			// update, and pollers must not see idle in between.
			Idle = false;
		}
		
		public void GoBackward()
		{
			_animator.ResetTrigger(_animIdForward);
			_animator.SetTrigger(_animIdBack);
			Idle = false;
		}
	}
}
