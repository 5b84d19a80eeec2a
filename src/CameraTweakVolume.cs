/*
 * Trigger volume that, depending on its target, registers itself on a player's thief, a spectator
 * camera, or a spectated controller while they are inside it. ComputeInfluence maps a position
 * onto the volume's shape. A line clamps the position to a segment, a point snaps it to the
 * origin, and a plane projects points on or behind the plane onto it. Start converts the local
 * shape fields to world space once, so later transform changes are not picked up. GetDesiredLayer
 * gives the physics layer that matches the target.
 */
using Brameren;
using System;
using UnityEngine;

public class CameraTweakVolume : MonoBehaviour
{
	public enum Target
	{
		Thief				= 0,
		SpectatorCamera		= 1,
		SpectatorTarget		= 2
	}

	public enum Type
	{
		Line				= 0,
		Point				= 1,
		Plane				= 2
	}

	#region		fields

	public Type			_type				= Type.Line;

	public Target		_target				= Target.Thief;

	public float		_lerpSpeed			= 10.0f;

	public bool			_instantCut			= false;



	public Vector3		_localOriginA;
	/// <summary>
	/// Segment end point, used only by the line type.
	/// </summary>
	public Vector3		_localOriginB		= new Vector3(	0, 0,	0 );// line only

	public Quaternion	_localOrientation	= Quaternion.identity; // plane only

	/// <summary>
	/// Stored as (normal, -d) so that dotting it with (p, 1) gives the signed distance of p.
	/// </summary>
	private Vector4		_planeEquation;
	private Vector3		_tangent;
	private Vector3		_origin;
	private float		_segmentLengthSqr;

	/// <summary>
	/// The collider whose entry claimed the thief's TweakVolume; only that same collider leaving
	/// releases it.
	/// </summary>
	private Collider	_enteringCollider;
	#endregion





	private void Start()
	{
		switch ( _type )
		{
		case Type.Plane:
			{
				// A rotated unit vector stays unit length, so the plane equation yields true
				// distances.
				Vector3 normal		= transform.rotation * _localOrientation * Vector3.forward;

				_origin 			= transform.TransformPoint( _localOriginA );

				float  translation  = Vector3.Dot(normal, _origin);

				_planeEquation.Set( normal.x, normal.y, normal.z, -translation );
			}
			break;

		case Type.Line:
			//calculate line parameters
			_origin			= transform.TransformPoint( _localOriginA );
			// The full, unnormalized segment vector; its squared length normalizes the projection
			// parameter.
			_tangent		= transform.TransformPoint( _localOriginB ) - _origin;
			_segmentLengthSqr = _tangent.sqrMagnitude;
			break;

		case Type.Point:
			_origin			= transform.TransformPoint( _localOriginA );
			break;
		}
	}

	public bool ComputeInfluence( Vector3 at, out Vector3 tweakedAt )
	{
		bool inside = false;

		switch ( _type )
		{
		case Type.Line:
			tweakedAt	= ClosestPointToLine( at );
			inside		= true;//lines are perpetual
			break;

		case Type.Plane:
			inside		= ClipToPlane( at, out tweakedAt );
			break;

		case Type.Point:
			tweakedAt 	= _origin;
			inside		= true;
			break;

		// An unknown type leaves the position unchanged and reports it outside.
		default:
			tweakedAt	= at;
			break;
		}

		return	inside;
	}

	private bool ClipToPlane( Vector3 p, out Vector3 clippedPos )
	{
		bool clipped		= false;
		float distToPlane	= (p.x * _planeEquation.x + p.y * _planeEquation.y + p.z * _planeEquation.z + _planeEquation.w);

		// With normal (0,1,0) and w -2, a point at y 1 gets distance -1 and is pushed to y 2;
		// points in front of the plane are left as they are.
		if( 0.0f >= distToPlane )
		{
			clippedPos	= p -new Vector3( _planeEquation.x, _planeEquation.y, _planeEquation.z )*distToPlane;
			clipped		= true;
		}
		else
		{
			clippedPos	= p;
		}

		return	clipped;
	}

	private Vector3 ClosestPointToLine( Vector3 p )
	{
		//project p over the segment
		float t = (Vector3.Dot( (p-_origin), (_tangent) )) / _segmentLengthSqr;

		t = Mathf.Clamp01(t);

		return	(_origin + _tangent*t);
	}

	private void OnTriggerEnter(Collider c)
	{
		switch( _target )
		{
		case Target.Thief:
			ThiefController controller = GetController( c, true );
			// The first volume entered wins; an already assigned TweakVolume is not replaced.
			if ( null != controller && controller.thief.TweakVolume == null ) {
				_enteringCollider = c;
				controller.thief.TweakVolume = this;
			}
			break;

		case Target.SpectatorCamera:
			ThiefCamera camera = GetThiefCamera( c );
			if ( null != camera ) {
				camera.OnEnteredSpectatorTweakVolume( this );
			}
			break;

		case Target.SpectatorTarget:
			ThiefController spectatorTarget = GetController( c , false );
			if ( null != spectatorTarget && spectatorTarget.thief.SpectatorTweakVolume == null ) {
				spectatorTarget.thief.SpectatorTweakVolume = this;
			}
			break;
		}
	}

	private void OnTriggerExit(Collider c)
	{
		switch( _target )
		{
		case Target.Thief:
			// Ignores exits by any collider other than the one that made the claim.
			if ( _enteringCollider == c ) {
				ThiefController controller = GetController( c, true );
				if ( null != controller ) {
					Thief thief = controller.thief;
					if ( thief.TweakVolume == this ) {
						thief.TweakVolume = null;
					}
				}
				_enteringCollider = null;
			}
			break;

		case Target.SpectatorCamera:
			ThiefCamera camera = GetThiefCamera( c );
			if ( null != camera ) {
				camera.OnExitedSpectatorTweakVolume( this );
			}
			break;

		case Target.SpectatorTarget:
			ThiefController spectatorTarget = GetController( c , false );
			if ( null != spectatorTarget && spectatorTarget.thief.SpectatorTweakVolume == this ) {
				spectatorTarget.thief.SpectatorTweakVolume = null;
			}
			break;
		}

	}

	private ThiefCamera GetThiefCamera( Collider c )
	{
		return c.GetComponent<ThiefCamera>();
	}


	private ThiefController GetController( Collider c, bool ignoreBots )
	{
		ThiefController 	tc		= null;
		//find a player associated with the collider
		Thief				thief	= c.GetComponentInParent<Thief>();
		if( ignoreBots )
		{
			if ( null != thief ) {
				// With ignoreBots set, the as-cast turns every controller that is not a
				// ThiefPlayer into null.
				ThiefPlayer player	= thief.controller as ThiefPlayer;
				tc					= player;
			}
		}
		else
		{
			if ( null != thief ) {
		  		tc					= thief.controller;
			}
		}

		return tc;
	}

	public int GetDesiredLayer()
	{
		return GetDesiredLayer(_target);
	}

	public static int GetDesiredLayer(Target target)
	{
		// A target not matched below gets layer 0.
		int layer = 0;

		switch(target)
		{
		case Target.Thief:
		case Target.SpectatorTarget:
			layer = LayerMask.NameToLayer("Camera Tweaks");
			break;
		case Target.SpectatorCamera:
			layer = LayerMask.NameToLayer("Spectator Camera Tweaks");
			break;
		}

		return layer;
	}
}
