/*
 * Plays a foley asset as a dub sound when a UI cue fires, with an optional fixed delay and a
 * chance. Named cues are throttled across every instance: within 0.3 s of the last named cue, a
 * cue ranked later in prios than that one is dropped. A Toggle in a group sounds its onChange cue
 * only when switched on.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Brameren;

public class UISpotEffectOnCue : MonoBehaviour
{
	/// <summary>
	/// Rank order, earliest first; for example, onClick within 0.3 s of onError is dropped, while
	/// onError after onClick plays. Names not listed get index -1, so they always pass, and any
	/// listed cue after one is dropped.
	/// </summary>
	private static readonly string[] prios = new string[] { "onError", "onClick", "onMessage", "onChange" };
	private static string lastName;
	private static double lastTime;

	public string cueName;
	public FoleyAsset foley;
	[Range(0, 10)] public float delay;
	[Range(0, 1)] public float chance = 1;

	protected AudioController audio;
	protected int cookie;

	protected void Awake()
	{
		audio = AudioController.FindOrLoad();
		cookie = -1;
	}

	protected void OnDisable()
	{
		if ((cookie != -1) && (audio != null))
		{
			audio.Stop(cookie);
		}
		cookie = -1;
	}

	public void Cue()
	{
		CueWithName(null);
	}

	public void CueWithName(string name)
	{
		if (cueName == "onChange")
		{
			Toggle toggle = GetComponent<Toggle>();
			// Keeps the toggle being switched off in a group from sounding along with the one
			// switched on.
			if ((toggle != null) && (toggle.group != null) && !toggle.isOn)
			{
				return;
			}
		}

		if (string.IsNullOrEmpty(cueName) || (cueName == name))
		{
			if (!string.IsNullOrEmpty(cueName)) 
			{
				double ct = AudioSettings.dspTime;
				if ((ct - lastTime) < 0.3)
				{
					int l1 = Array.IndexOf(prios, name);
					int l0 = Array.IndexOf(prios, lastName);
					if (l1 > l0)
						return;
				}
				// The name passed in is recorded, even when it differs from cueName.
				lastName = name;
				lastTime = ct;
			}

			if (delay == 0f)
			{
				PlayFoley();
			}
			else
			{
				Invoke("PlayFoley", delay);
			}
		}
	}

	protected void PlayFoley()
	{
		// Uses UnityEngine.Random, not a shared seed.
		if ((UnityEngine.Random.value <= chance) && (audio != null))
		{
			if (cookie != -1)
			{
				// Stops a loop still held from the last play before replacing it.
				audio.Stop(cookie);
			}
			cookie = audio.PlayDub(foley);

			// One-shots are let go at once, so cookie only ever holds a loop for OnDisable to
			// stop.
			if ((cookie != -1) && !audio.GetSource(cookie).loop)
			{
				cookie = -1;
			}
		}
	}
}
