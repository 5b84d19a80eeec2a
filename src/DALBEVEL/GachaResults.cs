/*
 * Shows the gacha rewards using a fixed pool of GachaPrize children under _gachaPrizePool.
 * Allocating a prize moves a child under this transform and activates it; freeing one moves it
 * back and deactivates it. Configure frees the previous prizes, then allocates and scales one tile
 * per reward. BeginPresentation triggers "show". An animation event placed at
 * _presentationEffectDelay through the show clip calls OnPresentGachaPrizes, which reveals the
 * tiles one after another with random gaps.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DALBEVEL
{
	[RequireComponent (typeof(Animator))]
	public class GachaResults : MonoBehaviour
	{
		public float _presentationEffectDelay = 0.5f;
		public float _prizeMinTimeOffset = 0f;
		public float _prizeMaxTimeOffset = 0.5f;
		
		public Transform _gachaPrizePool = null;

		public float _singleRewardScale = 1.4f;
		public float _doubleRewardScale = 1.2f;
		public float _tripleRewardScale = 1.0f;

		/// <summary>
		/// The animation event calls this method by name, so it must match OnPresentGachaPrizes
		/// exactly.
		/// </summary>
		const string _functionName = "OnPresentGachaPrizes";
		
		protected List<GachaPrize> _activePrizes;

		protected Animator _animator;
		
		readonly int _animIdResultsShow = Animator.StringToHash("show");
		readonly int _animIdResultsHide = Animator.StringToHash("hide");

		bool _started;
		
		/// <summary>
		/// Subclasses can override this to attach the presentation event to a different clip name.
		/// </summary>
		protected virtual string _animShow
		{
			get { return "gacha_results_show"; }
		}
		
		/// <summary>
		/// The list's capacity is the pool size, since no more prizes can be active than the pool
		/// holds. Every pool child starts inactive.
		/// </summary>
		protected void Awake()
		{
			_animator = GetComponent<Animator>();
			_activePrizes = new List<GachaPrize>(_gachaPrizePool.childCount);
			
			for (int i = 0; i < _gachaPrizePool.childCount; i++) {
				_gachaPrizePool.GetChild(i).gameObject.SetActive(false);
			}
		}
		
		/// <summary>
		/// _started is set only after the events are added. DeferredBegin and PresentGachaPrizes
		/// wait on it.
		/// </summary>
		protected void Start()
		{
			AddAnimationEvents();
			_started = true;
		}
		
		void AddAnimationEvents()
		{
			var animController = _animator.runtimeAnimatorController;
			var clips = animController.animationClips;
			for (int i = 0, n = clips.Length; i < n; i++) {
				var clip = clips[i];
				// Only the first clip with the matching name gets the event; the loop stops there.
				if (_animShow == clip.name) {
					var evt = new AnimationEvent();
					evt.functionName = _functionName;
					evt.objectReferenceParameter = this;
					evt.time = _presentationEffectDelay * clip.length;
					clip.AddEvent(evt);
					break;
				}
			}
		}

		public void Configure(Dictionary<Constants.Commodity, int> rewards)
		{
			FreePrizes();

			int prizeCount = rewards.Count;
			
			float scaling;
			// One reward uses the single scale and two use the double scale. Zero, three or more
			// use the triple scale.
			switch (prizeCount) {
				case 1: scaling = _singleRewardScale; break;
				case 2: scaling = _doubleRewardScale; break;
				default: scaling = _tripleRewardScale; break;
			}

			// Rewards are allocated in the dictionary's enumeration order, which sets the order of
			// the reveal.
			foreach (var scan in rewards) {
				var prize = AllocatePrize(scan.Key.quality);
				if (null != prize) {
					prize.Configure(scan.Key, scan.Value);
					prize.transform.localScale = Vector3.one * scaling;
				} else {
					// A null prize means the pool is empty, so any rewards left over get no tile.
					break;
				}
			}
		}

		public void BeginPresentation()
		{
			// On an inactive object the call is ignored, because coroutines cannot start there.
			if (!gameObject.activeInHierarchy) {
				return;
			}
			
			// fixes an intermittent crash that occurs when the animation hasn't had
			// time to initialize before entering "show"
			if (!_animator.isInitialized || !_started) {
				StartCoroutine(DeferredBegin());
			} else {
				Begin();
			}
		}

		/// <summary>
		/// Polls every frame until the animator is initialised and Start has run, then triggers
		/// "show".
		/// </summary>
		IEnumerator DeferredBegin()
		{
			while (!_animator.isInitialized || !_started) {
				yield return null;
			}
			
			Begin();
		}
		
		void Begin()
		{
			_animator.SetTrigger(_animIdResultsShow);
		}
		
		void OnPresentGachaPrizes()
		{
			if (!gameObject.activeInHierarchy) {
				return;
			}
			
			StartCoroutine(PresentGachaPrizes());
		}

		IEnumerator PresentGachaPrizes()
		{
			while (!_started) {
				yield return null;
			}

			// Each tile is revealed and then followed by a random wait between the min and max
			// offsets. With the defaults 0 and 0.5, a random value of 0.4 gives 0.2 s.
			for (int i = 0, n = _activePrizes.Count; i < n; i++) {
				var scan = _activePrizes[i];
				scan.ShowPresentation();
				yield return new WaitForSeconds(Mathf.Lerp(_prizeMinTimeOffset, _prizeMaxTimeOffset, UnityEngine.Random.value));
			}
		}

		public void HidePresentation()
		{
			if (!gameObject.activeInHierarchy) {
				return;
			}
			
			_animator.SetTrigger(_animIdResultsHide);
			
			for (int i = 0, n = _activePrizes.Count; i < n; i++) {
				var prize = _activePrizes[i];
				prize.HidePresentation();
			}
		}
		
		/// <summary>
		/// Returned tiles are parented without keeping their world position, which keeps their
		/// local layout in the pool.
		/// </summary>
		protected void FreePrizes()
		{
			for (int i = 0, n = _activePrizes.Count; i < n; i++) {
				var scan = _activePrizes[i];
				var parent = _gachaPrizePool;
				scan.transform.SetParent(parent, false);
				scan.gameObject.SetActive(false);
			}
			_activePrizes.Clear();
		}
		
		protected GachaPrize AllocatePrize(Constants.CommodityQuality quality)
		{
			GachaPrize prize = null;
			var pool = _gachaPrizePool;
			if (0 < pool.childCount) {
				// Takes the pool's last child. Reparenting removes it from the pool, so childCount
				// drops by one on each call until the pool is empty.
				var child = pool.GetChild(pool.childCount - 1);
				child.SetParent(transform, false);
				child.gameObject.SetActive(true);
				
				prize = child.GetComponent<GachaPrize>();
			} else {
				Brameren.Debug.LogErrorf("Pool '{0}' is exhausted", pool.name);
			}
			
			if (null != prize) {
				_activePrizes.Add(prize);
			}
			
			return prize;
		}
	}
}
