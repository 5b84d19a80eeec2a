/*
 * Pools a fixed set of persistent AudioSources for sound effects and drives music through
 * MusicSequencer. Play methods take a source from the free list, or steal one through
 * PopFreeSource, configure it with ApplySource, and record it in an activeSources slot. They
 * return a cookie whose low five bits are the slot index and whose upper bits are a generation
 * counter. Each frame, Update rescales playing sources by player volume and the SFX fade, returns
 * finished ones to the pool through Stop, then runs UpdateMusic, and LateUpdate moves attached
 * sources onto their transforms. GetSource, GetVolume, SetVolume and Stop ignore a cookie whose
 * generation no longer matches its slot.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// A singleton audio system for the Brameren.

public class AudioController : MonoBehaviour
{
	/// <summary>
	/// Size of the effect pool. OnLevelWasLoaded refills the pool to this count, and slot scans
	/// over activeMask cover only the first kMaxSources slots.
	/// </summary>
	const int kMaxSources = 27;

	static AudioController instance;
	/// <summary>
	/// When true, ApplySource and Update force effect volume to zero and UpdateMusic mutes music.
	/// </summary>
	static bool silent = false;

	public AudioBus musicBus;
	public AudioBus foleyBus;
	public AudioBus dubBus;

	public MusicList musicList;

	/// <summary>
	/// Lazily creates the controller from the "AudioController" prefab in Resources. Awake runs
	/// during Instantiate, so the pools exist before the instance is returned. The object survives
	/// scene loads and is kept out of scene saving.
	/// </summary>
	public static AudioController FindOrLoad()
	{

		if (instance == null)
		{
			GameObject o = GameObject.Instantiate(Resources.Load<GameObject>("AudioController"));
			o.name = "@@ AudioController";
			o.hideFlags = HideFlags.DontSave;

			instance = o.GetComponent<AudioController>();
			DontDestroyOnLoad(o);
		}

		return instance;
	}

	// ---- sfx section ----

	float sfxFadeCurrent;
	float sfxFadeTarget;
	float sfxFadeSpeed;

	float musFadeCurrent;
	float musFadeTarget;
	float musFadeSpeed;
	List<UnityEngine.AudioSource> freeSources;
	List<AudioState> activeSources;
	List<UnityEngine.AudioSource> musicSources;

	int sourceCookie;
	/// <summary>
	/// Bit i is set while activeSources[i] holds a live sound. The Play methods claim the lowest
	/// clear bit and Stop clears it.
	/// </summary>
	int activeMask;
	/// <summary>
	/// Generation counter, kept as a multiple of 32 so the slot index fits in the low five bits of
	/// a cookie.
	/// </summary>
	int activeCookie;
	GameObject ambience = null;
	internal List<MusicRequest> musicRequests;
	/// <summary>
	/// Music request now sounding. Tag 0 means no music, and MusicSequencer.Update may replace this
	/// request each frame.
	/// </summary>
	internal MusicRequest currentRequest;

	/// <summary>
	/// Prebuilds every source so playback never has to create GameObjects. Both fades start at full
	/// level with speed 1.
	/// </summary>
	protected void Awake()
	{
		freeSources = new List<UnityEngine.AudioSource>(kMaxSources);
		activeSources = new List<AudioState>(32);
		musicSources = new List<UnityEngine.AudioSource>(3);
		musicRequests = new List<MusicRequest>(2);
		for (int i = 0; i < kMaxSources; i++)
		{
			freeSources.Add(CreateAudioSource());
		}

		for (int i = 0; i < 32; i++)
		{
			activeSources.Add(new AudioState());
		}

		for (int i = 0; i < 3; i++)
		{
			musicSources.Add(CreateMusicSource());
		}
		sfxFadeCurrent = 1.0f;
		sfxFadeTarget = 1.0f;
		sfxFadeSpeed = 1.0f;
		musFadeCurrent = 1.0f;
		musFadeTarget = 1.0f;
		musFadeSpeed = 1.0f;
	}

	/// <summary>
	/// Rebuilds the effect pool after a scene change. Destroyed sources compare equal to null and
	/// are dropped, then new ones are created until free plus live sources total kMaxSources. For
	/// example, with 20 surviving free sources and 5 live ones, 2 are created.
	/// </summary>
	protected void OnLevelWasLoaded()
	{
		for (int i = freeSources.Count - 1; i >= 0; i--)
		{
			if (freeSources[i] == null)
			{
				freeSources.RemoveAt(i);
			}
		}
		int active = 0;
		for (int i = 0; i < kMaxSources; i++)
		{
			if ((activeMask & (1 << i)) != 0 && activeSources[i].source != null)
			{
				active++;
			}
		}
		for (int i = 0, c = kMaxSources - freeSources.Count - active; i < c; i++)
		{
			freeSources.Add(CreateAudioSource());
		}
	}

	protected void OnApplicationQuit()
	{
		// Ambience, all effects and every music source are stopped first, then every list is
		// emptied.
		StopAmbience();
		StopAll();
		if (musicSources != null) {
			for (int i = 0, c = musicSources.Count; i < c; i++)
			{
				musicSources[i].Stop();
			}
		}
		if (freeSources != null) {
			freeSources.Clear();
		}
		if (activeSources != null) {
			activeSources.Clear();
		}
		if (musicSources != null) {
			musicSources.Clear();
		}
		if (musicRequests != null) {
			musicRequests.Clear();
		}
	}

	/// <summary>
	/// length is in seconds. Zero gives the largest finite speed, which makes the fade instant.
	/// </summary>
	public void SetSfxFade(float target, float length)
	{
		sfxFadeTarget = target;
		// For example, a length of 2 gives a speed of 0.5. Update lerps from the current value
		// toward the target by Time.deltaTime * speed each frame, so the value eases in gradually
		// rather than arriving after exactly length seconds. With float.MaxValue the lerp factor
		// clamps to 1 on the first frame.
		sfxFadeSpeed = (length == 0.0f) ? float.MaxValue : 1.0f / length;
	}

	public void SetMusicFade(float target, float length)
	{
		// Same scheme as SetSfxFade. The resulting fade value is multiplied into the music volume
		// in UpdateMusic.
		musFadeTarget = target;
		musFadeSpeed = (length == 0.0f) ? float.MaxValue : 1.0f / length;
	}

	UnityEngine.AudioSource CreateAudioSource()
	{
		GameObject o = new GameObject();

		DontDestroyOnLoad(o);

		UnityEngine.AudioSource s = o.AddComponent<UnityEngine.AudioSource>();

		s.playOnAwake = false;

		return s;
	}

	/// <summary>
	/// Music sources go to the music bus with a fixed priority of 100. They are kept outside
	/// freeSources and activeSources, so PopFreeSource can never steal them.
	/// </summary>
	UnityEngine.AudioSource CreateMusicSource()
	{
		GameObject o = new GameObject();

		DontDestroyOnLoad(o);

		UnityEngine.AudioSource s = o.AddComponent<UnityEngine.AudioSource>();
		s.outputAudioMixerGroup = musicBus.group;
		s.spatialBlend = musicBus.spatialBlend;
		s.priority = 100;
		s.playOnAwake = false;

		return s;
	}

	public float PlayMusic(MusicTag tag, MusicCue cue = MusicCue.Intro, bool query = false)
	{
		// Menu-family tags are normalised first, so moving between Store, Menus and Menus2 keeps
		// the current loop instead of starting a new one.
		if (tag == MusicTag.Store)
		{ // store and menu can share same music loop
			tag = MusicTag.Menus;
		}
		if (tag == MusicTag.Menus && currentRequest.tag == MusicTag.Menus2)
		{ // menu and menu2 sound the same, so don't risk an audioclip change for an intro link
			tag = MusicTag.Menus2;
		}
		if (tag == MusicTag.Menus2 && currentRequest.tag == MusicTag.Menus)
		{ // prefer menu
			tag = MusicTag.Menus;
		}

		// In query mode the length reported by MusicSequencer is returned instead of -1.
		if (query && cue != MusicCue.Outro)
		{
			Brameren.Debug.LogErrorf("PlayMusic: attempt to query something other than an outro: {0} {1}", tag, cue);
		}
		// A request goes ahead in three cases: the tag changes for a non-outro cue, an outro is
		// asked for while the current tag is 0, or the same tag moves to a different cue.
		// Repeating the current tag and cue does nothing and returns -1.
		if ((currentRequest.tag != tag && cue != MusicCue.Outro) || (currentRequest.tag == 0 && cue == MusicCue.Outro) || (currentRequest.tag == tag && currentRequest.cue != cue))
		{ // avoid restarting the same cue
			// Leaving a playing tag queues that tag's outro first. In query mode the outro length
			// is returned and the new tag is not requested.
			if (currentRequest.tag != tag && currentRequest.tag != 0)
			{ // end existing music
				float len = MusicSequencer.Play(musicRequests, currentRequest, musicList, currentRequest.tag, MusicCue.Outro, query);
				if (query)
				{
					return len;
				}
			}
			float len2 = MusicSequencer.Play(musicRequests, currentRequest, musicList, tag, cue, query);
			if (query)
			{
				return len2;
			}
		}
		return -1.0f;
	}

	public void StopMusicImmediately()
	{
		MusicSequencer.Stop(musicRequests);
		// The default request has tag 0, which PlayMusic treats as no music playing.
		this.currentRequest = new MusicRequest();
	}

	// called once per frame
	public void UpdateMusic()
	{
		var profile = PlayerProfile.initialized ? PlayerProfile.instance : null;
		// Music updates only while requests are queued. Volume is the music setting times master
		// times the music fade, or zero when silenced or when the device reports other audio
		// playing.
		if (musicRequests.Count > 0)
		{
			// set volume by music setting
			float vol = 1.0f;
			if (profile != null)
			{
				vol = profile.musicVolume * profile.masterVolume;
			}
			vol *= musFadeCurrent; // fade

			if (silent || Brameren.DeviceHelper.IsOtherAudioPlaying())
			{
				vol = 0.0f;
			}
			MusicSequencer.Update(musicRequests, ref currentRequest, musicSources, vol);
		}
	}

	/// <summary>
	/// Fades the current music source linearly from its present volume to zero over fadeTime
	/// seconds, then stops all music. If the clip changes mid-fade, the coroutine quits without
	/// stopping, which leaves the new music alone. With no source or no clip it stops at once.
	/// </summary>
	System.Collections.IEnumerator coFadeOut(float fadeTime)
	{
		if (currentRequest.source != null)
		{
			AudioClip clip = currentRequest.waveform.clip;
			float source = currentRequest.source.volume;
			float t = 0.0f;
			float rate = 1.0f / fadeTime; // convert to fade per second
			if (clip != null)
			{ // if not in the middle of a transition, fade out
				do
				{
					yield return null;
					if (currentRequest.source == null || currentRequest.waveform.clip != clip)
					{ // abort if the clip has been changed
						yield break;
					}

					// For example, fadeTime 0.5 gives a rate of 2. At 60 frames per second t grows
					// by about 0.033 a frame, so the fade ends after roughly 30 frames.
					t += Time.deltaTime * rate;
					currentRequest.source.volume = Mathf.Lerp(source, 0.0f, t);
				}
				while (t < 1.0f);
			}
		}
		StopMusicImmediately();
	}

	public void StopMusic(float fadeTime)
	{
		// Nothing runs when no music is queued.
		if (musicRequests.Count > 0)
		{
			StartCoroutine(coFadeOut(fadeTime));
		}
	}
			
	public void PlayAmbience(GameObject prefab)
	{
		// Only one ambience instance exists at a time; a call while one is held ignores the new
		// prefab.
		if (ambience == null)
		{
			ambience = GameObject.Instantiate(prefab);
		}
	}

	public void StopAmbience()
	{
		if (ambience != null)
		{
			// The instance is not destroyed here. Its Scriptable component receives OnStopAmbience
			// and the reference is dropped, so PlayAmbience can create a new one.
			ambience.GetComponent<Scriptable>().ScriptEvent("OnStopAmbience");
			ambience = null;
		}
	}

	public int PlayFoleyAt(FoleyAsset a, Vector3 p, int prio = 128, float volume = 1.0f)
	{
		// Every foley helper returns -1 for a null asset; otherwise the asset decides what plays
		// and which cookie comes back.
		if (a == null)
		{
			return -1;
		}
		return a.PlayAt(this, foleyBus, p, prio, volume);
	}

	public int PlayFoleyOn(FoleyAsset a, Transform x, int prio = 128, float volume = 1.0f)
	{
		if (a == null)
		{
			return -1;
		}
		return a.PlayOn(this, foleyBus, x, prio, volume);
	}

	public int PlayDub(FoleyAsset a)
	{
		if (a == null)
		{
			return -1;
		}
		// Dub lines play on the dub bus at the origin, with priority 100 and full volume.
		return a.PlayAt(this, dubBus, Vector3.zero, 100, 1.0f);
	}

	public int PlayAt(AudioBus bus, FoleyAsset a, Vector3 p, int prio = 128, float volume = 1.0f)
	{
		if (a == null)
		{
			return -1;
		}
		return a.PlayAt(this, bus, p, prio, volume);
	}

	public int PlayOn(AudioBus bus, FoleyAsset a, Transform x, int prio = 128, float volume = 1.0f)
	{
		if (a == null)
		{
			return -1;
		}
		return a.PlayOn(this, bus, x, prio, volume);
	}

	public int PlayAt(AudioBus bus, FoleySequence s, Vector3 p, int prio = 128, float volume = 1.0f)
	{
		// If any cue is marked solo, only solo cues play; otherwise every unmuted cue plays. A
		// zero cue distance falls back to the foley's own distance. The volume argument is clamped
		// to 0..1. The method returns -1 because each cue gets its own source and no single cookie
		// covers the sequence.
		bool solo = false;
		for (int i = 0, c = s.cues.Length; i < c; i++)
		{
			solo |= s.cues[i].solo;
		}
		for (int i = 0, c = s.cues.Length; i < c; i++)
		{
			var cue = s.cues[i];
			if (!solo && !cue.mute || solo && cue.solo)
			{
				var foley = cue.foley;	
				float min = (cue.minDistance != 0)?(cue.minDistance):(foley.minDistance);
				float max = (cue.maxDistance != 0)?(cue.maxDistance):(foley.maxDistance);

				PlayDelayedAt(bus, foley.GetRandomAudioClip(), cue.GetDelay(), p, min, max, cue.GetVolume() * Mathf.Clamp01(volume), cue.GetPitch(), cue.loop, prio);
			}
		}
		return -1;
	}

	public int PlayOn(AudioBus bus, FoleySequence s, Transform x, int prio = 128, float volume = 1.0f)
	{
		// Same cue selection as the positional overload, except that each chosen source follows x.
		bool solo = false;
		for (int i = 0, c = s.cues.Length; i < c; i++)
		{
			solo |= s.cues[i].solo;
		}
		for (int i = 0, c = s.cues.Length; i < c; i++)
		{
			var cue = s.cues[i];
			if (!solo && !cue.mute || solo && cue.solo)
			{
				var foley = cue.foley;	
				float min = (cue.minDistance != 0)?(cue.minDistance):(foley.minDistance);
				float max = (cue.maxDistance != 0)?(cue.maxDistance):(foley.maxDistance);

				PlayDelayedOn(bus, foley.GetRandomAudioClip(), cue.GetDelay(), x, min, max, cue.GetVolume() * Mathf.Clamp01(volume), cue.GetPitch(), cue.loop, prio);
			}
		}
		return -1;
	}

	public int PlayAt(AudioBus bus, FoleySound s, Vector3 p, int prio = 128, float volume = 1.0f)
	{
		return PlayAt(bus,
				s.GetRandomAudioClip(),
				p,
				s.minDistance,
				s.maxDistance,
				s.GetVolume() * Mathf.Clamp01(volume),
				s.GetPitch(), s.loop,
				prio);
	}

	public int PlayOn(AudioBus bus, FoleySound s, Transform x, int prio = 128, float volume = 1.0f)
	{
		return PlayOn(bus,
				s.GetRandomAudioClip(),
				x,
				s.minDistance,
				s.maxDistance,
				s.GetVolume() * Mathf.Clamp01(volume),
				s.GetPitch(), s.loop,
				prio);
	}

	/// <summary>
	/// Takes the last free source if there is one. Otherwise it looks for a live slot to steal
	/// from: the first source that has stopped playing is taken at once. Failing that, it takes the
	/// quietest non-looping source whose priority value is below prio, with ties going to the later
	/// slot. Stop puts the victim on the free list and the loop retries, so the next pass pops it.
	/// Returns null when nothing qualifies, and the Play methods then return -1.
	/// </summary>
	UnityEngine.AudioSource PopFreeSource(AudioClip c, int prio)
	{
		while (true)
		{
			UnityEngine.AudioSource s = null;
			int free = freeSources.Count;

			if (free > 0)
			{
				s = freeSources[free-1];
				freeSources.RemoveAt(free-1);
				return s;
			}
			else
			{
				int preempt = -1;
				float lowVol = 1.0f;
				for (int i = 0; i < kMaxSources; i++)
				{
					if ((activeMask & (1 << i)) == 0)
					{
						continue;
					}
					var state = activeSources[i];
					s = state.source;
					if (s == null)
					{
						continue;
					}
					if (s.isPlaying == false)
					{
						preempt = i;
						break;
					}
					if (!s.loop && prio > s.priority && lowVol >= s.volume)
					{
						lowVol = s.volume;
						preempt = i;
					}
				}

				if (preempt >= 0)
				{
					// Rebuilds the victim's cookie from its stored generation and slot index so
					// that Stop's generation check passes.
					int c0 = activeSources[preempt].cookie | preempt;
					Stop(c0);
					continue;
				}

				return null;
			}
		}
	}

	public int PlayAt(AudioBus bus, AudioClip c, Vector3 p, float minDistance, float maxDistance, float volume, float pitch, bool loop, int prio)
	{
		if (c == null) return -1;

		UnityEngine.AudioSource s = PopFreeSource(c, prio);
		if (s != null)
		{
			ApplySource(s, bus, c, p, minDistance, maxDistance, volume, pitch, loop, prio);
			s.Play();

			// Claims the lowest clear slot. For example, with activeCookie 64 and slot 3 free, the
			// generation becomes 96 and the returned cookie is 99; GetSource(99) then checks slot
			// 3 for generation 96.
			for (int i = 0; i < kMaxSources; ++i)
			{
				if ((activeMask & (1 << i)) == 0)
				{
					activeCookie = (activeCookie + 32) & -32;
					activeSources[i] = new AudioState { source = s, volume = volume, cookie = activeCookie };
					activeMask |= 1 << (i & 31);
					return activeCookie | i;
				}
			}
		}

		return -1;
	}

	public int PlayOn(AudioBus bus, AudioClip c, Transform x, float minDistance, float maxDistance, float volume, float pitch, bool loop, int prio)
	{
		if (c == null) return -1;

		UnityEngine.AudioSource s= PopFreeSource(c, prio);
		if (s != null)
		{
			ApplySource(s, bus, c, x, minDistance, maxDistance, volume, pitch, loop, prio);
			s.Play();

			for (int i = 0; i < kMaxSources; ++i)
			{
				if ((activeMask & (1 << i)) == 0)
				{
					activeCookie = (activeCookie + 32) & -32;
					activeSources[i] = new AudioState { source = s, target= x, volume = volume, cookie = activeCookie };
					activeMask |= 1 << (i & 31);
					return activeCookie | i;
				}
			}
		}

		return -1;
	}

	public int PlayDelayedAt(AudioBus bus, AudioClip c, float delay, Vector3 p, float minDistance, float maxDistance, float volume, float pitch, bool loop, int prio)
	{
		if (c == null) return -1;

		UnityEngine.AudioSource s= PopFreeSource(c, prio);
		if (s != null)
		{
			ApplySource(s, bus, c, p, minDistance, maxDistance, volume, pitch, loop, prio);
			s.PlayDelayed(delay);
			
			for (int i = 0; i < kMaxSources; ++i)
			{
				if ((activeMask & (1 << i)) == 0)
				{
					activeCookie = (activeCookie + 32) & -32;
					activeSources[i] = new AudioState { source = s, volume = volume, cookie = activeCookie };
					activeMask |= 1 << (i & 31);
					return activeCookie | i;
				}
			}
		}

		return -1;
	}

	public int PlayDelayedOn(AudioBus bus, AudioClip c, float delay, Transform x, float minDistance, float maxDistance, float volume, float pitch, bool loop, int prio)
	{
		if (c == null) return -1;

		UnityEngine.AudioSource s= PopFreeSource(c, prio);
		if (s != null)
		{
			ApplySource(s, bus, c, x, minDistance, maxDistance, volume, pitch, loop, prio);
			s.PlayDelayed(delay);
			
			for (int i = 0; i < kMaxSources; ++i)
			{
				if ((activeMask & (1 << i)) == 0)
				{
					activeCookie = (activeCookie + 32) & -32;
					activeSources[i] = new AudioState { source = s, target = x, volume = volume, cookie = activeCookie };
					activeMask |= 1 << (i & 31);
					return activeCookie | i;
				}
			}
		}

		return -1;
	}

	/// <summary>
	/// Returns null for a stale cookie, whose generation differs from its slot's, for example after
	/// the sound was stopped and the slot reused.
	/// </summary>
	public UnityEngine.AudioSource GetSource(int cookie)
	{
		var state = activeSources[cookie & 31];
		if(state.cookie == (cookie & -32))
		{
			return state.source;
		}

		return null;
	}

	/// <summary>
	/// Returns the base volume stored at play time, before player settings and fade are applied, or
	/// 0 for a stale cookie.
	/// </summary>
	public float GetVolume(int cookie)
	{
		var state = activeSources[cookie & 31];
		if (state.cookie == (cookie & -32))
		{
			return state.volume;
		}

		return 0.0f;
	}

	/// <summary>
	/// Changes only the stored base volume and ignores a stale cookie. The updated entry is written
	/// back to its slot, and Update applies it times settings and fade on the next frame.
	/// </summary>
	public void SetVolume(int cookie, float volume)
	{
		var state = activeSources[cookie & 31];
		if (state.cookie == (cookie & -32))
		{
			state.volume = volume;
			activeSources[cookie & 31] = state;
			return;
		}
	}

	/// <summary>
	/// The initial volume includes the SFX and master settings and the silent flag, but not the SFX
	/// fade, which Update applies on its next pass. A zero min or max distance falls back to the
	/// bus default.
	/// </summary>
	static void ApplySource(UnityEngine.AudioSource s, AudioBus bus, AudioClip c, Vector3 p, float minDistance, float maxDistance, float volume, float pitch, bool loop, int prio)
	{
		PlayerProfile profile = (PlayerProfile.initialized) ? PlayerProfile.instance : null;
		s.transform.position = p;
		s.clip = c;
		s.volume = volume * ((profile != null) ? (profile.sfxVolume * profile.masterVolume) : 1.0f) * (silent?0.0f:1.0f);
		s.pitch = pitch;
		s.loop = loop;
		s.priority = prio;
		s.spatialBlend = bus.spatialBlend;
		s.minDistance = (minDistance != 0.0f) ? minDistance : bus.minDistance;
		s.maxDistance = (maxDistance != 0.0f) ? maxDistance : bus.maxDistance;
		s.outputAudioMixerGroup = bus.group;
	}
	/// <summary>
	/// Places the source at the transform's position once; LateUpdate keeps it there afterward.
	/// </summary>
	static void ApplySource(UnityEngine.AudioSource s, AudioBus bus, AudioClip c, Transform x, float minDistance, float maxDistance, float volume, float pitch, bool loop, int prio)
	{
		PlayerProfile profile = (PlayerProfile.initialized) ? PlayerProfile.instance : null;
		s.transform.position = x.position;
		s.clip = c;
		s.volume = volume * ((profile != null) ? (profile.sfxVolume * profile.masterVolume) : 1.0f) * (silent?0.0f:1.0f);
		s.pitch = pitch;
		s.loop = loop;
		s.priority = prio;
		s.spatialBlend = bus.spatialBlend;
		s.minDistance = (minDistance != 0.0f) ? minDistance : bus.minDistance;
		s.maxDistance = (maxDistance != 0.0f) ? maxDistance : bus.maxDistance;
		s.outputAudioMixerGroup = bus.group;
	}

	protected void Update()
	{
		float v = 0.0f;

		if (PlayerProfile.initialized)
		{
			PlayerProfile profile = PlayerProfile.instance;
			v = profile.sfxVolume * profile.masterVolume;
		}
		// Fades advance before volumes are applied, so effects and music both use this frame's
		// fade value.
		sfxFadeCurrent = Mathf.Lerp(sfxFadeCurrent, sfxFadeTarget, Time.deltaTime * sfxFadeSpeed);
		musFadeCurrent = Mathf.Lerp(musFadeCurrent, musFadeTarget, Time.deltaTime * musFadeSpeed);

		v *= sfxFadeCurrent;

		if (silent)
		{
			v = 0.0f;
		}

		// Every slot is visited, including empty ones. A slot whose source is missing or not
		// playing goes through Stop, which returns the source to the free list and clears the
		// slot. An empty slot has generation 0, so Stop just clears it again.
		for (int i = activeSources.Count - 1; i >= 0; --i)
		{
			AudioState s = activeSources[i];

			if (s.source != null && s.source.isPlaying)
			{
				s.source.volume = s.volume * v;
			}
			else
			{
				Stop(s.cookie | i);
			}
		}

		UpdateMusic();
	}

	/// <summary>
	/// Runs after the frame's Update calls, so attached sources take their targets' final positions
	/// for the frame.
	/// </summary>
	protected void LateUpdate()
	{
		for (int i = 0, c = activeSources.Count; i < c; ++i)
		{
			AudioState s = activeSources[i];

			if (s.target != null)
			{
				s.source.transform.position = s.target.position;
			}
		}
	}

	public void StopAll()
	{
		if (activeSources != null) {
			for (int i = activeSources.Count - 1; i >= 0; --i)
			{
				// Each slot is stopped with its own current cookie, so every slot passes Stop's
				// generation check.
				Stop(activeSources[i].cookie | i);
			}
		}
	}

	public void Stop(int cookie)
	{
		// The slot index is the low five bits of the cookie. If the generation does not match, the
		// slot was already stopped or reused, so a second Stop with the same cookie does nothing.
		// Otherwise the source is halted, its clip cleared and it is pushed back onto the free
		// list, then the slot is reset and its mask bit cleared.
		int i = cookie & 31;
		if (i < 0 || i >= activeSources.Count)
		{
			return;
		}

		AudioState a = activeSources[i];

		if (a.cookie != (cookie & -32))
		{
			return;// source is already stopped
		}

		if (a.source != null)
		{
			if (a.source.isPlaying)
			{
				a.source.Stop();
			}

			a.source.clip = null;

			freeSources.Add(a.source);
		}

		activeSources[i] = new AudioState();
		activeMask &= ~(1 << (i & 31));
	}
}
