/*
 * Describes one tutorial step as a scene component: its trigger gate and event, popup text, the
 * button or area to tap, scene objects to toggle, and what follows completion. Awake registers the
 * helper with TutorialManager and deactivates its object. When the object is later enabled, Init
 * waits until the manager, the screen, any dynamic button and the popup are ready, then sets up
 * the popup and marks the helper executed. OnTap clears the gate and raises onComplete.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections;

namespace Tutorial
{
	public class TutorialHelper : MonoBehaviour
	{
		[Header("Triggering")]
		[Tooltip("The tutorial gate for the helper. This helper will not be triggered by an event if the player has passed the specified gate. If 'clearWhenComplete' is set, this is the gate that will be cleared")]
		public TutorialGate gate;
		[Tooltip("The event (may be NONE) which can trigger this helper.")]
		public TutorialEvent tutorialEvent;
		[Tooltip("If set, this helper will not fire for the same event that another helper has fired.")]
		public bool disallowFireWithOthers;

		[Header("Tutorial Popup")]
		public string textBibleKey = string.Empty;
		public int textSize = -1;
		public float textSpeed = 1;
		
		public DALBEVEL.TutorialPopup popup;

		[Tooltip("An event that will be fired when the popup is done presenting")]
		public UnityEvent onPopupPresented;

		public enum ButtonType
		{
			Indicated,
			Dynamic,
			NoButton,
		}

		[Header("Button")]
		[Tooltip("How should the button for this helper be determined? Indicated - use the button specified by 'tapButton'. Other value - special cases for dynamic buttons / buttons outside the scene that cannot be directly referenced.")]
		public ButtonType buttonType;

		[Tooltip("The button that must be pressed to go further (if buttonType == Indicated). May be a button in the helper's own UI, or one outside the UI. May also be null")]
		public Button tapButton;
		[Tooltip("The name of the button that must be pressed to go further (if buttonType == Dynamic). Must be assigned to TutorialManager dynamically using RegisterButton")]
		public string dynamicTapButton;

		[Header("Indicator & Blockers")]
		[Tooltip("The area in which the player must tap. Not used if takeTapAndIndicatorFromButton is set.")]
		public RectTransform tapArea;
		[Tooltip("The canvas holding the tap area used for projections. Not used if takeTapAndIndicatorFromButton is set.")]
		public Canvas tapAreaCanvas;
		[Tooltip("Determines where the hand pointer will be placed and oriented. Not used if takeTapAndIndicatorFromButton is set.")]
		public RectTransform indicatorArea;
		[Tooltip("The canvas holding the indicator area used for projections. Not used if takeTapAndIndicatorFromButton is set.")]
		public Canvas indicatorAreaCanvas;
		[Tooltip("If true, the tapArea and indicatorArea will be ignored, and their position & orientation will be based on the button determined by the buttonType.")]
		public bool takeTapAndIndicatorFromButton;
		public bool indicatorFlipX;
		public bool indicatorFlipY;

		[Header("Dismiss")]
		[Tooltip("Indicates whether to prevent showing the Skip Tutorial dialog when hitting the back button")]
		public bool cannotSkipTutorial;
		[Tooltip("If ButtonType is NoButton then use an event to clear the tutorial.")]
		public TutorialEvent clearEvent;
		[Tooltip("Ater completing the tutorial how long do we delay to allow for animations to complete before moving on?")]
		public float dismissDelay;
		
		public bool dontBlock;

		[Header("Consequences")]
		[Tooltip("Tutorial flags to set when the helper is finished (may be used by tutorial conditions)")]
		public string[] setFlags = new string[0];
		[Tooltip("Tutorial flags to clear when the helper is finished (may be used by tutorial conditions)")]
		public string[] clearFlags = new string[0];
		[Tooltip("If true, the gate indicated by 'gate' will be cleared when this helper finishes.")]
		public bool clearWhenComplete = true;

		[Header("Scene modifications")]
		[Tooltip("Objects to enable when helper is shown")]
		public GameObject[] enableObjects;
		[Tooltip("Objects to disable when helper is shown")]
		public GameObject[] disableObjects;
		[Tooltip("Objects to enable when helper is hidden")]
		public GameObject[] disableObjectsOnComplete;
		[Tooltip("Objects to disable when helper is hidden")]
		public GameObject[] enableObjectsOnComplete;
		
		[Tooltip("Objects to enable when helper is shown (identified by name - used for objects not in the scene of the helper. Must be fully qualified!)")]
		public string[] enableObjectNames;
		[Tooltip("Objects to disable when helper is shown (identified by name - used for objects not in the scene of the helper. Must be fully qualified!)")]
		public string[] disableObjectNames;
		[Tooltip("Objects to enable when helper is hidden (identified by name - used for objects not in the scene of the helper. Must be fully qualified!)")]
		public string[] disableObjectNamesOnComplete;
		[Tooltip("Objects to disable when helper is hidden (identified by name - used for objects not in the scene of the helper. Must be fully qualified!)")]
		public string[] enableObjectNamesOnComplete;
		
		[Tooltip("Objects to hilight when helper is shown")]
		public GameObject[] hilightObjects;
		
		[Tooltip("An event that will be fired when this helper is shown")]
		public UnityEvent onShown;
		[Tooltip("An event that will be fired when the screen blockers are clicked")]
		public UnityEvent onBlockersTapped;

		[Tooltip("A helper to show when this one completes.")]
		public TutorialHelper nextHelper;

		[Tooltip("An event that will be fired when this helper completes")]
		public UnityEvent onComplete;
		
		[Tooltip("If true, no input will be accepted until another helper is shown.")]
		public bool blockInputUntilNextHelper;
		[Tooltip("Wait until a presentation element has called Presentation Done.")]
		public bool waitForPresentationDone;

		[Header("Conditions")]
		[Tooltip("list of TutorialConditions to test")]
		public TutorialCondition[] conditions;

		/// <summary>
		/// Set when Init finishes; from then on MayFire returns false, so the helper is not offered
		/// again.
		/// </summary>
		private bool executed;
		
		/// <summary>
		/// Registration comes before deactivation, so the manager knows the helper while its object
		/// is inactive. If no manager exists yet, only ReRegister can register it later.
		/// </summary>
		void Awake()
		{
			if (TutorialManager.instance != null)
			{
				TutorialManager.instance.RegisterHelper(this);
			}
			gameObject.SetActive(false);
		}

		/// <summary>
		/// Repeats Awake's registration for a manager that appeared later; RegisterHelper skips
		/// duplicates and helpers whose gate is already cleared.
		/// </summary>
		public void ReRegister()
		{
			if (TutorialManager.instance != null)
			{
				TutorialManager.instance.RegisterHelper(this);
			}
		}

		private IEnumerator Init()
		{
			// Polls once per frame until both singletons exist and, for a Dynamic button, until
			// the name resolves. A name that never resolves keeps this loop waiting until the
			// object is disabled.
			while (TutorialManager.instance == null || TutorialScreen.instance == null ||
				(buttonType == ButtonType.Dynamic && TutorialManager.instance.GetDynamicButton(dynamicTapButton) == null))
			{
				yield return null;
			}
			if (popup != null)
			{
				// Setup is deferred until the popup is active in the hierarchy; PresentationDone
				// is passed as its callback.
				while (!popup.gameObject.activeInHierarchy)
				{
					yield return null;
				}
				popup.Setup(textBibleKey, textSize, textSpeed, PresentationDone);
			}
			executed = true;
		}

		void OnDestroy()
		{
			if (TutorialManager.instance != null)
			{
				TutorialManager.instance.UnregisterHelper(this);
			}
		}

		#region EventMethods
		/// <summary>
		/// Disabling stops Init mid-wait, and OnEnable restarts it from the start, so executed is
		/// set only after a complete, uninterrupted wait.
		/// </summary>
		void OnDisable()
		{
			StopAllCoroutines();
		}

		void OnEnable()
		{
			StartCoroutine(Init());
		}
		#endregion

		/// <summary>
		/// Resolves tapButton and the tap and indicator rectangles. Returns false only when a
		/// Dynamic button name cannot be resolved; the other button types return true even with no
		/// tapButton.
		/// </summary>
		public virtual bool FindButton()
		{
			// NoButton with takeTapAndIndicatorFromButton but no tapButton has nothing to take
			// areas from. It logs an error and returns true, leaving the areas as they are.
			if ((buttonType == ButtonType.NoButton) && (tapButton == null) && takeTapAndIndicatorFromButton)
			{
				Brameren.Debug.LogError("MISSING BUTTON IN TUTORIAL! " + name);
				return true;
			}
			
			bool ret = false;
			switch (buttonType)
			{
				case ButtonType.Dynamic:
				{
					tapButton = TutorialManager.instance.GetDynamicButton(dynamicTapButton);
					ret = tapButton != null;
					break;
				}
				default: ret = true; break;
			}
			
			if (takeTapAndIndicatorFromButton && tapButton != null)
			{
				// Both areas and both canvases come from the one button, overwriting any inspector
				// values.
				tapArea = indicatorArea = tapButton.GetComponent<RectTransform>();
				tapAreaCanvas = indicatorAreaCanvas = tapButton.GetComponentInParent<Canvas>();
			}
			else
			{
				// Otherwise only missing canvases are filled, each from the nearest parent canvas
				// of its area.
				if (tapArea && tapAreaCanvas == null) tapAreaCanvas = tapArea.GetComponentInParent<Canvas>();
				if (indicatorArea && indicatorAreaCanvas == null) indicatorAreaCanvas = indicatorArea.GetComponentInParent<Canvas>();
			}
			if (tapButton)
			{
				tapButton.gameObject.SetActive(true);
			}
			
			return ret;
		}

		/// <summary>
		/// Returns the first helper on go itself whose gate matches, or null; children are not
		/// searched.
		/// </summary>
		public static TutorialHelper FindHelper(GameObject go, TutorialGate gate)
		{
			TutorialHelper[] helpers = go.GetComponents<TutorialHelper>();
			for (int i = 0; i < helpers.Length; ++i)
			{
				if (helpers[i].gate == gate)
				{
					return helpers[i];
				}
			}
			return null;
		}
		
		public void OnShown()
		{
			if (onShown != null)
			{
				onShown.Invoke();
			}
		}

		public void OnBlockersTapped()
		{
			if (onBlockersTapped != null)
			{
				onBlockersTapped.Invoke();
			}
		}

		public void PresentationDone()
		{
			// Called by the popup through the callback given in Init. It clears
			// waitForPresentationDone before raising onPopupPresented.
			waitForPresentationDone = false;
			if (onPopupPresented != null)
			{
				onPopupPresented.Invoke();
			}
		}

		/// <summary>
		/// Reports the tap to analytics and, if clearWhenComplete is set, asks the manager to clear
		/// the gate. The clear result is ignored, and onComplete fires without waiting for it.
		/// </summary>
		public virtual void OnTap()
		{
			MetaAnalytics.OnTutorialUseUI(name);

			if (clearWhenComplete)
			{
				TutorialManager.instance.ClearGate(
					gate,
					(bool ok) => { }
				);
			}
			if (onComplete != null)
			{
				onComplete.Invoke();
			}
		}

		/// <summary>
		/// A helper may fire only before Init completes and while its parent is active in the
		/// hierarchy; transform.parent must exist.
		/// </summary>
		public virtual bool MayFire()
		{
			return !executed && transform.parent.gameObject.activeInHierarchy;
		}
	}
}
