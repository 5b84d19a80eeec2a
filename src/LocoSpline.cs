/*
 * Takes the spline's speed from the Animator's root motion, so the speed follows the animation
 * frame by frame.
 */
using UnityEngine;

public class LocoSpline : Spline
{
	internal Animator animator;

	protected void Start()
	{
		base.Start();
		animator = GetComponent<Animator>();
	}

	/// <summary>
	/// Speed is distance over frame time, so a 0.1-unit step in a 0.02-second frame gives 5 units
	/// per second.
	/// </summary>
	protected void OnAnimatorMove()
	{
		speed = (animator.deltaPosition / Time.deltaTime).magnitude;
	}
}
