/*
 * Base for playable sound assets; subclasses supply a volume and play at a point or on a
 * transform, returning the int handle AudioController passes back.
 */
using Brameren;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public abstract class FoleyAsset : ScriptableObject
{
	public static int seed;

	public abstract float GetVolume();
	public abstract int PlayAt(AudioController ac, AudioBus bus, Vector3 p, int prio, float volume);
	public abstract int PlayOn(AudioController ac, AudioBus bus, Transform x, int prio, float volume);
}
