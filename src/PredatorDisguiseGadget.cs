using UnityEngine;
using Brameren;

/// <summary>
/// The Predator Disguise gadget fades a distortion effect on its renderable
/// according to how fast the thief is moving.
/// </summary>
public class PredatorDisguiseGadget : DisguiseGadget
{
	public Renderer predatorRenderable;
	private float currentFade;
	private readonly float fadeSpeed = 3f;
	
	protected override void LateUpdate()
	{
		base.LateUpdate();
		
		if (this.thief != null) {
			// Thief speed is divided by 6.5, so at speed 6.5 the distortion target is 1 and faster
			// movement goes above 1.
			float fade = (float)thief.speed / 6.5f;
			// Eases toward the target at a rate of fadeSpeed per second; a frame of 0.1 s moves 30
			// percent of the gap.
			currentFade = Mathf.Lerp(currentFade, fade, fadeSpeed * Time.deltaTime);
			predatorRenderable.material.SetFloat("_Distortion", currentFade);
		}
	}
}
