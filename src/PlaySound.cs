/*
 * Plays a random clip from foley on the attached AudioSource, skipping while one plays unless
 * force is set.
 */
using UnityEngine;

public class PlaySound : GameAction {

	public FoleySound foley;
	public bool force = false;

	internal AudioSource audio;

	protected void Start() {
		audio = GetComponent<AudioSource>();
	}

	public override void DoAction(Object source, Object target) {
		if (!audio.isPlaying || force) {
			audio.clip = foley.GetRandomAudioClip();
			audio.loop = foley.loop;
			audio.Play();
		}
	}
}
