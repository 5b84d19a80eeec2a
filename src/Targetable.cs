/*
 * Keeps a static list of targets. For the local sniper, it adds this object's target display to
 * the scoped UI once the camera is more than 0.5 units away, and removes it when the camera comes
 * closer or the object is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

public class Targetable : MonoBehaviour
{
	/// <summary>
	/// One list shared by all instances. OnEnable adds to it, and both OnDisable and OnDestroy
	/// remove; a second Remove simply finds nothing.
	/// </summary>
	public static List<Targetable> targets = new List<Targetable>();
	
	public bool looping;
	GameController gameController;
	bool setup = false;
		public bool aiTarget = true;
	/// <summary>
	/// A squared distance of 0.25 means the threshold is 0.5 units.
	/// </summary>
	private float minDistanceSqr = 0.25f;

	protected void OnEnable()
	{
		this.gameController = GameController.instance;
		// Non-AI targets only join the list if a local sniper exists at enable time.
		if ( this.aiTarget || (this.gameController != null && this.gameController.localSniper != null) ) targets.Add( this );
		// Resetting here lets the display be added again after the object is re-enabled.
		setup = false;
	}

	protected void OnDisable()
	{
		if ( this.gameController != null && this.gameController.localSniper != null ) this.gameController.localSniper.sniperUI.RemoveTargetDisplay( this );
		targets.Remove( this );
	}

	protected void OnDestroy()
	{
		targets.Remove( this );
	}

	protected void Update()
	{
		// Requires gameController to be set; OnEnable reads GameController.instance, which may be
		// null, so it is read again here until it is available.
		if ( this.gameController == null ) this.gameController = GameController.instance;
		if ( this.gameController == null ) return;
		if ( this.gameController.localSniper != null )
		{
			var sqrDist = (this.gameController.gameCamera.mainCamera.transform.position - this.transform.position).sqrMagnitude;

			// The display is added or removed only while the scoped UI is showing, so a crossing
			// of the 0.5 threshold while unscoped is picked up on the first scoped frame
			// afterward.
			if ( !setup && sqrDist > minDistanceSqr && this.gameController.localSniper.sniperUI != null && this.gameController.localSniper.sniperUI.showingScopedUI )
			{
				this.gameController.localSniper.sniperUI.AddTargetDisplay( this );
				setup = true;
			}
			else if ( setup && sqrDist <= minDistanceSqr && this.gameController.localSniper.sniperUI != null && this.gameController.localSniper.sniperUI.showingScopedUI )
			{
				this.gameController.localSniper.sniperUI.RemoveTargetDisplay( this );
				setup = false;
			}
		}
	}
}
