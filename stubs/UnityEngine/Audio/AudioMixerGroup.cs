// Stand-in for the Unity engine's AudioMixerGroup: a mixer bus that audio sources send to; mixes nothing.
namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object
	{
	}
}
