using System;
using Brameren;
using UnityEngine;

/// <summary>
/// 	Ragdoll bone stores the transform of the limb, as well as the its initial position and rotation.
/// This is used by the reset "sleep" feature of the ragdoll so a dead character lays in the same place it
/// originally started.
/// </summary>
[Serializable]
public class RagdollBone
{
	/// <summary>
	/// The limb that is returned to the sleep pose.
	/// </summary>
	public Transform transform;
	/// <summary>
	/// Recorded rest values restored when the ragdoll goes to sleep.
	/// </summary>
	public Vector3 sleepPosition;
	public Quaternion sleepRotation;
}
