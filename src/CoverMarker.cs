/*
 * Places and configures the visual marker for one cover point. GetIconType ranks a CoverPoint as
 * exit, scripted action, destructible cover or plain cover by height, in that order. SetUp maps
 * that rank onto the ThreeDeeMarker type, positions the marker and links the marker and the point
 * to each other. Whether the marker is visible is held only by the ThreeDeeMarker's enabled flag,
 * which Awake clears.
 */
using UnityEngine;

[SelectionBase]
public class CoverMarker : GameAgent
{
	public enum CoverIcon
	{
		Unknown,
		Exit,
		Action,
		CoverFull,
		CoverHalf,
		CoverDestructibleFull,
		CoverDestructibleHalf
	}

	public Transform icon;

	public CoverPoint coverPoint;

	public bool isExit;

	public ThreeDeeMarker threeDeeMarker;

	/// <summary>
	/// The first matching test wins, so an exit with a scripted object still gets Exit. In the
	/// destructible branch any nonzero height other than High gives the half icon, while plain
	/// cover maps only High and Medium; any other height stays Unknown.
	/// </summary>
	public static CoverIcon GetIconType(CoverPoint cp)
	{
		CoverIcon result = CoverIcon.Unknown;
		if (cp.type == CoverType.FinalDestination)
		{
			result = CoverIcon.Exit;
		}
		else if (cp.scriptedObject != null)
		{
			result = CoverIcon.Action;
		}
		else if (cp.destructible && cp.height != 0)
		{
			if (cp.height == CoverHeight.High)
			{
				result = CoverIcon.CoverDestructibleFull;
			}
			else
			{
				result = CoverIcon.CoverDestructibleHalf;
			}
		}
		else if (cp.height == CoverHeight.High)
		{
			result = CoverIcon.CoverFull;
		}
		else if (cp.height == CoverHeight.Medium)
		{
			result = CoverIcon.CoverHalf;
		}
		return result;
	}

	public void SetUp(CoverPoint cp, float distance, bool forwardPath)
	{
		// This is set even when distance is zero, so a zero-length path still marks exits.
		isExit = (cp.type == CoverType.FinalDestination);

		// only add icons to a valid cover path (more than 0 distance)
		if (distance > 0f)
		{
			CoverIcon iconType = GetIconType(cp);
			switch (iconType)
			{
				case CoverIcon.Exit:
					threeDeeMarker.ChangeType(ThreeDeeMarkerType.Exit);
					break;
				case CoverIcon.Action:
					threeDeeMarker.ChangeType(ThreeDeeMarkerType.Action);
					break;
				case CoverIcon.CoverDestructibleFull:
					threeDeeMarker.ChangeType(ThreeDeeMarkerType.DestructibleFull);
					break;
				case CoverIcon.CoverDestructibleHalf:
					threeDeeMarker.ChangeType(ThreeDeeMarkerType.DestructibleHalf);
					break;
				case CoverIcon.CoverFull:
					threeDeeMarker.ChangeType(ThreeDeeMarkerType.Full);
					break;
				case CoverIcon.CoverHalf:
					threeDeeMarker.ChangeType(ThreeDeeMarkerType.Half);
					break;
				// Unknown leaves the marker's current type as it was.
				default:
					break;
			}
		}

		transform.position = cp.GetCoverMarkerLocation(forwardPath);
		coverPoint = cp;
		// The back-reference lets the cover point reach its marker.
		cp.coverMarker = this;
	}

	private void Awake()
	{
		Show(false);
	}

	public bool shown
	{
		get
		{
			return threeDeeMarker.enabled;
		}
	}

	public void Show(bool show)
	{
		threeDeeMarker.enabled = show;
	}
}
