/*
 * Singleton overlay that runs tutorial steps described by TutorialHelper objects, one holder at a
 * time. Show starts a coroutine per helper. The coroutine waits for screen fades and FindButton,
 * then, unless tutorials are being skipped (AlwaysTrigger excepted), waits until runningSequence
 * is free and takes it. It highlights clones of objects, toggles configured objects, sizes four
 * blockers around the tap area and aims a pointer. A step ends on a tap or a matching
 * TutorialEvent; the coroutine then runs completion actions, chains nextHelper and updates flags.
 * Object changes are tracked so that skipping can undo them.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

namespace Tutorial {

	public class TutorialScreen : MonoBehaviour {

		/// <summary>
		/// Named flags that helpers set or clear on completion; they are read back through
		/// IsFlagSet.
		/// </summary>
		private HashSet<string> flags = new HashSet<string>();

		public static TutorialScreen instance;

		public RectTransform pointer;
		public RectTransform blockAll;
		public RectTransform blockLeft;
		public RectTransform blockRight;
		public RectTransform blockTop;
		public RectTransform blockBottom;
		public Action onSkipTutorial = null;

		public Canvas tutorialCanvas;
		public GameObject skipButton;
		public GameObject skipTutorialDialog;
		public Animator pointerAnimator;
		public GameObject hilight_root;
		public GameObject hilight;
		public Camera tutorialCamera;
		private bool userTappedArea;
		private bool gotClosingEvent;

		/// <summary>
		/// Reused buffer for GetWorldCorners, which fills four corners; index 0 is lower-left and
		/// index 2 is upper-right.
		/// </summary>
		[NonSerialized] private Vector3[] tempV3Array = new Vector3[4];
		/// <summary>
		/// The two lists record net changes: an object disabled and then re-enabled drops out of
		/// both. RestoreEnabledDisabledObjects can therefore reverse exactly what the tutorial
		/// changed.
		/// </summary>
		private List<GameObject> disabledObjects = new List<GameObject>();
		private List<GameObject> enabledObjects = new List<GameObject>();

		/// <summary>
		/// These static handlers are replaced every time the skip dialog is shown.
		/// </summary>
		static Action acceptSkip = null;
		static Action denySkip = null;
		TutorialHelper runningSequence;
		public static bool IsRunningScreen() {
			return instance != null && instance.runningSequence != null;
		}

		public static TutorialEvent CurrentEvent() {
			if (instance != null && instance.runningSequence != null) {
				return instance.runningSequence.tutorialEvent;
			}
			return TutorialEvent.NONE;
		}

		public static void OnTutorialEvent(TutorialEvent e) {
			// Only an event equal to the running helper's clearEvent ends its wait; other events
			// are ignored.
			if (instance != null && instance.runningSequence != null && instance.runningSequence.clearEvent == e) {
				instance.gotClosingEvent = true;
			}
		}

		void Awake() {
			if (instance == null) {
				instance = this;
			}
		}
		void OnDestroy(){
			if (instance == this) {
				instance = null;
			}
		}

		public static bool Show(TutorialHelper helper) {
			if (instance == null) {
				Brameren.Debug.LogError("Tutorial: Tutorial Screen not instantiated");
				return false;
			}
			instance.gameObject.SetActive(true);
			// The screen is still activated, but the same helper is not started a second time.
			if (instance.runningSequence == helper) { 
				return false;
			}
			instance.StartCoroutine(instance.RunSequence(helper));
			return true;
		}

		public static void Hide() {
			if (instance != null)
				instance.gameObject.SetActive(false);
		}

		public static bool TutorialBlockingBackButton() {
			// Back is blocked whenever the screen object itself is active, whether or not a
			// sequence is running.
			return !(instance == null || !instance.gameObject.activeSelf);
		}

		public static bool OnBack(){
			if (!TutorialBlockingBackButton()) {
				return false;
			}
			// For an unskippable helper the back press is consumed without opening the dialog.
			if (instance.runningSequence != null && instance.runningSequence.cannotSkipTutorial) {
				return true;
			}

			ShowSkipTutorialDialog(() => {}, () => {});
			return true;
		}

		public static void ShowSkipTutorialDialog(Action onAccept, Action onDeny) {
			acceptSkip = onAccept;
			denySkip = onDeny;
			instance.skipTutorialDialog.SetActive(true);
		}

		public void OnSkipButtonPressed() {
			ShowSkipTutorialDialog(null, null);
		}

		public void OnSkipTutorial() {
			instance.skipTutorialDialog.SetActive(false);
			instance.OnSkip();
			if (acceptSkip != null) {
				acceptSkip();
			}
		}

		public void OnContinueTutorial() {
			instance.skipTutorialDialog.SetActive(false);
			if (denySkip != null) {
				denySkip();
			}
		}

		public void OnAreaTap() {
			userTappedArea = true;
		}

		public void OnBlockersTapped() {
			if (runningSequence != null) {
				runningSequence.OnBlockersTapped();
			}
		}

		private bool pendingSequence = false;
		public void OnSkip(bool redirectMap = true, Action onComplete = null) {
			var pp = PlayerProfile.instance;
			// A non-empty result string is treated as an error, and nothing is torn down. On
			// success, StopAllCoroutines ends every sequence, queued ones included. Their own
			// cleanup never runs, so this callback resets the objects, the listener,
			// runningSequence and the overlay itself.
			pp.DevSkipTutorials((ok) => {
				if (!String.IsNullOrEmpty(ok)) { 
					Brameren.Debug.LogErrorf(this, "/({0}): OnSkip clear skip gate failed", this);
					return;
				}
				pendingSequence = false;
				instance.StopAllCoroutines();
				RestoreEnabledDisabledObjects();
				if (runningSequence) {
					// After the tracked objects are reverted, the running helper's enable lists
					// are switched off explicitly.
					SetObjectListEnabled(runningSequence.enableObjects, false);
					SetObjectListEnabled(runningSequence.enableObjectNames, false);
					if (runningSequence.tapButton) {
						runningSequence.tapButton.onClick.RemoveListener(ButtonTapHandler);
					}
					runningSequence = null;
				}
				Hide();
				if (onSkipTutorial != null) {
					onSkipTutorial();
				}
				if (TutorialManager.instance != null)
				{
					// Sets the lowest bit of clearedTutorialGates before deactivating the manager.
					TutorialManager.clearedTutorialGates |= 1;
					TutorialManager.instance.gameObject.SetActive(false);
				}
			});
		}

		void ShowTapArea() {
			// Does nothing when the tutorial canvas has no camera or the helper has no tap area.
			if (tutorialCanvas.worldCamera == null || runningSequence.tapArea == null) {
				return;
			}
			RectTransform tapArea = runningSequence.tapArea;
			Camera tapAreaCamera = runningSequence.tapAreaCanvas.worldCamera;
			RectTransform indicatorArea = runningSequence.indicatorArea;
			Camera indicatorAreaCamera = runningSequence.indicatorAreaCanvas.worldCamera;

			// Compute tap area dimensions
			tapArea.GetWorldCorners(tempV3Array);
			// With a camera, the corners become viewport coordinates from 0 to 1. Without one, the
			// raw world corners are used as they are.
			Vector3 tapLL = tapAreaCamera == null ? tempV3Array[0] : tapAreaCamera.WorldToViewportPoint(tempV3Array[0]);
			Vector3 tapUR = tapAreaCamera == null ? tempV3Array[2] : tapAreaCamera.WorldToViewportPoint(tempV3Array[2]);

			// Resize blockers to fit
			float width = blockBottom.rect.width;
			float height = blockLeft.rect.height;
			// Blockers are sized as fractions of the full size, taken from blockBottom's width and
			// blockLeft's height. For example, with a width of 1000 and a tap area spanning x 0.3
			// to 0.6, the left blocker becomes 300 and the right 1000 − 600 = 400. That leaves a
			// 300-wide gap over the tap area.
			UIHelpers.SetWidth(blockLeft, width * tapLL.x);
			UIHelpers.SetWidth(blockRight, width - width * tapUR.x);
			UIHelpers.SetHeight(blockBottom, height * tapLL.y);
			UIHelpers.SetHeight(blockTop, height - height * tapUR.y);

			// Position and orient indicator
			if (indicatorArea) {
				indicatorArea.GetWorldCorners(tempV3Array);
				// The indicator corners go to screen space, and their midpoint is mapped back
				// through the tutorial canvas camera with z forced to 0.
				Vector3 indicatorLL = indicatorAreaCamera == null ? tempV3Array[0] : indicatorAreaCamera.WorldToScreenPoint(tempV3Array[0]);
				Vector3 indicatorUR = indicatorAreaCamera == null ? tempV3Array[2] : indicatorAreaCamera.WorldToScreenPoint(tempV3Array[2]);
				Vector3 center = (indicatorLL + indicatorUR) / 2;

				// Place the pointer in the center of the indicatorArea, making sure to account for the camera transformation.
				var pos = pointer.position;
				pos = tutorialCanvas.worldCamera.ScreenToWorldPoint(center);
				pos.z = 0;
				pointer.position = pos;
				pointer.rotation = indicatorArea.transform.rotation;
				// A scale of −1 mirrors the pointer on each axis whose flip flag is set.
				pointer.localScale = new Vector3(runningSequence.indicatorFlipX ? -1 : 1, runningSequence.indicatorFlipY ? -1 : 1, 1);

				pointerAnimator.SetBool("Show", true);
			}
		}

		void ButtonTapHandler() {
			userTappedArea = true;
		}

		// If we're enabling an object, then record the active state
		// and set it active. This is the oppposite for disabling objects.
		void EnableObject(GameObject obj) {
			if (obj == null) {
				return;
			}
			obj.SetActive(true);
			if (disabledObjects.Contains(obj)) {
				disabledObjects.Remove(obj);
			} else {
				enabledObjects.Add(obj);
			}
		}

		void DisableObject(GameObject obj) {
			if (obj == null) {
				return;
			}
			obj.SetActive(false);
			if (enabledObjects.Contains(obj)) {
				enabledObjects.Remove(obj);
			} else {
				disabledObjects.Add(obj);
			}
		}

		void RestoreEnabledDisabledObjects() {
			for (int i = 0; i < disabledObjects.Count; i++) {
				// The Unity null check skips objects destroyed since they were recorded.
				if (disabledObjects[i]) {
					disabledObjects[i].SetActive(true);
				}
			}
			for (int i = 0; i < enabledObjects.Count; i++) {
				if (enabledObjects[i]) {
					enabledObjects[i].SetActive(false);
				}

			}
			disabledObjects.Clear();
			enabledObjects.Clear();
		}

		void SetObjectListEnabled(GameObject[] objects, bool enabled) {
			// The array must be non-null because its Length is read directly; null elements are
			// skipped by EnableObject and DisableObject.
			for (int i = 0; i < (objects ).Length; i++) {
				if (enabled) {
					EnableObject(objects[i]);
				} else {
					DisableObject(objects[i]);
				}
			}
		}

		void SetObjectListEnabled(string[] objects, bool enabled) {
			for (int i = 0; i < (objects ).Length; i++) {
				// GameObject.Find only returns active objects. Names that are inactive or missing
				// are therefore logged and skipped.
				GameObject obj = GameObject.Find(objects[i]);
				if (obj != null) {
					if (enabled) {
						EnableObject(obj);
					} else {
						DisableObject(obj);
					}
				} else {
					Brameren.Debug.LogErrorf("Tutorial screen can't find {0} to {1}!", objects[i], enabled ? "enable" : "disable");
				}
			}
		}

		void HilightObjects(GameObject[] objects){
			if (objects == null) {
				return;
			}
			for (int i = 0; i < objects.Length; i++) {
				if (objects[i] != null) {
					HilightObject(objects[i]);
				}
			}
		}

		/// <summary>
		/// Wraps the steps so the blockers, pointer and runningSequence reset when the sequence that
		/// holds the screen ends, including early yield breaks; a sequence that never held it only
		/// lifts blockAll, and only when no other sequence runs.
		/// </summary>
		IEnumerator RunSequence(TutorialHelper helper)
		{
			IEnumerator steps = RunSequenceSteps(helper);
			while (steps.MoveNext()) {
				yield return steps.Current;
			}

			if (!ReferenceEquals(runningSequence, helper)) {
				if (runningSequence == null) {
					BlockAll(false);
				}
				yield break;
			}
			UIHelpers.SetWidth(blockLeft, 0);
			UIHelpers.SetWidth(blockRight, 0);
			UIHelpers.SetHeight(blockBottom, 0);
			UIHelpers.SetHeight(blockTop, 0);
			pointerAnimator.SetBool("Show", false);
			runningSequence = null;
		}

		IEnumerator RunSequenceSteps(TutorialHelper helper)
		{
			if(helper == null)
				yield break;

			// Make sure we block all input until we are done
			BlockAll(runningSequence == null);

			// Polls every frame, with no timeout, while the Director is fading or faded.
			while (DALBEVEL.Director.instance != null && (DALBEVEL.Director.instance.IsFading || DALBEVEL.Director.instance.IsFaded)) {
				yield return null;
			}
			if(helper == null)
				yield break;

			// Activate and wait for FindButton() to become true.
			helper.gameObject.SetActive(true);
			// Activates the helper and polls every frame, with no timeout, until FindButton
			// succeeds.
			while (!helper.FindButton()) {
				yield return null;
			}

			// While tutorials are being skipped, only AlwaysTrigger helpers go further. The others
			// end here, and RunSequence then lifts blockAll if no sequence holds the screen.
			if (!TutorialManager.instance.skipTutorial ||
				helper.gate == TutorialGate.AlwaysTrigger)
			{
				// make sure no one else is using Tutorial Screen
				pendingSequence = true;
				// pendingSequence tells a finishing helper not to deactivate the screen while
				// another one is queued. The queued helper takes over once RunSequence clears
				// runningSequence.
				while (runningSequence != null) {
					yield return null;
				}
				pendingSequence = false;
				runningSequence = helper;
				skipButton.SetActive(false);

				if(helper == null)
					yield break;

				// Do any specialized helper actions
				helper.OnShown();

				// Highlight any objects we need to
				int hilightCount = helper.hilightObjects == null ? 0 : helper.hilightObjects.Length;
				// Waits, frame by frame, until every non-null highlight target is active in the
				// hierarchy, and only then clones them.
				for (var i = 0; i < hilightCount; ++i) {
					var obj = helper.hilightObjects[i];
					while (obj != null && !obj.activeInHierarchy) {
						yield return null;
					}
				}
				HilightObjects(helper.hilightObjects);

				// Set data per the config.
				SetObjectListEnabled(helper.enableObjects, true);
				SetObjectListEnabled(helper.disableObjects, false);
				SetObjectListEnabled(helper.enableObjectNames, true);
				SetObjectListEnabled(helper.disableObjectNames, false);

				// If pointing to an area...
				pointerAnimator.SetBool("Show", false);
				// Collapses the blockers so the previous helper's gap does not linger.
				UIHelpers.SetWidth(blockLeft, 0);
				UIHelpers.SetWidth(blockRight, 0);
				UIHelpers.SetHeight(blockBottom, 0);
				UIHelpers.SetHeight(blockTop, 0);

				// Setup pointer, blockers, etc.
				if (helper.waitForPresentationDone) {
					BlockAll(true);
				} else {
					BlockAll(false);
					ShowTapArea();
				}

				// Wait until the user taps.
				if (helper.tapButton) {
					helper.tapButton.onClick.AddListener(ButtonTapHandler);
					helper.tapButton.interactable = true;
					userTappedArea = false;
					// userTappedArea is reset before each yield, so only a tap during that frame
					// counts. The loop exits only on such a tap while waitForPresentationDone is
					// false. Calling ShowTapArea every frame keeps the gap following targets that
					// move.
					while (!userTappedArea || helper.waitForPresentationDone) {
						userTappedArea = false;

						// Continuously check for a tap
						// Also move the tap area with the buttons in case the user moved sideways.
						if (IsInputBlocked() && !helper.waitForPresentationDone) {
							BlockAll(false);
						}
						if (!helper.waitForPresentationDone) {
							ShowTapArea();
						}
						yield return null;

						// A helper destroyed by Unity compares equal to null, which ends the
						// sequence early.
						if (helper == null) {
							BlockAll(false);
							yield break;
						}
					}
					userTappedArea = false;
					helper.tapButton.onClick.RemoveListener(ButtonTapHandler);
				} else if (helper.clearEvent != TutorialEvent.NONE) {
					// Input stays unblocked while waiting, and the static OnTutorialEvent sets
					// gotClosingEvent when the matching event arrives.
					BlockAll(false);
					gotClosingEvent = false;
					while (!gotClosingEvent) {
						if (!helper.waitForPresentationDone) {
							ShowTapArea();
						}
						// wait for special event
						yield return null;
					}
					if (helper == null) {
						yield break;
					}
					gotClosingEvent = false;
				}
				pointerAnimator.SetBool("Show", false);

				// Do any specialized helper actions
				helper.OnTap();

				if (helper.dismissDelay > 0) {
					BlockAll(!helper.dontBlock);
					// During the delay, input is blocked unless the helper sets dontBlock.
					yield return new WaitForSeconds(helper.dismissDelay);
					BlockAll(false);
				}

				if(helper == null) {
					BlockAll(false);
					yield break;
				}
				// Close up shop!
				helper.gameObject.SetActive(false);
				skipButton.SetActive(false);
				// Show the next guy!
				if (helper.nextHelper != null) {
					// The next helper's coroutine starts now and queues while this helper still
					// holds runningSequence.
					Show(helper.nextHelper);
				}
				// Input stays blocked when another helper follows or when the helper asks for it.
				BlockAll(helper.blockInputUntilNextHelper || helper.nextHelper != null);

				// Clean up
				OnCompleteActions(helper);
				// The screen is hidden only if no other helper is queued for it.
				if (!pendingSequence) {
					gameObject.SetActive(false);
				}

				// Do any flag setup/cleanup for this helper
				for (int i = 0; i < helper.setFlags.Length; ++i) {
					SetFlag(helper.setFlags[i], true);
				}
				for (int i = 0; i < helper.clearFlags.Length; ++i) {
					SetFlag(helper.clearFlags[i], false);
				}
			}
		}

		void OnCompleteActions(TutorialHelper helper) {

			SetObjectListEnabled(helper.enableObjectsOnComplete, true);
			SetObjectListEnabled(helper.disableObjectsOnComplete, false);
			SetObjectListEnabled(helper.enableObjectNamesOnComplete, true);
			SetObjectListEnabled(helper.disableObjectNamesOnComplete, false);

			ClearHilight();
		}

		public bool IsFlagSet(string flag) {
			return flags.Contains(flag);
		}

		public void SetFlag(string flag, bool val) {
			if (val) {
				flags.Add(flag);
			} else {
				flags.Remove(flag);
			}
		}

		public void ClearAllFlags() {
			flags.Clear();
		}

		public bool AllowLongPresses() {
			// Long presses are allowed only while the tutorial screen is inactive.
			return !gameObject.activeSelf;
		}

		public void BlockAll(bool val){
			blockAll.gameObject.SetActive(val);
		}

		public bool IsInputBlocked(){
			// Reports false whenever the screen itself is inactive, even if blockAll is set
			// active.
			return blockAll.gameObject.activeInHierarchy;
		}

		public void HilightObject(GameObject obj){
			// The clone is placed at the source's screen position: the source canvas camera gives
			// the screen point, and the tutorial camera maps it back to world space. The source
			// must therefore sit under a Canvas that has a worldCamera.
			GameObject clone = GameObject.Instantiate(obj);
			clone.SetActive(true);
			var canvas = obj.GetComponentInParent<Canvas>();
			var camera = canvas.worldCamera;
			var cloneScreenPos = camera.WorldToScreenPoint(obj.transform.position);
			clone.transform.position = tutorialCamera.ScreenToWorldPoint(cloneScreenPos);
			clone.transform.rotation = obj.transform.rotation;
			clone.transform.SetParent(hilight.transform, true);
			clone.transform.localScale = obj.transform.localScale;
			hilight_root.SetActive(true);

		}
		public void ClearHilight(){
			// Destroy takes effect at the end of the frame, so childCount stays fixed during the
			// loop. DetachChildren then empties the hierarchy immediately.
			for(int i = 0; i != hilight.transform.childCount; ++i){
				var go = hilight.transform.GetChild(i).gameObject;
				go.SetActive(false);
				GameObject.DestroyObject(go);
			}
			hilight.transform.DetachChildren();
			hilight_root.SetActive(false);
		}
	}
}
