/*
 * Keeps one tutorial manager alive across scene loads and tracks cleared gates as bits of a static
 * int. When a tutorial event arrives, it decides which registered helpers to show. Buttons can be
 * registered by name for helpers with dynamic buttons. Clearing a gate sets its bit locally,
 * records it through the user dataset, and on success reports the time since EncounterGate to
 * analytics.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections;
using System.Collections.Generic;
using System;

namespace Tutorial
{
	public class TutorialManager : MonoBehaviour
	{
		public static TutorialManager instance;

		public static Brameren.Dataset userDataset;

		private List<TutorialHelper> helpers = new List<TutorialHelper>();
		private Dictionary<string, Button> dynamicButtons = new Dictionary<string, Button>();
		private Dictionary<TutorialGate, float> startTimes = new Dictionary<TutorialGate, float>();

		static public int clearedTutorialGates;
		
		#region Unity_Methods
		/// <summary>
		/// A second manager destroys its own object, so the first one stays the instance.
		/// </summary>
		void Awake()
		{
			if (instance != null)
			{
				DestroyObject(gameObject);
			}
			else
			{
				instance = this;
				DontDestroyOnLoad(gameObject);
			}
		}

		IEnumerator Start()
		{
			while (!PlayerProfile.initialized)
			{
				yield return null;
			}
			// Once the profile is ready, the manager deactivates itself if the Skip gate is
			// cleared, unless the profile's alwaysTutor is set.
			gameObject.SetActive(!skipTutorial || (PlayerProfile.instance != null && PlayerProfile.instance.alwaysTutor));
		}

		void OnDestroy()
		{
			if (instance == this)
			{
				instance = null;
			}
		}
		#endregion
		public bool skipTutorial { get { return IsGateCleared(TutorialGate.Skip); } }

		/// <summary>
		/// Gate values are bit positions in clearedTutorialGates, so gate 3 is cleared when bit 3
		/// (value 8) is set. Any positive gate counts as cleared once Skip is, and negative gates
		/// never are.
		/// </summary>
		public bool IsGateCleared(TutorialGate gate)
		{
			if (gate > 0 && IsGateCleared(TutorialGate.Skip))
			{
				return true;
			}
			if (gate < 0)
			{
				return false;
			}
			int bit = (int) gate;
			return (clearedTutorialGates & (1 << bit)) != 0;
		}

		public bool AreAllGatesCleared()
		{
			return skipTutorial || IsGateCleared(TutorialGate.TutorialCompleted);
		}

		public void RegisterHelper(TutorialHelper helper)
		{
			if (!IsGateCleared(helper.gate) && !helpers.Contains(helper))
			{
				helpers.Add(helper);
			}
		}

		public void UnregisterHelper(TutorialHelper helper)
		{
			helpers.Remove(helper);
		}

		public void RegisterButton(string name, Button button)
		{
			// Dictionary.Add throws if the name is already registered, so the name must be
			// unregistered before it is registered again.
			dynamicButtons.Add(name, button);
		}

		/// <summary>
		/// Names that were never registered fall back to GameObject.Find, which sees only active
		/// objects. Returns null if neither lookup yields a Button.
		/// </summary>
		public Button GetDynamicButton(string name)
		{
			Button ret = null;
			if (dynamicButtons.ContainsKey(name))
			{
				ret = dynamicButtons[name];
			}
			else
			{
				GameObject go = GameObject.Find(name);
				if (go != null)
				{
					ret = go.GetComponent<Button>();
				}
			}
			return ret;
		}

		public void UnregisterDynamicButton(string name)
		{
			if (dynamicButtons.ContainsKey(name))
			{
				dynamicButtons.Remove(name);
			}
		}

		public void ClearGate(TutorialGate gate, Action<bool> onComplete = null)
		{
			// Negative gates are not stored; the callback reports success at once.
			if (gate < 0)
			{
				if (onComplete != null)
				{
					onComplete(true);
				}
				return;
			}
			// The local bit is set before the dataset answers and stays set if it reports an
			// error.
			clearedTutorialGates |= (1 << ((int) gate & 31));
			userDataset.Execute(
				"clear tutorial gate",
				(json) => { json.Name("id").Value((long)(int)gate); },
				(error, recv, changes) =>
				{
					if (!String.IsNullOrEmpty(error))
					{
						Brameren.Debug.LogErrorf("Failed to clear tutorial gate {0}", gate);
						if (onComplete != null)
						{
							onComplete(false);
						}
					}
					else
					{
						var startTime = Time.time;
						startTimes.TryGetValue(gate, out startTime);
						startTimes.Remove(gate);
						MetaAnalytics.OnTutorialGateCleared(gate, Time.time - startTime);

						if (onComplete != null)
						{
							onComplete(true);
						}
					}
				}
			);
		}

		public void EncounterGate(TutorialGate gate)
		{
			if (gate == TutorialGate.AlwaysTrigger)
			{
				return;
			}
			if (!startTimes.ContainsKey(gate))
			{
				startTimes[gate] = Time.time;
				MetaAnalytics.OnTutorialGateEncountered(gate);
			}
		}

		public void OnTutorialEvent(TutorialEvent eventId)
		{
			if (!PlayerProfile.initialized) return;

			TutorialScreen.OnTutorialEvent(eventId);
			bool showedDisallowFireWithOthers = false;
			// Helpers are tried in registration order. Each must have an uncleared gate, be
			// allowed to fire, match the event and meet every condition. A disallowFireWithOthers
			// helper is refused once any helper has been shown for this event or while a tutorial
			// screen is running. When such a helper is shown and Show returns true, the loop
			// stops.
			for (int i = 0; i < helpers.Count; ++i)
			{
				TutorialHelper helper = helpers[i];
				if (IsGateCleared(helper.gate)) continue;
				if (!helper.MayFire()) continue;
				if (helper.tutorialEvent == eventId)
				{
					bool met = true;
					if (helper.conditions != null)
					{
						for (int j = 0; j < helper.conditions.Length; ++j)
						{
							if (!helper.conditions[j].IsMet)
							{
								met = false;
								break;
							}
						}
					}
					if (helper.disallowFireWithOthers)
					{
						if (showedDisallowFireWithOthers || TutorialScreen.IsRunningScreen())
						{
							met = false;
						}
					}
					if (met)
					{
						EncounterGate(helper.gate);
						showedDisallowFireWithOthers = true;
						bool nextMayShow = TutorialScreen.Show(helper);
						if (nextMayShow && helper.disallowFireWithOthers)
						{
							break;
						}
					}
				}
			}
		}
	}
}
