using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The physics body of a character. Awake, its limbs are simulated rigid bodies thrown about by
/// hits; put to sleep, the limbs are held again and blend back from the pose they fell in to the
/// animated pose over blendDuration seconds.
/// </summary>
[Serializable]
public class Ragdoll
{
	public List<RagdollBone> bones;
	public RagdollBone leftLeg;
	public RagdollBone rightLeg;
	public RagdollBone head;
	public List<Rigidbody> rigidbodies;
	public List<CharacterJoint> joints;

	public float blendDuration = 0.5f;

	/// <summary>
	/// True while the limbs are simulated.
	/// </summary>
	public bool awake { get; private set; }

	public bool sleeping { get { return !awake; } }

	/// <summary>
	/// A frozen body that died: it falls as one block and never gets up.
	/// </summary>
	public bool permaFreeze { get; private set; }

	public bool blending { get; private set; }

	/// <summary>
	/// 0 when the blend starts (sleep pose), 1 when it ends (animated pose).
	/// </summary>
	public float blendTime { get; private set; }

	/// <summary>
	/// For the first blended frame only: how far the character must move to stand under the
	/// sleeping hips, and the turn from where it faces to where the body lies.
	/// </summary>
	public Vector3 hipsSleepOffset { get; private set; }
	public Vector3 animateDirection { get; private set; }
	public Vector3 sleepDirection { get; private set; }

	/// <summary>
	/// Lets the limbs go and hands each rigid body to impulse (e.g. to push it away from a blast).
	/// </summary>
	public void WakeUp(Action<Rigidbody> impulse)
	{
		awake = true;
		blending = false;
		for (int i = 0; i < rigidbodies.Count; i++)
		{
			Rigidbody r = rigidbodies[i];
			if (r == null)
			{
				continue;
			}
			r.isKinematic = false;
			if (impulse != null)
			{
				impulse(r);
			}
		}
	}

	/// <summary>
	/// Holds the limbs where they lie, records that pose and starts blending out of it; returns
	/// which way the body lies: 1 face up, -1 face down.
	/// </summary>
	public int Sleep()
	{
		for (int i = 0; i < bones.Count; i++)
		{
			RagdollBone b = bones[i];
			if (b.transform != null)
			{
				b.sleepPosition = b.transform.position;
				b.sleepRotation = b.transform.rotation;
			}
		}
		for (int i = 0; i < rigidbodies.Count; i++)
		{
			if (rigidbodies[i] != null)
			{
				rigidbodies[i].isKinematic = true;
			}
		}

		Transform hips = bones[0].transform;
		Transform root = hips.root;

		Vector3 offset = hips.position - root.position;
		offset.y = 0f;
		hipsSleepOffset = offset;

		Vector3 lying = (head != null && head.transform != null) ? head.transform.position - hips.position : root.forward;
		lying.y = 0f;
		Vector3 facing = root.forward;
		facing.y = 0f;
		sleepDirection = lying.sqrMagnitude > 0f ? lying.normalized : Vector3.forward;
		animateDirection = facing.sqrMagnitude > 0f ? facing.normalized : Vector3.forward;

		awake = false;
		blending = true;
		blendTime = 0f;

		return Vector3.Dot(hips.forward, Vector3.up) < 0f ? -1 : 1;
	}

	/// <summary>
	/// The limbs stay held in the pose they have; only the body as a whole falls.
	/// </summary>
	public void PermaFreeze()
	{
		permaFreeze = true;
		awake = true;
		blending = false;
		for (int i = 0; i < rigidbodies.Count; i++)
		{
			if (rigidbodies[i] != null)
			{
				rigidbodies[i].isKinematic = true;
			}
		}
	}

	/// <summary>
	/// One frame of the blend, after the animator has posed the limbs: each limb is set between
	/// its sleep pose and its animated pose.
	/// </summary>
	public void UpdateBlend()
	{
		// The move and turn under the body are applied once, on the first blended frame.
		hipsSleepOffset = Vector3.zero;
		animateDirection = sleepDirection;

		blendTime = Mathf.Clamp01(blendTime + Time.deltaTime / Mathf.Max(blendDuration, 0.001f));
		for (int i = 0; i < bones.Count; i++)
		{
			RagdollBone b = bones[i];
			if (b.transform == null)
			{
				continue;
			}
			b.transform.rotation = Quaternion.Slerp(b.sleepRotation, b.transform.rotation, blendTime);
			if (i == 0)
			{
				b.transform.position = Vector3.Lerp(b.sleepPosition, b.transform.position, blendTime);
			}
		}
		if (blendTime >= 1f)
		{
			blending = false;
		}
	}
}
