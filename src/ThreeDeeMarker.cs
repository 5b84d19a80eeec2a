using UnityEngine;

/// <summary>
/// Three dee marker
/// </summary>
public class ThreeDeeMarker : MonoBehaviour
{
	/// <summary>
	/// The type of the marker
	/// </summary>
	public ThreeDeeMarkerType type;

	/// <summary>
	/// The target transform
	/// </summary>
	public Transform target;
	
	/// <summary>
	/// The OnEnable() method
	/// </summary>
	protected void OnEnable()
	{
		ThreeDeeMarkerManager.Add(this);
	}

	/// <summary>
	/// The OnDisable() method
	/// </summary>
	protected void OnDisable()
	{
		ThreeDeeMarkerManager.Remove(this);
	}
	
	/// <summary>
	/// Changes the type
	/// </summary>
	public void ChangeType(ThreeDeeMarkerType newType)
	{
		// The manager files markers by type, so an enabled marker is removed under its old type
		// and re-added under the new one.
		if(type != newType)
		{
			// A disabled marker is not registered, so it is only retyped and OnEnable adds it
			// later.
			if(enabled)
			{
				ThreeDeeMarkerManager.Remove(this);
			}
			
			type = newType;
			
			if(enabled)
			{
				ThreeDeeMarkerManager.Add(this);
			}
		}
	}
}
