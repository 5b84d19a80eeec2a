/*
 * Runs a tutorial speech popup in which a character enters on timers and then speaks text from a
 * bubble. When the popup is enabled, it subscribes to the text component's speech events and
 * resets the character. Once Setup has run, Update advances thumbState from 0 (hidden) to 1
 * (shown) to 2 (bubble open, text loaded). Setup sets the text at once if state 2 is already
 * reached; otherwise it stores the key for Update to load. Speech begin and finish events switch
 * the character between speaking and idle.
 */
using UnityEngine;
using System;

namespace DALBEVEL
{
public class TutorialPopup : MonoBehaviour
	{
		public MrThumb mrThumb = null;
		/// <summary>
		/// Takes the values 0, 1 and 2; only InvokeMrThumb resets it to 0, and only Update moves it
		/// forward.
		/// </summary>
		protected int thumbState = 0;
		protected float thumbEntryTimer = 0;
		protected float thumbEmoteTimer = 0;

		public TalkyText conversationText;
		public GameObject conversationBubble;

		public float thumbEntryDelayTime = .3f;
		public float thumbBeginSpeakingTime = .6f;
		public float happinessEmoteTime = 1f;

		// animators
		public Animator mainAnimator;

		// delegates
		Action onDoneTalking = null;

		string textKey;

		private int oldTextSize = 18;
		private float oldTextTime = 1.0f;

		private bool isSetup;

		/// <summary>
		/// Saves the inspector font size and speed before Setup changes them. A textSize of 0 or
		/// less then falls back to the original size, and textSpeed scales the original time (for
		/// example 0.5 × 1.0 gives 0.5).
		/// </summary>
		void Awake() {
			oldTextSize = conversationText.fontSize;
			oldTextTime = conversationText.time;
		}


		void OnEnable () {
			RegisterSpeechBubbles();
			InvokeMrThumb();
		}

		void OnDisable () {
			DeregisterSpeechBubbles();
		}

		public void Setup(string tutorialTextKey, int textSize, float textSpeed, Action doneTalkingCallback) {
			onDoneTalking = doneTalkingCallback;

			conversationText.fontSize = (textSize <= 0) ? oldTextSize : textSize;
			conversationText.time = textSpeed * oldTextTime;

			// In state 2 the bubble is already open, so the text is replaced in place. In earlier
			// states the key is kept, and Update's state-1 step loads it when it opens the bubble.
			if (thumbState == 2) {
				conversationText.text = TextBible.instance.GetText ("tutorial_text", tutorialTextKey);
			} else {
				textKey = tutorialTextKey;
			}

			isSetup = true;
		}

		protected void InvokeMrThumb() {
			if (mrThumb != null) {
				mrThumb.Reset ();
				thumbState = 0;
				// Rearms the entry countdown, but Update only runs it while isSetup is true.
				thumbEntryTimer = thumbEntryDelayTime;
			}
		}

		// Handler for MrThumb's done talking event
		public void OnMrThumbDoneTalking() {
			// Clearing isSetup stops Update's timers until Setup is called again.
			isSetup = false;

			if (onDoneTalking != null) {
				onDoneTalking();
			}
		}

		public void DismissMrThumb() {
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Show (false);
			}
			ShowBubble(false);
		}

		public void ReshowMrThumb() {
			mrThumb.Reset ();
			mrThumb.Show (true);
		}
			
		public void ShowMrThumbHappy () {
			mrThumb.BeHappy ();
		}

		public void ShowBubble (bool show) {
			// Before state 2 the bubble animator is left alone, because Update opens the bubble
			// itself when it reaches state 2.
			if(thumbState == 2){
				mainAnimator.SetBool ("show", show);
			}
		}

		public void FreezePlayer(bool freeze) {
			Thief.TutorialFreeze (freeze);
		}

		// Events from the actual speech bubbles
		protected void RegisterSpeechBubbles() {
			TalkyText talkyText = conversationText.GetComponent<TalkyText> ();

			talkyText.OnBeginSpeaking += OnSpeechBegin;
			talkyText.OnFinishSpeaking += OnSpeechEnd;
		}
		protected void DeregisterSpeechBubbles() {
			// Returns the character to idle so it is not left in a speaking pose after the popup
			// is disabled mid-sentence.
			if (mrThumb != null && mrThumb.gameObject.activeInHierarchy) {
				mrThumb.Idle ();
			}
			TalkyText talkyText = conversationText.GetComponent<TalkyText> ();

			talkyText.OnBeginSpeaking -= OnSpeechBegin;
			talkyText.OnFinishSpeaking -= OnSpeechEnd;
		}

		protected void OnSpeechBegin () {
			if (mrThumb != null) {
				mrThumb.Speak ();
			}
		}
		protected void OnSpeechEnd () {
			if (mrThumb != null) {
				mrThumb.Idle ();
			}
		}
		protected void OnSpeechHappy () {
			if (mrThumb != null) {
				mrThumb.BeHappy ();
				thumbEmoteTimer = happinessEmoteTime;
			}
		}


		// Update is called once per frame
		protected void Update () {
			// With the default values, the character appears 0.3 s after enable. After another 0.6
			// s the bubble opens and the text loads. The entry timer takes priority, so the emote
			// timer only counts down once entry has finished.
			if (mrThumb != null && isSetup) {
				if (thumbEntryTimer > 0) {
					thumbEntryTimer = Mathf.Max (0, thumbEntryTimer - Time.deltaTime);
					if (thumbEntryTimer <= 0) {
						switch (thumbState) {
						case 0:
							mrThumb.Show (true);
							thumbEntryTimer = thumbBeginSpeakingTime;
							thumbState = 1;
						break;
						case 1:
							thumbState = 2;
							ShowBubble (true);
							conversationText.text = TextBible.instance.GetText ("tutorial_text", textKey);
							break;
						}
					}
				} else if (thumbEmoteTimer > 0) {
					thumbEmoteTimer = Mathf.Max (0, thumbEmoteTimer - Time.deltaTime);
					// After happinessEmoteTime seconds the happy pose set by OnSpeechHappy reverts
					// to idle.
					if (thumbEmoteTimer <= 0) {
						mrThumb.Idle ();
					}
				}
			}
		}
}
}
