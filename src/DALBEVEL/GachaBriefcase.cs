/*
 * Plays the briefcase sequence in the gacha scene: BeginContainer sets the case quality, swaps the
 * case material, shows the activation root and starts a fade-in. When the fade-in finishes, either
 * through Director.CutToGacha or at once, a coroutine sets the Shake bool after _shakeDelay.
 * OpenContainer saves the caller's callback, waits, then sets Reveal. Entering any reveal state
 * clears both bools. Start attaches animation events to the reveal clips so the glow box, the
 * banker's reaction and the opened callback fire at set points. It also adds events to named clips
 * that trigger slave animators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/*
	GachaBriefcase - container handling for Skulls Vault's briefcases

	For the case shake, a bool is set to activate a bool for the animation. This is done
	to turn on shaking after the scene transition is complete.

	Shaking stops when state 'Reveal' is entered.

	There are 3 cases (by material) for the Bronze, Silver and Gold briefcase.
*/

namespace DALBEVEL
{
	/// <summary>
	/// Awake gets the Animator with GetComponent, so this attribute makes sure there is one.
	/// </summary>
	[RequireComponent (typeof(Animator))]
	public class GachaBriefcase : MonoBehaviour, IGachaContainer
	{
		public GameObject _apparatus = null;

		public Camera _camera = null;

		public GameObject _glowBox = null;

		[Tooltip ("Root to set active/inactive before/after the gacha scene is played")]
		public GameObject _activationRoot = null;

		[Header ("Case Quality")]
		public MeshRenderer[] _caseRenderers = null;

		public Material[] _briefcaseMaterials = null;

		/// <summary>
		/// Each entry's _when is a fraction of the length of the clip named _masterState, not a
		/// time in seconds. Its trigger fires only while the current quality matches the entry's
		/// _quality.
		/// </summary>
		public TriggeredAnimator[] _slaveAnimators = null;
		
		Animator _animator;
		
		System.Action _onOpened;
		
		/// <summary>
		/// Set by BeginContainer and read by OnTriggerSlave to filter slave triggers.
		/// </summary>
		Constants.CommodityQuality _quality;

		[Header ("Entry delay")]
		public float _shakeDelay = 0.3f;

		[Header ("Anim Events - BRONZE")]
		public float _reportOpeningDelay = 0.8f;

		/// <summary>
		/// DoOpenContainer reads _openDelay as seconds to wait before Reveal is set, not as a clip
		/// fraction.
		/// </summary>
		public float _openDelay = 0.2f;
		public float _showGlowBox = 0.1f;
		public float _hideGlowBox = 0.8f;
		public float _bankerReaction = 0.3f;

		[Header ("Anim Events - SILVER")]
		public float _reportOpeningDelaySilver = 0.8f;
		public float _openDelaySilver = 0.2f;
		public float _showGlowBoxSilver = 0.1f;
		public float _hideGlowBoxSilver = 0.8f;
		public float _bankerReactionSilver = 0.3f;

		[Header ("Anim Events - GOLD")]
		public float _reportOpeningDelayGold = 0.8f;
		public float _openDelayGold = 0.2f;
		public float _showGlowBoxGold = 0.1f;
		public float _hideGlowBoxGold = 0.8f;
		public float _bankerReactionGold = 0.3f;

		public const string _animHoldIdle = "gatcha_case_hold_idle";
		public const string _animEndIdle = "gatcha_case_end_idle";

		/// <summary>
		/// These names must match the clip names exactly, because AddAnimationEvents switches on
		/// clip.name. The hashes below are compared to state short names, so the reveal states must
		/// carry the same names.
		/// </summary>
		public const string _animRevealBronze = "gatcha_case_reveal"; //full animations for reveal
		public const string _animRevealSilver = "gatcha_case_reveal_silver";
		public const string _animRevealGold = "gatcha_case_reveal_gold";

		readonly int _animIdShake = Animator.StringToHash("Shake");
		readonly int _animIdReveal = Animator.StringToHash("Reveal");
		readonly int _animIdQuality = Animator.StringToHash("GachaQuality");

		readonly int _animIdIdle = Animator.StringToHash(_animHoldIdle);
		readonly int _animIdGachaEnd = Animator.StringToHash(_animEndIdle);
		readonly int _animIdGachaRevealBeginBronze = Animator.StringToHash(_animRevealBronze);
		readonly int _animIdGachaRevealBeginSilver = Animator.StringToHash(_animRevealSilver);
		readonly int _animIdGachaRevealBeginGold = Animator.StringToHash(_animRevealGold);
		
		[Serializable]
		public class TriggeredAnimator
		{
			public Animator _what;
			public float _when;
			public string _masterState;
			public string _triggerName;
			public Constants.CommodityQuality _quality;
		}

		public IVaultThief Banker { get; set; }
		
		protected void Awake()
		{
			_animator = GetComponent<Animator>();
		}

		/// <summary>
		/// Both bools are cleared and the glow box and activation root are hidden, so nothing shows
		/// or shakes until BeginContainer runs.
		/// </summary>
		protected IEnumerator Start()
		{
			_animator.SetBool(_animIdShake, false);
			_animator.SetBool(_animIdReveal, false);

			AddAnimationEvents();

			if (null != _glowBox) {
				_glowBox.SetActive(false);
			}
			if (_activationRoot != null) {
				_activationRoot.SetActive(false);
			}
			yield break;
		}
		
		void TrackStateEntry()
		{
			// The handler is attached to every AnimStateEntry behaviour on the controller, so each
			// one reports state entries to OnEnterAnimationState.
			var behaviours = _animator.GetBehaviours<AnimStateEntry>();
			for (var i = 0; i < behaviours.Length; i++) {
				var behaviour = behaviours[i];
				behaviour.OnEntry += OnEnterAnimationState;
			}
		}
		
		void AddAnimationEvents()
		{
			var animController = _animator.runtimeAnimatorController;
			var clips = animController.animationClips;
			for (int i = 0, n = clips.Length; i < n; i++) {
				var clip = clips[i];

				// check for slave animations
				for (int j = 0; j < _slaveAnimators.Length; j++) {
					var anim = _slaveAnimators[j];
					if (anim._masterState == clip.name) {
						var evt = new AnimationEvent();
						// Unity calls animation event functions by name on this object's scripts.
						// Renaming OnTriggerSlave or any of the four reveal handlers breaks the
						// events without a compile error.
						evt.functionName = "OnTriggerSlave";
						evt.objectReferenceParameter = this;
						evt.intParameter = j;
						evt.time = anim._when * clip.length;
						
						clip.AddEvent(evt);
					}
				}

				// add animation callbacks
				switch (clip.name) {
					case _animRevealBronze:
						AddRevealEvents(clip, 
						                _reportOpeningDelay,
						                _showGlowBox,
						                _hideGlowBox,
						                _bankerReaction); 
						break;
					case _animRevealSilver:   
						AddRevealEvents(clip, 
						                _reportOpeningDelaySilver,
						                _showGlowBoxSilver,
						                _hideGlowBoxSilver,
						                _bankerReactionSilver); 
						break;
					case _animRevealGold:     
						AddRevealEvents(clip, 
						                _reportOpeningDelayGold,
						                _showGlowBoxGold,
						                _hideGlowBoxGold,
						                _bankerReactionGold); 
						break;
				}
			}
		}

		/// <summary>
		/// Adds four events, each at its fraction times clip.length, calling the handlers for
		/// opened, show glow, hide glow and banker reaction.
		/// </summary>
		void AddRevealEvents(AnimationClip clip, float caseOpen, float showGlow, float hideGlow, float bankerReact)
		{
			var evt = new AnimationEvent();
			evt.functionName = "OnCaseOpened";
			evt.objectReferenceParameter = this;
			evt.time = caseOpen * clip.length;
			clip.AddEvent(evt);
			
			evt = new AnimationEvent();
			evt.functionName = "OnShowGlowBox";
			evt.objectReferenceParameter = this;
			evt.time = showGlow * clip.length;
			clip.AddEvent(evt);
			
			evt = new AnimationEvent();
			evt.functionName = "OnHideGlowBox";
			evt.objectReferenceParameter = this;
			evt.time = hideGlow * clip.length;
			clip.AddEvent(evt);

			evt = new AnimationEvent();
			evt.functionName = "OnBankerReaction";
			evt.objectReferenceParameter = this;
			evt.time = bankerReact * clip.length;
			clip.AddEvent(evt);
		}

		void PlayParticles(ParticleSystem[] particles)
		{
			for (int i = 0, n = particles.Length; i < n; i++) {
				var particle = particles[i];
				particle.Play();
			}
		}
		
		void StopParticles(ParticleSystem[] particles)
		{
			for (int i = 0, n = particles.Length; i < n; i++) {
				var particle = particles[i];
				particle.Stop(true);
			}
		}

		/// <summary>
		/// A single master clip can hold events for entries of several qualities; only the entries
		/// for the current _quality fire.
		/// </summary>
		void OnTriggerSlave(int index)
		{
			var triggeredAnim = _slaveAnimators[index];
			if (_quality == triggeredAnim._quality) {
				triggeredAnim._what.SetTrigger(triggeredAnim._triggerName);
			}
		}

		void OnShowGlowBox()
		{
			if (null != _glowBox) {
				_glowBox.SetActive(true);
			}
		}
		
		void OnHideGlowBox()
		{
			if (null != _glowBox) {
				_glowBox.SetActive(false);
			}
		}

		void OnBankerReaction()
		{
			if (null != Banker) {
				Banker.ReactToGacha();
			}
		}

		void OnCaseOpened()
		{
			if (null != _onOpened) {
				_onOpened();
			}
		}
		
		public void HideApparatus()
		{
			_apparatus.SetActive(false);
		}
		
		public void ShowApparatus()
		{
			_apparatus.SetActive(true);
		}

		/// <summary>
		/// The animator calls run only while the object is active in the hierarchy, but the
		/// activation root is hidden in either case.
		/// </summary>
		public void ResetContainer(bool instant)
		{
			if (gameObject.activeInHierarchy) {
				_animator.SetBool(_animIdShake, false);
				_animator.SetBool(_animIdReveal, false);
				_animator.Play(_animIdIdle);
			}
			if (_activationRoot != null) {
				_activationRoot.SetActive(false);
			}
		}
		
		public void BeginContainer(Constants.CommodityQuality quality)
		{
			// Bronze, Silver and Gold pass through unchanged; any other value becomes Gold. This
			// keeps the animator integer and the material choice in agreement.
			switch (quality) {
				case Constants.CommodityQuality.Bronze:
				case Constants.CommodityQuality.Silver:
				case Constants.CommodityQuality.Gold: break;
				default: quality = Constants.CommodityQuality.Gold; break;
			}

			_quality = quality;

			SetBriefcaseQuality(quality);

			if (_activationRoot != null) {
				_activationRoot.SetActive(true);
			}

			// State-entry handlers are attached before the quality integer is set and the cut
			// begins, so a reveal entry is never missed.
			TrackStateEntry();

			_animator.SetInteger(_animIdQuality, (int)quality);

			// With a Director present, OnFadingUp is passed to CutToGacha as its callback. Without
			// one, the delayed shake starts straight away.
			var director = Director.instance;
			if (null != director) {
				director.CutToGacha(OnFadingUp, null);
			} else {
				OnFadingUp();
			}
		}
		
		public void OpenContainer(System.Action onOpened)
		{
			_onOpened = onOpened;
			StartCoroutine(DoOpenContainer());
		}

		/// <summary>
		/// The timer adds Time.deltaTime each frame. A 0.2 s delay at 60 fps takes about 12 frames.
		/// </summary>
		IEnumerator DoOpenContainer()
		{
			float timer = 0.0f;

			while (timer < _openDelay) {
				timer += Time.deltaTime;
				yield return null;
			}

			_animator.SetBool(_animIdReveal, true);
		}

		void OnFadingUp()
		{
			StartCoroutine(DelayedShake());
		}

		IEnumerator DelayedShake()
		{
			yield return new WaitForSeconds(_shakeDelay);
			_animator.SetBool(_animIdShake, true);
		}

		/// <summary>
		/// A state counts as a reveal state when its short name hash matches any of the three
		/// reveal clips.
		/// </summary>
		void OnEnterAnimationState(AnimatorStateInfo state)
		{
			bool reveal = (_animIdGachaRevealBeginBronze == state.shortNameHash ||
			               _animIdGachaRevealBeginSilver == state.shortNameHash ||
			               _animIdGachaRevealBeginGold == state.shortNameHash);
			if (reveal) {
				_animator.SetBool(_animIdShake, false);
				_animator.SetBool(_animIdReveal, false);
			}
		}
		
		/// <summary>
		/// Indices 0, 1 and 2 of _briefcaseMaterials are bronze, silver and any other quality, so
		/// the array needs at least three entries. Null renderers are logged with their slot and
		/// skipped.
		/// </summary>
		void SetBriefcaseQuality(Constants.CommodityQuality quality)
		{
			Material mat;
			switch (quality) {
				case Constants.CommodityQuality.Bronze: mat = _briefcaseMaterials[0]; break;
				case Constants.CommodityQuality.Silver: mat = _briefcaseMaterials[1]; break;
				default: mat = _briefcaseMaterials[2]; break;
			}
			
			for (int i = 0, n = _caseRenderers.Length; i < n; i++) {
				var renderer = _caseRenderers[i];
				if (null != renderer) {
					renderer.material = mat;
				} else {
					Brameren.Debug.LogErrorf("Invalid renderer: briefcase slot {0}", i);
				}
			}
		}
	}
}
