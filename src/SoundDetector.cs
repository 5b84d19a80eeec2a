/*
 * For the local sniper, each frame marks every in-game thief within the area trigger's radius as
 * sound-detected and clears the mark when they leave. When clampedEffect is set, it also adds or
 * removes a sonar callout on the thief's head. The blink particle emission runs only while at
 * least one thief is inside. Presence is found by distance against the collider radius, not by
 * trigger events.
 */
using UnityEngine;

class SoundDetector : MonoBehaviour
{
	GameController gameController;

	public AreaTrigger areaTrigger;

	public ParticleSystem blinkEffect;

	public bool clampedEffect;

	/// <summary>
	/// Indexed by position in Thief.thieves, this remembers who was inside last frame, so leaving
	/// clears the detection and callout just once.
	/// </summary>
	bool[] trackedThief = new bool[4];

	protected void Awake()
	{
		this.gameController = GameController.instance;
	}

	protected void OnDestroy()
	{
		// On destruction every listed thief loses the detection flag, whether or not it was
		// tracked.
		if (this.gameController && this.gameController.localSniper != null)
		{
			for (var i = 0; i < Thief.thieves.Count; i++)
			{
				var thief = Thief.thieves[i];
				if (thief != null)
				{
					if (this.clampedEffect)
					{
						gameController.localSniper.sniperUI.RemoveClampedCallout(thief.headBone.gameObject);
					}

					thief.soundDetected = false;
				}
			}
		}
	}

	protected void Update()
	{
		if (this.gameController && this.gameController.localSniper != null)
		{
			var playEffect = false;
			for (var i = 0; i < Thief.thieves.Count; i++)
			{
				var thief = Thief.thieves[i];

				if (thief.inGame && (thief.position - this.transform.position).magnitude <= this.areaTrigger.collider.radius)
				{
					this.trackedThief[i] = true;
					if (this.clampedEffect)
					{
						gameController.localSniper.sniperUI.AddClampedCallout(thief.headBone.gameObject, SniperUI.CalloutType.Sonar);
					}

					thief.soundDetected = true;
					playEffect = true;
				}
				else if (this.trackedThief[i] == true)
				{
					this.trackedThief[i] = false;
					if (this.clampedEffect)
					{
						gameController.localSniper.sniperUI.RemoveClampedCallout(thief.headBone.gameObject);
					}

					thief.soundDetected = false;
				}
			}

			var emission = this.blinkEffect.emission;
			emission.enabled = playEffect;
		}
	}
}
