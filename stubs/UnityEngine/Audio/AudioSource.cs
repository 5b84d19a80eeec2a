// Stand-in for the Unity engine's AudioSource: holds its clip and settings and plays nothing, but keeps
// the schedule that callers ask about. A source is playing from Play until Stop, its scheduled end, or the
// end of its clip unless it loops; clips here hold no samples, so a clip that does not loop ends as soon
// as it starts. Times are on the audio clock (AudioSettings.dspTime).
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
	public class AudioSource : Behaviour
	{
		bool _started;
		double _startTime;
		double _endTime = double.PositiveInfinity;

		public AudioClip clip { get; set; }

		public float volume { get; set; } = 1f;

		public float pitch { get; set; } = 1f;

		public bool loop { get; set; }

		public bool playOnAwake { get; set; }

		public int priority { get; set; } = 128;

		public float spatialBlend { get; set; }

		public float minDistance { get; set; } = 1f;

		public float maxDistance { get; set; } = 500f;

		public AudioMixerGroup outputAudioMixerGroup { get; set; }

		public bool isPlaying
		{
			get
			{
				if (!_started || clip == null)
					return false;
				double now = AudioSettings.dspTime;
				if (now >= _endTime)
					return false;
				if (loop || now < _startTime)
					return true;
				float rate = Math.Abs(pitch);
				return rate > 0f && now < _startTime + clip.length / rate;
			}
		}

		public void Play()
		{
			PlayScheduled(AudioSettings.dspTime);
		}

		public void PlayDelayed(float delay)
		{
			PlayScheduled(AudioSettings.dspTime + delay);
		}

		public void PlayScheduled(double time)
		{
			_started = true;
			_startTime = time;
			_endTime = double.PositiveInfinity;
		}

		public void SetScheduledEndTime(double time)
		{
			_endTime = time;
		}

		public void Stop()
		{
			_started = false;
		}
	}

	public class AudioClip : Object
	{
		// No samples here, so a clip lasts no time.
		public float length { get; }
	}

	public static class AudioSettings
	{
		// The audio clock runs with the host's frame steps.
		public static double dspTime
		{
			get { return Time.realtimeSinceStartup; }
		}
	}
}
