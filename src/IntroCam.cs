/*
 * Drives the pre-match camera fly-through from the game controller's intro timer. Start borrows
 * the shared game camera and waits until it is active in the hierarchy. It then hides the Pawn
 * layer from the camera, starts a fade, and builds three default views if none were assigned.
 * Update moves to view 0, 1 or 2 as the timer index changes, firing the intro explosion and the
 * thief intro along the way, and drifts the camera sideways while the intro runs. At index 3 it
 * fades out, and the fade callback restores the layer, returns the camera, reports the intro done
 * and disables this object.
 */
using UnityEngine;
using System.Collections;

public class IntroCam : GameAgent
{
	const string HiddenLayerName = "Pawn";

	public Transform _glimmerFocus;
	public ParticleSystem _glimmerEffect;

	public float startFadeLevel;

	[HideInInspector]
	public IntroCamView[] views;
	int _viewIndex;

	GameCamera _gameCamera;
	ScreenFader _fader;
	bool _exiting;
	int _hiddenLayer;
	
	[HideInInspector]
	public float shineDotMin = 0.93f;
	[HideInInspector]
	public float shineDotMax = 1.0f;
	[HideInInspector]
	public float minDist = 15f;
	[HideInInspector]
	public float maxDist = 200f;
	[HideInInspector]
	public float minScale = 6f;
	[HideInInspector]
	public float maxScale = 25f;

	public float endFadeLevel = 1f;
	public float fadeHoldDuration = 0.2f;
	public float fadeRiseTime = 0.5f;

	/// <summary>
	/// After the intro, the glimmer focus stays visible only when there is no local sniper.
	/// </summary>
	protected void OnDisable()
	{
		if (_glimmerFocus != null && gameController != null) {
			_glimmerFocus.gameObject.SetActive(gameController.localSniper == null);
		}
	}

	protected IEnumerator Start()
	{
		_hiddenLayer = LayerMask.NameToLayer(HiddenLayerName);

		_gameCamera = gameController.TakeGameCamera(gameObject);
		// The camera may still be inactive when handed over, so the layer and fader setup waits
		// until it is active.
		while (!_gameCamera.gameObject.activeInHierarchy) {
			yield return null;
		}
		_gameCamera.RemoveCollectorLayer(_hiddenLayer);
		_fader = _gameCamera.screenFader;
		_fader.Fade(startFadeLevel, endFadeLevel, fadeHoldDuration, fadeRiseTime, null);
		
		_glimmerFocus.gameObject.SetActive(true);
		Animator anim = GetComponent<Animator>();
		if (anim != null) {
			anim.enabled = false;
		}
		
		// -1 matches no timer index, so the first Update at index 0 counts as a view change.
		_viewIndex = -1;
		
		if (views == null || views.Length == 0) {
			views = CreateDefaultViews(gameController);
		}
	}
	
	/// <summary>
	/// All three views sit at the centroid of the sniper spawn, the first thief spawn and the first
	/// thief goal, and each faces one of them. Points at (0,0,0), (3,0,0) and (0,0,3) give a
	/// centroid of (1,0,1).
	/// </summary>
	public static IntroCamView[] CreateDefaultViews(GameController gc)
	{
		Vector3 sniperPoint = gc.sniperSpawnPoint.position;
		Vector3 thiefPoint = gc.thiefSpawnPoints[0].position;
		Vector3 goalPoint = gc.thiefGoalPoints[0].position;
		Vector3 centroid = (sniperPoint + thiefPoint + goalPoint) / 3f;
		
		IntroCamView[] views = new IntroCamView[] {
			ScriptableObject.CreateInstance<IntroCamView>(),
			ScriptableObject.CreateInstance<IntroCamView>(),
			ScriptableObject.CreateInstance<IntroCamView>()
		};
		
		views[0].name = "One";
		views[0].position = centroid;
		views[0].rotation = Quaternion.LookRotation((thiefPoint - centroid).normalized);
		views[0].parallax = 0.4f;
		views[0].fieldOfView = 75f;
		
		views[1].name = "Two";
		views[1].position = centroid;
		views[1].rotation = Quaternion.LookRotation((goalPoint - centroid).normalized);
		views[1].parallax = 0.4f;
		views[1].fieldOfView = 75f;
		
		views[2].name = "Three";
		views[2].position = centroid;
		views[2].rotation = Quaternion.LookRotation((sniperPoint - centroid).normalized);
		views[2].parallax = 0.4f;
		views[2].fieldOfView = 75f;
		
		return views;
	}

	public void Update()
	{
		int index = gameController.gameIntroTimerIndex;
		
		// A negative index means the intro timer has not started, so nothing moves yet.
		if (0 > index) return;
		
		// Only the first frame of each index repositions the camera and fires its event, so index
		// 0 triggers one explosion however many frames it lasts. views must hold at least three
		// entries here.
		if (index < 3) {
			if (_viewIndex != index) {
				_viewIndex = index;
				gameController.introCount = index;
				if (index == 0) {
					gameController.CreateIntroExplosion();
				}
				if (index == 2) {
					gameController.StartThiefIntro();
				}
				transform.position = views[index].position;
				transform.rotation = views[index].rotation;
				_gameCamera.SetFieldOfView(views[index].fieldOfView);
			}
		} else if (!_exiting) {
			// The flag is set before fading so the exit fade starts only once, even though the
			// index stays at 3 or more.
			_exiting = true;
			_fader.Fade(endFadeLevel, startFadeLevel, fadeHoldDuration, fadeRiseTime, OnFinalFadeCompleted);
		}
		
		if (_viewIndex >= 0 && _viewIndex < views.Length && gameController.state == GameState.Intro && !gameController.pauseTimers) {
			// Drifts along the camera's right axis at parallax units per second, so 0.4 moves it
			// 0.4 units each second. Pausing the timers freezes the drift.
			transform.position += transform.right * (views[_viewIndex].parallax * Time.deltaTime);
		}
	}

	/// <summary>
	/// Reverses Start's camera changes before handing control back to the controller.
	/// </summary>
	private void OnFinalFadeCompleted()
	{
		_gameCamera.AddCollectorLayer(_hiddenLayer);
		gameController.ReleaseGameCamera();
		gameController.IntroDone();
		gameObject.SetActive(false);
	}
}
