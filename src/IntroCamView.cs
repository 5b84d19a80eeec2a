/*
 * Holds one intro camera shot: position, rotation, sideways drift speed and field of view, which
 * IntroCam applies when the timer reaches that view's index.
 */
using UnityEngine;

public class IntroCamView : ScriptableObject 
{
	public Vector3 position;
	public Quaternion rotation;
	public float parallax;
	public float fieldOfView = 75f;
}
