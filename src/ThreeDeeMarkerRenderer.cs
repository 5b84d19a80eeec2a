using UnityEngine;

/// <summary>
/// Three dee marker renderer
/// </summary>
public class ThreeDeeMarkerRenderer : GameAgent
{
	#region Statics

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="ThreeDeeMarkerRenderer"/> hide.
	/// </summary>
	/// <value>
	/// <c>true</c> if hide; otherwise, <c>false</c>.
	/// </value>
	public static bool Hide { get; set; }

	#endregion

	// public

	/// <summary>
	/// The minimum dot product for culling
	/// </summary>
	public float minDot;

	// methods
	
	/// <summary>
	/// The LateUpdate() method.
	/// </summary>
	protected void LateUpdate()
	{
		// Markers are culled against this camera's forward direction using minDot, then drawn
		// after the camera has rendered.
		Transform tX = transform;
		ThreeDeeMarkerManager.Update(tX.position, tX.forward, minDot, Time.deltaTime);
	}
		
	/// <summary>
	/// The OnPostRender() method
	/// </summary>
	protected void OnPostRender()
	{
		if (Hide)
		{
			return;
		}
		// The shared marker mesh is drawn in world space, hence zero position and identity
		// rotation.
		GameController.assets.threeDeeMarkerMaterial.SetPass(0);
		Graphics.DrawMeshNow(ThreeDeeMarkerManager.mesh, Vector3.zero, Quaternion.identity);
	}
}
