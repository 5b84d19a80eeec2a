/*
 * Extends RawImage so that pointer presses and releases on it call two assignable callbacks. A
 * release is reported only after a press on this image, and each press yields at most one release
 * callback.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ClickableRawImage : RawImage, IPointerDownHandler, IPointerUpHandler
{
	/// <summary>
	/// Set on press and cleared on the matching release, so a release with no earlier press here is
	/// ignored.
	/// </summary>
	private bool _clickedDown = false;
	
	public delegate void ClickEvent(PointerEventData evt);
	
	public ClickEvent OnClickDown
	{
		get;
		set;
	}

	public ClickEvent OnClickUp
	{
		get;
		set;
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		_clickedDown = true;
		if (this.OnClickDown != null)
		{
			OnClickDown(eventData);
		}
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		if (this._clickedDown)
		{
			if (this.OnClickUp != null)
			{
				OnClickUp(eventData);
			}
			this._clickedDown = false;
		}
	}
}
