/*
 * Times how long a pointer is held on an object and raises down, up, click and held callbacks.
 * Pointer down starts timing. Update raises OnHeld once heldTime reaches maxHoldTime and consumes
 * the press, and a consumed press suppresses OnClick. The press flag is cleared only on click.
 */
using UnityEngine;
using System;
using UnityEngine.EventSystems;

namespace DALBEVEL
{
	public class ClickableDuration : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
	{
		public float heldTime
		{
			get
			{
				// Returns 0 when no press is active, otherwise the seconds since pointer down.
				float ht = 0;
				if (this._isDown)
				{
					ht = Time.timeSinceLevelLoad - this._downTime;
				}
				return ht;
			}
		}

		public Action OnDown { get; set; }
		public Action OnUp { get; set; }
		public Action<float> OnClick { get; set; }
		public Action OnHeld { get; set; }
		
		private float _downTime;
		private bool  _isDown;
		private bool  _consumed;
		
		public float  maxHoldTime;

        public UISpotEffectOnCue onClickSpot;

		public void ConsumeHold()
		{
			this._consumed = true;
		}
		
		public void OnPointerDown(PointerEventData evt)
		{
			this._downTime = Time.timeSinceLevelLoad;
			this._isDown = true;
			this._consumed = false;
			
			if (this.OnDown != null)
			{
				this.OnDown();
			}
		}
		
		public void OnPointerUp(PointerEventData evt)
		{
			if (this.OnUp != null)
			{
				this.OnUp();
			}
		}
		
		public void OnPointerClick(PointerEventData evt)
		{
			if (this.OnClick != null && !this._consumed)
			{
                if (onClickSpot != null)
                    onClickSpot.CueWithName("onClick");

				this.OnClick(heldTime);
			}

			// The press ends here, whether or not OnClick ran.
			this._isDown = false;
		}
		
		private void Update()
		{
			if (this._isDown && !this._consumed)
			{
				if (this.heldTime >= this.maxHoldTime)
				{
					if (this.OnHeld != null)
					{
						// The consumed flag is set before OnHeld runs, so OnHeld fires once per
						// press and the following click is skipped.
						this._consumed = true;
						this.OnHeld();
					}
				}
			}
		}
	}
}
