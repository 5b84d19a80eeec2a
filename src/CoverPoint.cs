/*
 * Cover points form a directed graph, with forward links in destinations and backward links in
 * previous. Each instance adds itself to the static all list on Awake, and also to exits if it is
 * a FinalDestination; OnDestroy removes it from both. The traversal methods pass through
 * intermediate nodes by following the first link until they reach a stoppable node. For inactive
 * neighbours they can look one level further through them. Lookup, taunt positioning, marker
 * placement and eviction of the leasing ThiefController are built on the same registry and links.
 */
using UnityEngine;
using System.Collections.Generic;

public class CoverPoint : MonoBehaviour {

	/// <summary>
	/// This list is filled only by Awake, and Find and FindClosest scan it linearly.
	/// </summary>
	public static List<CoverPoint> all = new List<CoverPoint>();

	public static List<CoverPoint> exits = new List<CoverPoint>();

	public CoverType type;

	public CoverExitSide exitSide;

	public CoverPoint[] destinations;

	public CoverPoint[] previous;

	public CoverHeight height = CoverHeight.High;

	public float tauntDistance = 2f;

	public bool propagateIfInactive = true;

	[HideInInspector]
	public Vector3 cameraPosition;

	[HideInInspector]
	public Quaternion cameraRotation;

	[HideInInspector]
	public Vector3 localCameraPosition = new Vector3(float.NaN, float.NaN, float.NaN);

	[HideInInspector]
	public Quaternion localCameraRotation = new Quaternion(float.NaN, float.NaN, float.NaN, float.NaN);

	public float cameraFOV;

	public bool useCamera = false;

	public Scriptable scriptedObject;

	public int coverID;

	public string coverTag;

	public bool dropPoint = true;

	public bool destructible;

	internal CoverMarker coverMarker;

	internal ThiefController leaser;

	[HideInInspector]
	public Vector3 localCoverMarkerPosition = Vector3.zero;

	[HideInInspector]
	public Vector3 localBacktrackingMarkerPosition = Vector3.zero;

	[HideInInspector]
	public bool backtrackingMarkerEnabled;

	public Vector3 GroundPosition;

	/// <summary>
	/// When IDs are duplicated, the earliest registered match is returned. It returns null when
	/// nothing matches.
	/// </summary>
	public static CoverPoint Find(int coverID)
	{
		for (int i = 0, count=all.Count; i < count; ++i)
		{
			CoverPoint cp = all[i];
			if (cp.coverID == coverID)
				return cp;
		}
		return null;
	}

	/// <summary>
	/// Only enabled Normal or FinalDestination points whose own active flag is set can win. Returns
	/// null on an empty list.
	/// </summary>
	public static CoverPoint FindClosest(Vector3 p)
	{
		CoverPoint best = null;
		float dist, min = float.PositiveInfinity;
		for (int i = 0, count=all.Count; i < count; ++i)
		{
			CoverPoint cp = all[i];
			if ((dist=Vector3.Distance(p, cp.transform.position)) < min && (cp.type == CoverType.Normal || cp.type == CoverType.FinalDestination) && (cp.enabled && cp.gameObject.activeSelf))
			{
				min = dist;
				best = cp;
			}
		}
		return best;
	}

	protected void Awake()
	{
		all.Add(this);
		if (type == CoverType.FinalDestination)
		{
			exits.Add(this);
		}
	}

	protected void OnDestroy()
	{
		all.Remove(this);
		if (exits.Contains(this))
		{
			exits.Remove(this);
		}
	}

	/// <summary>
	/// Any string other than the three handled leaves height unchanged; the match is
	/// case-sensitive.
	/// </summary>
	protected void OnCoverChange(string desc)
	{
		switch (desc)
		{
		case "none":
			height = CoverHeight.None;
			break;
		case "medium":
			height = CoverHeight.Medium;
			break;
		case "high":
			height = CoverHeight.High;
			break;
		}
	}

	/// <summary>
	/// The leaser is told which cover ID it lost, so it can react when this point is turned off.
	/// </summary>
	protected void OnDisable()
	{
		if (leaser != null)
		{
			leaser.Evicted( coverID );
		}
	}

	/// <summary>
	/// Appends to the caller's list without clearing it and skips entries already present. An
	/// inactive destination is recursed through with propagate false, so at most one inactive layer
	/// is skipped. The while loop follows destinations[0] through non-stoppable nodes.
	/// </summary>
	public void GetNextCoverPoints(List<CoverPoint> list, bool propagate = true)
	{
		for (int i = 0,e=destinations.Length; i < e; ++i)
		{
			CoverPoint cp = destinations[i];
			if (!cp.gameObject.activeSelf)
			{
				if (propagate && cp.propagateIfInactive)
					cp.GetNextCoverPoints(list, false);
				continue;
			}
			while (cp.type != CoverType.Normal && cp.type != CoverType.FinalDestination)
				cp = cp.destinations[0];

			if (!list.Contains(cp))
			{list.Add(cp);}
		}
	}
	
	/// <summary>
	/// The walk back stops at a Normal or Start node, or at a node whose first previous link is
	/// this point. Start entries in previous are skipped outright.
	/// </summary>
	public void GetPreviousCoverPoints(List<CoverPoint> list, bool propagate = true)
	{
		if (previous != null)
		{
			for (int i = 0,e=previous.Length; i < e; ++i)
			{
				CoverPoint cp = previous[i];
				if (cp.type == CoverType.Start)
				{continue;}
				if (!cp.gameObject.activeSelf)
				{
					if (propagate && cp.propagateIfInactive)
						cp.GetPreviousCoverPoints(list, false);
					continue;
				}
				while (cp.type != CoverType.Normal && cp.type != CoverType.Start &&
					cp.previous[0] != this)	// is this hit by the previous cover point's first link?
					cp = cp.previous[0];	// if not, the enemy would never be able to reach us by taking that link.

				if (!list.Contains(cp))
				{list.Add(cp);}
			}
		}
	}
	
	/// <summary>
	/// Both neighbour sets are appended, then filtered with the camera. Anything with negative
	/// viewport z (behind the camera) or x outside 0 to 1 is dropped. Vertical position is not
	/// checked.
	/// </summary>
	public void GetVisibleCoverPoints(Camera cam, List<CoverPoint> points, bool includePrevious)
	{
		GetNextCoverPoints(points, true);
		GetPreviousCoverPoints(points, true);

		//get rid of the ones that are behind us, or outside the viewport horizontally
		for (int i = 0; i < points.Count; )
		{
			CoverPoint cp = points[i];
			Vector3 vp = cam.WorldToViewportPoint(cp.transform.position);
			if (vp.z < 0f || vp.x < 0f || vp.x > 1f)
			{
				points.Remove(cp);
			}
			else
			{
				i++;
			}
		}
	}

	/// <summary>
	/// Checks only immediate neighbours after passing through intermediate nodes. Inactive
	/// neighbours are skipped without propagation. A point always reaches itself.
	/// </summary>
	public bool ReachesCoverPoint(CoverPoint p)
	{
		if (this == p)
		{return true;}
		for (int i = 0,e=destinations.Length; i < e; ++i)
		{
			CoverPoint cp = destinations[i];
			if (!cp.gameObject.activeSelf)
			{continue;}
			while (cp.type != CoverType.Normal && cp.type != CoverType.FinalDestination)
			{cp = cp.destinations[0];}

			if (cp == p)
			{return true;}
		}
		if (previous != null)
		{
			for (int i = 0,e=previous.Length; i < e; ++i)
			{
				CoverPoint cp = previous[i];
				if (!cp.gameObject.activeSelf)
				{continue;}
				// The backward walk also stops at a node whose first previous link is itself.
				while (cp.type != CoverType.Normal
				       && cp.type != CoverType.Start
				       && cp != cp.previous[0])
				{cp = cp.previous[0];}
				
				if (cp == p)
				{return true;}
			}
		}
		return false;
	}

	/// <summary>
	/// Both ends are snapped to the floor by a 2-unit downward ray cast from 1 unit above. The end
	/// is tauntDistance to the exit side in the point's local frame. Example: tauntDistance 2 and
	/// time 0.5 give a point 1 unit sideways, because Vector3.Lerp clamps time to the range 0 to 1.
	/// </summary>
	public Vector3 GetTauntPosition(int floorLayers, float time = 1f)
	{
		Vector3 start = transform.position;
		RaycastHit hit;
		if (Physics.Raycast(start + Vector3.up, Vector3.down, out hit, 2f, floorLayers))
		{start = hit.point;}
		Vector3 end = start;
		if (exitSide == CoverExitSide.Left)
		{end += (transform.rotation * (Vector3.left * tauntDistance));}
		else
		{end += (transform.rotation * (Vector3.right* tauntDistance));}
		
		if (Physics.Raycast(end + Vector3.up, Vector3.down, out hit, 2f, floorLayers))
		{end = hit.point;}

		return Vector3.Lerp(start, end, time);
	}

	/// <summary>
	/// The backtracking offset applies only when it is enabled and the path runs backwards. Both
	/// offsets are local to this transform.
	/// </summary>
	public Vector3 GetCoverMarkerLocation(bool forwardPath)
	{
		if (backtrackingMarkerEnabled && !forwardPath)
		{
			return transform.TransformPoint(localBacktrackingMarkerPosition);
		}
		else
		{
			return transform.TransformPoint(localCoverMarkerPosition);
		}
	}
}
