/*
 * Marker whose icon swaps with armedIcon when armed changes; Trigger signals a Pickup for the
 * local thief's player only while armed.
 */
using UnityEngine;

public class PickupTriggerMarker : ItemMarker {
	public GameObject armedIcon;
	public Pickup pickup;
	bool _armed;

	public bool armed {
		get { return _armed; }
		set {
			// The two objects exchange places and the shown icon takes the other's transform;
			// setting the same value does nothing.
			if (_armed != value) {
				GameObject _holder = armedIcon;
				armedIcon = icon;
				icon = _holder;

				icon.transform.localPosition = armedIcon.transform.localPosition;
				icon.transform.localRotation = armedIcon.transform.localRotation;
				icon.transform.localScale = armedIcon.transform.localScale;

				_armed = value;
			}
		}
	}

	public void Trigger() {
		if (armed) {
			pickup.Signal(PickupAction.Pickup, gameController.localThief.thief.gamePlayer.playerID);
		}
	}
}
