/*
 * Drives one player's thief camera through modes that change on game-state changes and on the
 * thief being killed, revived or escaping. Each LateUpdate adds the player's aim input to a
 * pitch/yaw offset (_lookRotation), decays that input, then runs the current mode's update, which
 * picks a follow, cover, world, ragdoll or chopper spectator view. Position changes go through
 * MoveTo's damped spring. Rotation changes go through LookAtDir, which eases a base orientation
 * (_lookAt) and then applies the offset; the snap variants clear velocity and offset. Field of
 * view eases through targetFOV and reaches the shared GameCamera only between TakeGameCamera and
 * ReleaseGameCamera. Changing the spectated target sets _spectatingCancellation, which can start a
 * screen fade; once the fade reaches black, a single snap moves the camera to the new view.
 */
using UnityEngine;

class ThiefCamera : MonoBehaviour
{
	/// <summary>
	/// Read every LateUpdate; while it is null the camera does nothing at all.
	/// </summary>
	public ThiefPlayer player;
	/// <summary>
	/// Static, so one fixed world viewpoint is shared by every ThiefCamera. When it is set, Play
	/// mode uses it ahead of the follow view.
	/// </summary>
	public static WorldCamera worldCamera;
	/// <summary>
	/// Base turning rate in degrees per second. It also seeds _currentTurningRate in Start and is
	/// restored by every snap.
	/// </summary>
	public float lookRate = 0.2f;
	public float coverLookRate = 400.0f;
	public float spectatingLookRate = 400.0f;
	public float spectatingFollowLookRate = 40.0f;
	public float tauntingLookRate = 100.0f;
	/// <summary>
	/// Factors per second for how fast _currentTurningRate closes the gap to the requested rate,
	/// rising or falling. At 60 fps, 10 closes 1/6 of the gap per frame and 1.0 closes 1/60.
	/// </summary>
	public float turningRateAcceleration = 10.0f;
	public float turningRateDecelration = 1.0f;
	public Vector3 offset = Vector3.zero;
	/// <summary>
	/// Lerp factor per second used wherever targetFOV is eased toward a mode's field of view.
	/// </summary>
	private readonly float FOV_SPEED = 3.0f;
	public float FOV = 75.0f;
	/// <summary>
	/// Holds the current eased field of view, not the goal; UpdateFieldOfView sends this value to
	/// the camera.
	/// </summary>
	private float targetFOV;
	public Vector3 sprintOffset = Vector3.zero;
	public float sprintFOV = 85.0f;
	public Vector3 offMeshLinkOffset = Vector3.zero;
	public float offMeshLinkFOV = 70.0f;
	/// <summary>
	/// Base orientation before the player's yaw/pitch offset is applied. LookAtDir eases it, and
	/// the snaps and FastBlendInto overwrite it.
	/// </summary>
	private Quaternion _lookAt = Quaternion.identity; // current look
	public float fastBlendVelocity = 20.0f;
	public float fastBlendAngularVelocity = 360.0f;

	// mouse control
	private Vector2 _lookRotation;
	/// <summary>
	/// Degrees of yaw per unit of aim delta; the _lookRotation field above keeps pitch in x and yaw
	/// in y, both in degrees.
	/// </summary>
	private readonly float lookAmountX = 30.0f;
	private float lookAmountY;
	/// <summary>
	/// Turning rate actually applied in LookAtDir. It is set to 0 when a turn completes, so the
	/// next turn ramps up from rest.
	/// </summary>
	private float _currentTurningRate;
	/// <summary>
	/// Levels and times passed to ScreenFader.Fade: PerformFade goes from 1 to 0 using the A
	/// timings, and the fade-up goes from 0 back to 1. _gameFadeRiseTimeB also serves as a 0.2
	/// shift of the chopper's track fraction in ClosestChopperPoint.
	/// </summary>
	private const float _gameUnfaded = 1f;
	private const float _gameFaded = 0f;
	private const float _gameFadeHoldTimeA = 0f;
	private const float _gameFadeRiseTimeA = 0.05f;
	private const float _gameFadeHoldTimeB = 0.05f;
	private const float _gameFadeRiseTimeB = 0.2f;

	/// <summary>
	/// Used by UpdateCancelSpectatorCamera to place the camera LOOK_AHEAD units from a ragdolled
	/// thief, on the side toward this stored point.
	/// </summary>
	private Vector3 lastThiefPos = Vector3.zero;
	private readonly float LOOK_AHEAD = 3.0f;
	/// <summary>
	/// Sines of the pitch limits, compared with transform.forward.y, which is the sine of the
	/// camera's pitch. For example, 30° gives 0.5.
	/// </summary>
	private float _maxPitchSineUpper;
	private float _maxPitchSineLower;

	/// <summary>
	/// Converted to sines only by SetPitchLimits in Start, so edits made after Start have no
	/// effect.
	/// </summary>
	[Range(0,89)]
	public float pitchLimitUpper = 30.0f;

	[Range(0,89)]
	public float pitchLimitLower = 30.0f;

	/// <summary>
	/// Below 180 the yaw offset is clamped to ±yawLimit; at 180 yaw turns freely and wraps at ±360.
	/// </summary>
	[Range(0,180)]
	public float yawLimit = 180.0f;

	// look ahead of thief when out of control
	public float followEngageDistance = 1.5f;
	/// <summary>
	/// Spring period in seconds at stiffness scale 1; EvaluateAcceleration uses k =
	/// 2π·scale/period.
	/// </summary>
	public float linearPeriod = 1.0f;
	/// <summary>
	/// Multiplies k² for the part of the displacement sideways to the camera's forward axis. At 0.1
	/// the sideways pull is ten times softer.
	/// </summary>
	public float transverseStiffnessScale = 0.1f;
	/// <summary>
	/// Stiffness scales that FollowThief passes to MoveTo while the followed thief is on an
	/// off-mesh link or sprinting.
	/// </summary>
	public float offmeshLinkMoveStiffness = 5.0f;
	public float sprintingMoveStiffness = 5.0f;

	// after control restored
	private bool resettingLookRotation;
	/// <summary>
	/// Top speed (degrees/s) and ramp-up (degrees/s²) used by UpdateResetLookRotation to drain the
	/// yaw/pitch offset back to zero.
	/// </summary>
	public float maxResetLookSpeed = 45.0f;
	public float resetLookAcceleration = 45.0f;
	/// <summary>
	/// Per-second decay constant for the buffered aim delta in DecayAimDelta.
	/// </summary>
	public float aimDeltaDecay = 20.0f;

	private GameController gameController;
	/// <summary>
	/// Height added to a thief's position to get its look target; it is doubled above the ragdoll
	/// root bone.
	/// </summary>
	private readonly float LOOK_AT_THIEF_YOFFSET = 2.0f;
	/// <summary>
	/// When set, forces the sprint offset, sprint FOV and sprint stiffness whatever the thief is
	/// doing.
	/// </summary>
	public bool tweakSprinting;

	// position control
	private Vector3 smoothPositionVelocity = Vector3.zero;
	/// <summary>
	/// Thief position captured when a view starts. FollowThief holds position until the thief has
	/// moved followEngageDistance away from it.
	/// </summary>
	private Vector3 _followOrigin;

	/// <summary>
	/// Keeps the taunt framing for as long as the thief stays frozen after the taunt itself ends.
	/// </summary>
	private bool frozenTaunt;

	// death handling
	public float defaultLookWeight = 0.8f;


	// escaped resolution
	public float deathSpectatorDelay = 2.0f;

	// main modes
	private enum Mode { Idle, Intro, Escaped, Dead, Play, GameOver }
	/// <summary>
	/// Starts as Idle, the enum's default, and changes only through EnterMode; _priorMode records
	/// the mode being left.
	/// </summary>
	private Mode _mode;
	private Mode _priorMode;

	/// <summary>
	/// Held only between TakeGameCamera and ReleaseGameCamera. The fader comes from that camera, so
	/// it is null until the camera is first taken.
	/// </summary>
	private GameCamera _gameCamera;
	private ScreenFader _screenFader;
	/// <summary>
	/// _tweakVolume is the volume the player's own thief is inside. _spectatorTweakVolume is handed
	/// in by callers and only influences the chopper.
	/// </summary>
	private CameraTweakVolume _tweakVolume;
	private CameraTweakVolume _spectatorTweakVolume;

	/// <summary>
	/// The vertical look scale is set from the screen aspect in Start, e.g. 30 * 1920/1080 ≈
	/// 53.3.
	/// </summary>
	private ThiefCamera() { }
	/// <summary>
	/// Order matters here. The easing method must be resolved before any chopper update, and
	/// UpdateIntro places the camera behind the thief before any event can arrive. If the game is
	/// already in Intro, the handler is called directly so the camera enters Intro mode without
	/// waiting for a state change.
	/// </summary>
	void Start()
    {
		lookAmountY = lookAmountX * Screen.width / Screen.height;
		SetPitchLimits();
        _currentTurningRate = lookRate;
        targetFOV = FOV;
        // Resolved once, so changing the easing fields in the inspector later does not change the
        // curve.
        _spectatorEaseMethod = DALBEVEL.Easing.GetFunction(_spectatorEaseFunction, _spectatorEaseType);
		UpdateIntro();
		gameController = GameController.instance;
        gameController.gameStateListeners += OnChangeGameState;
        var thiefControl = player.thief;
        thiefControl.OnThiefKilled += OnThiefKilled;
        thiefControl.OnThiefRevived += OnThiefRevived;
        thiefControl.OnThiefEscaped += OnThiefEscaped;
        thiefControl.OnThiefEnteredCameraTweakVolume += OnThiefEnteredCameraTweakVolume;
		thiefControl.OnThiefExitedCameraTweakVolume += OnThiefExitedCameraTweakVolume;
		if (gameController.state == GameState.Intro)
            OnChangeGameState(GameState.Wait, GameState.Intro);
    }


	private void SetPitchLimits()
	{
		_maxPitchSineUpper = Mathf.Sin(Mathf.Deg2Rad * pitchLimitUpper);
		_maxPitchSineLower = Mathf.Sin(Mathf.Deg2Rad * pitchLimitLower);
	}

	/// <summary>
	/// Maps game states to modes. Over also clears the HUD's spectating display, and Raze hands the
	/// shared camera back.
	/// </summary>
	private void OnChangeGameState(GameState was, GameState current)
	{
		if (current == GameState.Intro)
		{
			EnterMode(Mode.Intro);
		}
		else if (current == GameState.Play)
		{
			EnterMode(Mode.Play);
		}
		else if (current == GameState.Over)
		{
			if (null != spectatingTarget)
			{
				var instance = DALBEVEL.ThiefHUD.instance;
				if (null != instance && null != instance.spectating)
					instance.spectating.SetPlayer(null);
			}
			if (spectateSniper)
			{
				var instance = DALBEVEL.ThiefHUD.instance;
				if (null != instance && null != instance.spectating)
					instance.spectating.SetPlayer(null);
			}
			EnterMode(Mode.GameOver);
		}
		else if (current == GameState.Raze)
		{
			// The overlay is removed before ReleaseGameCamera, which clears _gameCamera.
			_gameCamera.RemoveOverlayLayer(LayerMask.NameToLayer("Sniper Scope Effect"));
			ReleaseGameCamera();
		}
	}

	public Thief spectatingTarget { get; private set; }
	public bool spectateSniper { get; private set; }

	/// <summary>
	/// Any spectating counts as being in the chopper, since both spectator views are placed by the
	/// chopper logic.
	/// </summary>
	public bool inChopper { get { return (spectateSniper || null != spectatingTarget); } }

	private void OnThiefKilled() { EnterMode(Mode.Dead); }
	private void OnThiefRevived() { EnterMode(Mode.Play); }
	private void OnThiefEscaped() { EnterMode(Mode.Escaped); }

	/// <summary>
	/// Copied from the thief on entry; exit clears it regardless of which volume was left.
	/// </summary>
	private void OnThiefEnteredCameraTweakVolume() { _tweakVolume = player.thief.TweakVolume; }
	private void OnThiefExitedCameraTweakVolume() { _tweakVolume = null; }

	/// <summary>
	/// Re-entering the current volume is ignored so the ease timer is not restarted. A different
	/// volume replaces the old one, and the timer restarts at 0 so ImplementNoFlyZone eases in from
	/// scratch.
	/// </summary>
	public void OnEnteredSpectatorTweakVolume(CameraTweakVolume tweak)
	{
		if (tweak == _spectatorTweakVolume)
			return;

		if (null != _spectatorTweakVolume)
			OnExitedSpectatorTweakVolume(_spectatorTweakVolume);

		_spectatorEaseTimer = 0;
		_spectatorTweakVolume = tweak;
	}

	/// <summary>
	/// Clears only when the volume is the current one, so a late exit from a replaced volume does
	/// not drop its successor.
	/// </summary>
	public void OnExitedSpectatorTweakVolume(CameraTweakVolume tweak)
	{
		if (tweak == _spectatorTweakVolume)
			_spectatorTweakVolume = null;
	}


#region Camera Head

	/// <summary>
	/// Called when leaving Intro. _screenFader must be assigned before PerformFadeUp, which
	/// otherwise just clears the fade flag. The move is snapped before the look because SnapLookAt
	/// measures direction from transform.position.
	/// </summary>
	public void TakeGameCamera()
	{
#region INIT GAME CAMERA
		_gameCamera = GameController.instance.TakeGameCamera(gameObject);
		_gameCamera.AddOverlayLayer(LayerMask.NameToLayer("Thief Render Effect"));
		_gameCamera.AddOverlayLayer(LayerMask.NameToLayer("ThreeDeeUI"));
		_screenFader = _gameCamera.screenFader;
		UpdateFieldOfView();
		PerformFadeUp();
#endregion

		Vector3 target = ComputeThiefLookTarget(player.thief);
		Vector3 origin;
		GetFollowPosition(player.thief, target, out origin);
		SnapMoveTo(origin);
		SnapLookAt(target);
	}
	/// <summary>
	/// Releasing is harmless when nothing is held, thanks to the null check.
	/// </summary>
	public void ReleaseGameCamera()
	{
		if (null != _gameCamera)
		{
			GameController.instance.ReleaseGameCamera();
			_gameCamera = null;
		}
	}

#endregion

#region MODE MANAGEMENT

	/// <summary>
	/// Only leaving Intro has an exit action, so the shared camera is acquired on the first
	/// transition out of Intro, whichever mode comes next.
	/// </summary>
	private void ExitCurrentMode()
	{
		_priorMode = _mode;
		switch (_priorMode)
		{
			case Mode.Intro: TakeGameCamera(); break;
		}
	}

	/// <summary>
	/// Entering the current mode again is a no-op, so repeated events do not re-run the exit and
	/// entry work.
	/// </summary>
	private void EnterMode(Mode mode)
	{
		if (_mode == mode)
			return;

		ExitCurrentMode();
		_mode = mode;
		int i;
		switch (mode)
		{
			case Mode.GameOver:
				if (null != _gameCamera)
				{
					for (i = 0; i < Thief.thieves.Count; ++i)
					{
						Thief.thieves[i].ShowHeat(false);
					}
					_gameCamera.EnableNightVision(false);
					_gameCamera.RemoveOverlayLayer(LayerMask.NameToLayer("Thief Render Effect"));
					_gameCamera.RemoveOverlayLayer(LayerMask.NameToLayer("ThreeDeeUI"));
				}
				break;

			case Mode.Dead:
				// Counted down by UpdateDead and UpdateEscaped. At zero, unless the player has
				// switched view, the HUD is asked to spectate the next thief.
				_deadTimer = deathSpectatorDelay;
				break;

			case Mode.Escaped:
				if (null != spectatingTarget)
				{
					Spectate(null);
					var instance = DALBEVEL.ThiefHUD.instance;
					if (null != instance && null != instance.spectating)
						instance.spectating.SetPlayer(null);
				}
				if (spectateSniper)
				{
					SpectateSniper(false);
					var instance = DALBEVEL.ThiefHUD.instance;
					if (null != instance && null != instance.spectating)
						instance.spectating.SetPlayer(null);
				}
				_deadTimer = deathSpectatorDelay;
				break;
		}
	}

	private void UpdateMode()
	{
		// The chopper sound is cued out before every mode update and cued in again only by the two
		// chopper-targeting methods. Idle and GameOver fall to the default branch and leave the
		// camera where it is.
		chopperSFX.CueOutWithName("chopper");
		switch (_mode)
		{
			case Mode.Idle: default: break;

			case Mode.Intro: UpdateIntro(); break;
			case Mode.Escaped: UpdateEscaped(); break;
			case Mode.Dead: UpdateDead(); break;
			case Mode.Play: UpdatePlay(); break;
		}
	}
#endregion

#region MODE: Intro

	/// <summary>
	/// Places the camera offset.z along the thief's horizontal facing and offset.y up from the
	/// thief; offset.x is not used. For example, offset (0, 2, -4) puts it 4 units behind and 2 up.
	/// </summary>
	private void UpdateIntro()
	{
		Vector3 lookAtTarget = player.thief.position;
		Vector3 aimingTarget = player.thief.transform.forward;
		aimingTarget.y = 0;
		transform.rotation = Quaternion.LookRotation(aimingTarget);
		Vector3 cameraOffset = transform.forward * offset.z + transform.up * offset.y;
		transform.position = lookAtTarget + cameraOffset;
		lastThiefPos = player.thief.position;
	}
#endregion

#region MODE: Escape

	[Header("Chopper Properties")]
	public float chopperFOV = 10.0f;
	public float chopperSniperFOV = 40.0f;
	public float chopperRagdollFOV = 5.0f;
	public Vector3 chopperOffset = new Vector3(0.0f, 50.0f, 0.0f);
	public Vector3 chopperHoverTimeScale = new Vector3(0.1f, 0.3f, 0.2f);
	public Vector3 chopperHoverRadius = new Vector3(15.0f, 10.0f, 15.0f);
	/// <summary>
	/// The no-fly zone around the watched point is a cylinder up to _noFlyCylinderHeight, widening
	/// above it as a cone with the given opening angle.
	/// </summary>
	public float _noFlyCylinderRadius = 8.0f;
	public float _noFlyCylinderHeight = 12.0f;
	public float _noFlyConeOpeningAngle = 34.0f;
	/// <summary>
	/// Grows without bound and drives the hover phase.
	/// </summary>
	private float _chopperTimer;
	private Vector3 _hoverOffset;
	private float _spectatorEaseTimer;
	private DALBEVEL.Easing.Method _spectatorEaseMethod;
	[Header("Spectator Tweak Easing")]
	public DALBEVEL.Easing.Func _spectatorEaseFunction = DALBEVEL.Easing.Func.Cubic;
	public DALBEVEL.Easing.Ease _spectatorEaseType = DALBEVEL.Easing.Ease.InOut;
	public float _spectatorEaseDuration = 1.0f;
	private bool _zipChopperIntoPosition;
	public SpotEffectWithFade chopperSFX;
	/// <summary>
	/// Fraction along the spawn-to-goal track where the chopper sits; it starts at the midpoint.
	/// </summary>
	private float _chopperPosition = 0.5f;
	/// <summary>
	/// Kept after leaving a volume so the ease-out blends back from the last tweaked point.
	/// </summary>
	private Vector3 _lastTweakedPosition;

	/// <summary>
	/// Hover is a Lissajous-like wobble. With the defaults, x = 15·cos(0.1t), y = 10·cos(0.3t) and
	/// z = 15·sin(0.2t), so at t = 0 the offset is (15, 10, 0).
	/// </summary>
	private void UpdateChopper()
	{
		_chopperTimer += Time.deltaTime;
		_hoverOffset = chopperHoverTimeScale * _chopperTimer;
		_hoverOffset.x = Mathf.Cos(_hoverOffset.x);
		_hoverOffset.y = Mathf.Cos(_hoverOffset.y);
		_hoverOffset.z = Mathf.Sin(_hoverOffset.z);
		_hoverOffset = Vector3.Scale(_hoverOffset, chopperHoverRadius);
	}

	/// <summary>
	/// Projects p onto the horizontal line from the first spawn point to the first goal point, at
	/// their average height, and clamps the fraction to [min, max]. For example, with spawn
	/// (0,0,0), goal (100,0,0) and p (50,5,20): i·j = 5000 and |j|² = 10000, so t = 0.5, which is
	/// then shifted to 0.3.
	/// </summary>
	private Vector3 ClosestChopperPoint(Vector3 p, CameraTweakVolume thiefTweak, float min = 0.1f, float max = 0.9f)
	{
		Vector3 origin = gameController.thiefSpawnPoints[0].position;
		Vector3 terminus = gameController.thiefGoalPoints[0].position;
		float level = (origin.y + terminus.y) * 0.5f;
		origin.y = level;
		terminus.y = level;
		Vector3 i = p - origin;
		Vector3 j = terminus - origin;
		float t = Mathf.Clamp(Vector3.Dot(i, j) / j.sqrMagnitude, min, max);
		
		// Don't give the chopper a change to appear on the level-starting player's screen blank at the start of the game.  Also don't appear at the goal.
		if (t < 0.3f)
			t += _gameFadeRiseTimeB; // start
		else
			t -= _gameFadeRiseTimeB; // end

		// Start the chopper in the middle of the level or elsewhere always, but don't switch target players on it; zip into place
		if (!_zipChopperIntoPosition)
			t = Mathf.Lerp(_chopperPosition, t, Time.deltaTime * 0.1f);
		// Stored so the next frame's drift starts from here.
		_chopperPosition = t;

		// Compute unrestricted chopper position
		Vector3 result = origin + j * t;
		// The result adds the hover wobble and chopperOffset, which defaults to 50 units up, then
		// pushes it out of the no-fly zone centred on p.
		return ImplementNoFlyZone(p, result + _hoverOffset + chopperOffset, thiefTweak);
	}

	/// <summary>
	/// Pushes the target out horizontally to the zone radius. With the defaults, tan 34° ≈ 0.6745
	/// and lag ≈ 0.14, so a target 50 units above has a radius of about (50 − 0.14)·0.6745 ≈ 33.6.
	/// At height 12 the radius is exactly 8, so the cone joins the cylinder.
	/// </summary>
	private Vector3 ImplementNoFlyZone(Vector3 origin, Vector3 target, CameraTweakVolume thiefTweak)
	{
		Vector3 direction = target - origin;
		float d2 = direction.x * direction.x + direction.z * direction.z;

		float cylinderRadius = _noFlyCylinderRadius;
		if (direction.y > _noFlyCylinderHeight)
		{
			float tan = Mathf.Tan(Mathf.Deg2Rad * _noFlyConeOpeningAngle);
			float lag = _noFlyCylinderHeight - _noFlyCylinderRadius / tan;
			cylinderRadius = (direction.y - lag) * tan;
		}
		if (d2 <= cylinderRadius * cylinderRadius)
		{
			float scale = cylinderRadius / Mathf.Sqrt(d2);
			direction.x = direction.x * scale;
			direction.z = direction.z * scale;

			target.x = origin.x + direction.x;
			target.z = origin.z + direction.z;
		}

		var ease = true;
		Vector3 tweakPos;
		// If the thief has its own spectator volume, the externally set volume is not checked,
		// even when the thief's volume has no influence at this point.
		if (null != thiefTweak)
		{
			if (thiefTweak.ComputeInfluence(target, out tweakPos))
			{
				_lastTweakedPosition = tweakPos + _hoverOffset * 0.1f;
				ease = false;
			}
		}
		else if (null != _spectatorTweakVolume && _spectatorTweakVolume.ComputeInfluence(target, out tweakPos))
		{
			_lastTweakedPosition = tweakPos + _hoverOffset * 0.1f;
			ease = false;
		}

		// The timer counts up while influenced, without a cap, and counts down to 0 otherwise.
		// After a long stay it must fall back below the duration before the blend starts to
		// release.
		if (ease)
			_spectatorEaseTimer = Mathf.Max(0.0f, _spectatorEaseTimer - Time.deltaTime);
		else
			_spectatorEaseTimer += Time.deltaTime;

		if (0 < _spectatorEaseTimer)
		{
			var t = Mathf.Min(_spectatorEaseDuration, _spectatorEaseTimer);
			// The eased fraction, taken from the clamped timer over the duration, blends the
			// target toward the last tweaked point.
			t = _spectatorEaseMethod(t, _spectatorEaseDuration, 0.0f, 1.0f);
			target = Vector3.Lerp(target, _lastTweakedPosition, t);
		}

		return target;
	}

	
	/// <summary>
	/// Uses the thief's spectator volume and a minimum track fraction of 0.1. Clearing the zip flag
	/// makes later calls drift along the track instead of jumping.
	/// </summary>
	private void TargetChopperOnThief(Thief t)
	{
		if (_spectatingCancellation)
			Brameren.Debug.LogError("Targetting chopper while cancelling");
		chopperSFX.CueInWithName("chopper");
		var target = ClosestChopperPoint(t.transform.position, t.SpectatorTweakVolume, 0.1f);
		_followSpectatedThiefPosition = target;
		_zipChopperIntoPosition = false;
	}

	/// <summary>
	/// With min and max both 0.9 the fraction becomes 0.7 after the shift. Position and facing
	/// toward the first goal point are written directly, with no smoothing.
	/// </summary>
	private void TargetChopperOnSniper()
	{
		if (_spectatingCancellation)
			Brameren.Debug.LogError("Targetting chopper while cancelling");
		chopperSFX.CueInWithName("chopper");
		var target = ClosestChopperPoint(Vector3.zero, null, 0.9f, 0.9f);
		var lookAt = gameController.thiefGoalPoints[0].position;
		transform.position = target;
		transform.rotation = Quaternion.LookRotation((lookAt - target).normalized);
	}

	/// <summary>
	/// Night vision is debounced. When the wanted state first differs, a timer starts, and after
	/// testDuration (2 s for a thief, 0.5 s otherwise) whatever state is wanted at that moment is
	/// adopted.
	/// </summary>
	private void UpdateSpectating()
	{
		var useNightVision = false;
		var testDuration = 0.5f;

		UpdateChopper();

		if (null != spectatingTarget)
		{
			testDuration = 2.0f;
			// An escaped target can't be followed, so the HUD is asked to move on to the next
			// thief.
			if (spectatingTarget.escaped)
			{
				var thiefHud = DALBEVEL.ThiefHUD.instance;
				if (null != thiefHud && null != thiefHud.spectating)
					thiefHud.SpectateNextThief();
			}
			else
			{
				FollowSpectatedThief();
				// Night vision is wanted when the watched thief can't shoot at the camera's
				// current position.
				useNightVision = !spectatingTarget.CanTheyShootMe(transform.position);
			}
		}
		else if (spectateSniper)
		{
			FollowSniper();
		}

		if (useNightVision != _useNightVision && !_testNightVision)
		{
			_testNightVision = true;
			_nightVisionTimer = 0.0f;
		}
		if (_testNightVision)
		{
			if (testDuration <= (_nightVisionTimer += Time.deltaTime))
			{
				_testNightVision = false;
				_useNightVision = useNightVision;
			}
		}
	}

	private bool _useNightVision;
	private bool _testNightVision;
	private float _nightVisionTimer;

	/// <summary>
	/// Once the delay runs out with no manual switch during Play, the HUD is asked to spectate the
	/// next thief and a cut is flagged. A pending cut takes priority over any following.
	/// </summary>
	private void UpdateEscaped()
	{
		_deadTimer = Mathf.Max(0, _deadTimer - Time.deltaTime);
		if (0.0f >= _deadTimer && !_deadSwitchedView && gameController.state == GameState.Play)
		{
			_spectatingCancellation = true;
			var thiefHud = DALBEVEL.ThiefHUD.instance;
			if (null != thiefHud && null != thiefHud.spectating)
				thiefHud.SpectateNextThief();
		}

		if (_spectatingCancellation)
		{
			UpdateCancelSpectatorCamera();
		}
		else if (null != spectatingTarget || spectateSniper)
		{
			UpdateSpectating();
		}
		else
		{
			UseCoverCamera(player.thief, spectatingTarget);
		}
	}
#endregion

	#region MODE: Dead
	/// <summary>
	/// The ragdoll must be awake, or the thief injured, with a non-kinematic root body moving
	/// faster than √0.2 ≈ 0.45 units/s.
	/// </summary>
	private static bool IsAnInterestingCorpse(Thief thief)
	{
		var interesting = false;
		if (thief.ragdoll.awake || 0 != (thief.flags & ThiefFlags.Injured))
		{
			var rb = thief.ragdoll.rigidbodies[0];
			if (!rb.isKinematic)
			{
				interesting = rb.velocity.sqrMagnitude > 0.2f;
			}
		}
		return interesting;
	}

	/// <summary>
	/// Priority: pending cut, then spectating, then a moving ragdoll, then a fixed view once the
	/// timer expires, then following the thief. _deathPosition tracks the camera while following so
	/// the fixed view freezes where the camera last was.
	/// </summary>
	private void UpdateDead()
	{
		_deadTimer = Mathf.Max(0, _deadTimer - Time.deltaTime);
		if (0.0f >= _deadTimer && !_deadSwitchedView && gameController.state == GameState.Play)
		{
			_spectatingCancellation = true;
			var thiefHud = DALBEVEL.ThiefHUD.instance;
			if (null != thiefHud && null != thiefHud.spectating)
				thiefHud.SpectateNextThief();
		}

		if (_spectatingCancellation)
		{
			UpdateCancelSpectatorCamera();
		}
		else if (null != spectatingTarget || spectateSniper)
		{
			UpdateSpectating();
		}
		else if (IsAnInterestingCorpse(player.thief)) // e.g., blast death
		{
			FollowRagdoll(player.thief);
			_deathPosition = transform.position;
		}
		else if (0.0f >= _deadTimer)
		{
			transform.position = _deathPosition;
			transform.rotation = Quaternion.LookRotation(ComputeThiefLookTarget(player.thief) - _deathPosition);
			targetFOV = FOV;
			UpdateFieldOfView();
		}
		else
		{
			FollowThief(player.thief, spectatingTarget);
			_deathPosition = transform.position;
		}
	}
#endregion

#region MODE: Play
	private bool _wasUsingCoverCamera;

	/// <summary>
	/// Cover view needs no knockout, a cover point that is not a FinalDestination and has useCamera
	/// set, and the thief either in cover or holding a granted lease.
	/// </summary>
	private bool CanTransitionPlayToCoverCamera()
	{
		return (0 == player.thief.knockoutState && null != player.coverPoint && CoverType.FinalDestination != player.coverPoint.type && (player.inCover || LeaseStatus.Granted == player.leaseStatus) && player.coverPoint.useCamera);
	}
	/// <summary>
	/// Priority is knockout ragdoll, then cover, then world camera, then follow. Only the cover
	/// branch keeps the thief's head look; the others clear it with weight 0.
	/// </summary>
	private void UpdatePlay()
	{
		bool resetPlayerLook = true;

		if (0 != player.thief.knockoutState)
		{
			_followOrigin = player.thief.transform.position;
			FollowRagdoll(player.thief);
		}
		else if (CanTransitionPlayToCoverCamera())
		{
			resetPlayerLook = false;
			// _followOrigin is captured only on entering cover, so the follow view that comes
			// after waits for the thief to move on from there.
			if (!_wasUsingCoverCamera)
				_followOrigin = player.thief.transform.position;
			_wasUsingCoverCamera = true;
			UseCoverCamera(player.thief, spectatingTarget);
		}
		else if (null != worldCamera)
		{
			_followOrigin = player.thief.transform.position;
			UseWorldCamera(player.thief, spectatingTarget);
		}
		else
		{
			if (_wasUsingCoverCamera)
			{
				// Leaving cover bakes the current rotation into the base look so following starts
				// without a jump.
				FlattenRotation();
				_wasUsingCoverCamera = false;
			}
			FollowThief(player.thief, spectatingTarget);
		}

		if(resetPlayerLook)
			player.thief.SetLookAt(Vector3.zero, 0.0f);
	}
#endregion

	/// <summary>
	/// Runs after the thieves' Update in Unity's frame order. Free look is allowed only in cover,
	/// in panic, out of the game or while spectating; otherwise the offset is drained every frame.
	/// </summary>
	void LateUpdate()
	{
		if (null == player)
			return;

		UpdateAimDelta();
		if (player.inCover || player.thief.isInPanic || !player.thief.inGame || null != spectatingTarget)
		{
			if (!Mathf.Approximately(_aimDelta.sqrMagnitude, 0))
			{
				var pitch = transform.forward[1];
				// Past a pitch limit, only input that moves the view back is accepted. With a 30°
				// limit (sine 0.5), forward.y = 0.6 blocks negative aim.y but still accepts
				// positive aim.y.
				if (pitch < _maxPitchSineUpper || _aimDelta.y > 0)
				{
					if (-pitch < _maxPitchSineLower || _aimDelta.y < 0)
					{
						_lookRotation.x += _aimDelta.y * lookAmountY;
					}
				}
				if (180.0f > yawLimit)
				{
					float yaw = _lookRotation.y - _aimDelta.x * lookAmountX;
					_lookRotation.y = Mathf.Clamp(yaw, -yawLimit, yawLimit);
				}
				else
				{
					_lookRotation.y += -_aimDelta.x * lookAmountX;
				}

				// looks silly when you rotate all the way around; when resets, you can go around the same way :'()
				if (360.0f < _lookRotation.y)
					_lookRotation.y -= 360.0f;
				else if (-360.0f > _lookRotation.y)
					_lookRotation.y += 360.0f;
				// Any input cancels a pending reset started by Spectate.
				resettingLookRotation = false;
			}
			else if(resettingLookRotation)
			{
				UpdateResetLookRotation();
			}
		}
		else
		{
			UpdateResetLookRotation();
		}

		// The decay runs after the offset update, so each frame's input is applied once at full
		// strength before it shrinks.
		DecayAimDelta();

		UpdateMode();
	}

	private void UpdateAimDelta()
	{
		_aimDelta += player.frameAimDelta;
	}

	/// <summary>
	/// Substeps of at most 1/60 s, each averaging this step's decay with the last step's. For
	/// example, with aim (1,0) and decay 20, the first step gives 1 − 20·0.5/60 ≈ 0.833 and the
	/// next gives ≈ 0.528. The delta is zeroed when a step would reverse it or it becomes almost
	/// zero.
	/// </summary>
	private void DecayAimDelta()
	{
		var dt = Time.deltaTime;
		if (0.0f >= dt)
			return;

		while (0.0f < dt)
		{
			var it = Mathf.Min(0.0166666675f, dt);
			dt -= it;
			var accel = -aimDeltaDecay * _aimDelta;
			var velocity = _aimDelta + (accel + _aimDecayRate) * 0.5f * it;
			if (0.0f > Vector2.Dot(velocity, _aimDelta))
			{
				_aimDelta = Vector2.zero;
				_aimDecayRate = Vector3.zero;
			}
			else if (Mathf.Approximately(velocity.sqrMagnitude, 0.0f))
			{
				_aimDelta = Vector2.zero;
				_aimDecayRate = Vector3.zero;
			}
			else
			{
				_aimDelta = velocity;
				_aimDecayRate = accel;
			}
		}
	}

	private Vector2 _aimDelta;
	private Vector2 _aimDecayRate;


#region RESET LOOK ORIENTATION
	float _resetLookSpeed;

	/// <summary>
	/// Input is discarded while resetting. Speed ramps by resetLookAcceleration up to
	/// maxResetLookSpeed, for example 45°/s, or 0.75° per frame at 60 fps. Pitch steps toward 0 by
	/// at most that much. Yaw is mapped into [0,360) and heads for 0 or 360, whichever is nearer.
	/// </summary>
	void UpdateResetLookRotation()
	{
		_aimDelta = Vector2.zero;
		_resetLookSpeed = Mathf.Min(maxResetLookSpeed, _resetLookSpeed + resetLookAcceleration * Time.deltaTime);
		var velocity = _resetLookSpeed * Time.deltaTime;

		float clamp = Mathf.Clamp01(Mathf.Abs(_lookRotation.x) / velocity) * velocity;
		if (0.0f <= _lookRotation.x)
			_lookRotation.x = Mathf.Max(0.0f, _lookRotation.x - clamp);
		else
			_lookRotation.x = Mathf.Min(0.0f, _lookRotation.x + clamp);

		if (0.0f > _lookRotation.y)
			_lookRotation.y = 360.0f + _lookRotation.y; // signed positive

		if (180.0f > _lookRotation.y)
		{
			clamp = Mathf.Clamp01(_lookRotation.y / velocity) * velocity;
			_lookRotation.y = Mathf.Max(0, _lookRotation.y - clamp);
		}
		else
		{
			clamp = Mathf.Clamp01((_lookRotation.y - 180.0f) / velocity) * velocity;
			_lookRotation.y += clamp;
			// Passing 360 is treated as reaching 0.
			if (360.0f < _lookRotation.y)
				_lookRotation.y = 0.0f;
		}

		// Within 1° overall, the offset snaps to zero and the ramp restarts next time.
		if (1.0f >= _lookRotation.sqrMagnitude)
		{
			_lookRotation = Vector2.zero;
			_resetLookSpeed = 0.0f;
			resettingLookRotation = false;
		}

	}
#endregion

#region FOLLOW THIEF
	/// <summary>
	/// Chooses a look target and rate: another thief, the sniper or this thief. Position follows
	/// only while backtracking, on an off-mesh link, or once the thief has moved
	/// followEngageDistance from _followOrigin. Otherwise the camera only keeps turning toward its
	/// last direction.
	/// </summary>
	void FollowThief(Thief t, Thief otherThief)
	{
		Vector3 movePos, lookAtPos;
		float turningRate = lookRate;
		bool followMotion = true;
		bool flattenRotation = false;

		if (null != otherThief)
		{
			lookAtPos = ComputeThiefLookTarget(otherThief);
			turningRate = spectatingLookRate;
		}
		else if (spectateSniper)
		{
			lookAtPos = gameController.sniper.transform.position;
			turningRate = spectatingLookRate;
		}
		else
		{
#region COMPUTE FOLLOW PARAMETERS
			followMotion = t.controller.backtracking || t.inOffMeshLink;
			if (null == t.controller.coverPoint)
				turningRate = coverLookRate;
			if (t.controller.backtracking)
			{
				// While backtracking, any free-look offset is folded into the base look.
				if (!Mathf.Approximately(_lookRotation.sqrMagnitude, 0.0f))
					FlattenRotation();
			}
			else
			{
				// The flatten flag becomes MoveTo's limitTransverse, which softens sideways motion
				// while the thief moves forward normally.
				flattenRotation = true;
			}
			lookAtPos = ComputeThiefLookTarget(t);
#endregion
		}

		GetFollowPosition(t, lookAtPos, out movePos);
		movePos = ComputeTweakedPosition(movePos);

		if (!followMotion)
		{
			Vector3 delta = t.transform.position - _followOrigin;
			followMotion = (delta.sqrMagnitude >= followEngageDistance * followEngageDistance);
		}

		// do the update
		bool sprinting, offMeshLink;

		if (null != otherThief)
		{
			// A spectated thief's controller may be null, in which case it is treated as not
			// sprinting.
			sprinting = null != otherThief.controller ? otherThief.controller.sprinting : false;
			offMeshLink = otherThief.inOffMeshLink;
		}
		else
		{
			sprinting = t.controller.sprinting;
			offMeshLink = t.inOffMeshLink;
		}


		// The transverse softening is decided from real sprinting before tweakSprinting forces
		// sprint on.
		flattenRotation = flattenRotation && !sprinting;
		sprinting = sprinting || tweakSprinting;

		float targetFieldOfView;
		float moveStiffnessScale;
		// An off-mesh link outranks sprinting for both FOV and stiffness.
		if (offMeshLink)
		{
			targetFieldOfView = offMeshLinkFOV;
			moveStiffnessScale = offmeshLinkMoveStiffness;
		}
		else if (sprinting)
		{
			targetFieldOfView = sprintFOV;
			moveStiffnessScale = sprintingMoveStiffness;
		}
		else
		{
			targetFieldOfView = FOV;
			moveStiffnessScale = 1.0f;
		}

		if (followMotion)
		{
			MoveTo(movePos, flattenRotation, moveStiffnessScale);
			LookAt(lookAtPos, turningRate);
		}
		else
		{
			LookAtDir(_lookDirection, turningRate, 0.0f);
		}

		// The FOV eases toward its target at FOV_SPEED per second; this method sets targetFOV
		// and pushes it to the camera.
		targetFOV = Mathf.Lerp(targetFOV, targetFieldOfView, FOV_SPEED * Time.deltaTime);
		UpdateFieldOfView();
	}

	/// <summary>
	/// Bakes the on-screen rotation, offset included, into _lookAt and clears the offset, so the
	/// next LookAtDir starts from what is shown.
	/// </summary>
	private void FlattenRotation()
	{
		_lookDirection = transform.forward;
		_lookAt = transform.rotation;
		_lookRotation = Vector2.zero;
		_resetLookSpeed = 0.0f;
	}

	/// <summary>
	/// Heads from the camera toward the target on the horizontal plane, compensating for one frame
	/// of spring velocity. Below 1e-6 squared length it falls back to the thief's facing. For
	/// example, offset (0, 2, -4) keeps the camera 4 units from the thief, on the camera's side,
	/// and 2 units up.
	/// </summary>
	void GetFollowPosition(Thief t, Vector3 target, out Vector3 position)
	{
		bool sprinting = false;
		bool offMeshLink = t.inOffMeshLink;

		if(null != t.controller)
		{
			sprinting = t.controller.sprinting || tweakSprinting;
		}

		Vector3 direction = target - transform.position;
		direction -= smoothPositionVelocity * Time.deltaTime;
		direction.y = 0.0f;

		if (direction.sqrMagnitude <= 1e-6f)
		{
			direction = t.transform.forward;
			direction.y = 0.0f;
		}

		direction.Normalize();
		Quaternion thiefRotation = Quaternion.LookRotation(direction, Vector3.up);

		Vector3 localOffset;
		// The off-mesh offset is ignored inside a tweak volume.
		if (offMeshLink && null == _tweakVolume)
			localOffset = offMeshLinkOffset;
		else if (sprinting)
			localOffset = sprintOffset;
		else
			localOffset = offset;

		position = t.transform.position + thiefRotation * localOffset;
	}
	#endregion

	#region USE COVER CAMERA
	/// <summary>
	/// Sits at the cover point's camera, or the previous cover point's if there is no current one.
	/// Turning is blended by alignment: facing along the cover direction gives lookRate, facing the
	/// opposite way gives coverLookRate, and perpendicular gives lerp(400, 0.2, 0.5) ≈ 200 with the
	/// defaults.
	/// </summary>
	private void UseCoverCamera(Thief t, Thief otherThief)
	{
		if (t.controller == null)
			return;

		var coverPoint = (null != t.controller.coverPoint) ? t.controller.coverPoint : t.controller.oldCoverPoint;

		Vector3 pos = coverPoint.cameraPosition;
		Vector3 lookAt;
		Vector3 aimTarget;
		float turningRate;
		float defaultLookWeight = this.defaultLookWeight;
		if (null != otherThief)
		{
			lookAt = ComputeThiefLookTarget(otherThief);
			turningRate = spectatingLookRate;
			aimTarget = lookAt;
		}
		else if (spectateSniper)
		{
			lookAt = gameController.sniper.transform.position;
			turningRate = spectatingLookRate;
			aimTarget = lookAt;
		}
		else
		{
			// Taunt framing applies only when there is no free-look offset.
			if ((t.isTaunting || frozenTaunt) && Mathf.Approximately(0f, ((Vector3)_lookRotation).sqrMagnitude))
			{
				frozenTaunt = t.isFrozen;
				lookAt = ComputeThiefLookTarget(t);
				turningRate = tauntingLookRate;
				if (null != gameController.sniper)
					aimTarget = gameController.sniper.transform.position;
				else
				{
					// With no sniper, the aim point is unused because its weight is 0.
					aimTarget = Vector3.zero;
					defaultLookWeight = 0.0f;
				}
			}
			else
			{
				Vector3 laserDirection = GetCoverCameraLookDirection(coverPoint);
				lookAt = transform.position + laserDirection;
				if (0.0f >= t.health || t.escaped)
					turningRate = coverLookRate;
				else
				{
					float weight = 0.5f * (1.0f + Vector3.Dot(transform.forward, laserDirection.normalized));
					turningRate = Mathf.Lerp(coverLookRate, lookRate, weight);
				}
				aimTarget = transform.position + transform.forward * 1000; // a point at the look-at, really, needs to be one point
												// for lasersight aim weights
			}
		}

		pos = ComputeTweakedPosition(pos);

		MoveTo(pos);
		// Passing the same value as the maximum disables LookAtDir's boost above 45°, which needs
		// a maximum larger than the rate.
		LookAt(lookAt, turningRate, turningRate); // aim around corner (at terminus side)
        targetFOV = Mathf.Lerp(targetFOV, coverPoint.cameraFOV, FOV_SPEED * Time.deltaTime);
		UpdateFieldOfView();

		if (null != t.animator)
		{
			t.SetLookAt(aimTarget, defaultLookWeight);
		}
	}
#endregion

	#region TWEAK INFLUENCE
	/// <summary>
	/// An instant cut returns the volume's point. Otherwise the camera moves from its current
	/// position toward it by at most _lerpSpeed units per second. For example, speed 10 at 60 fps
	/// moves about 0.167 units per frame, and MoveTo's spring still applies afterwards.
	/// </summary>
	private Vector3 ComputeTweakedPosition(Vector3 movePos)
	{
		Vector3 tweakPos;
		if (null != _tweakVolume && _tweakVolume.ComputeInfluence(movePos, out tweakPos))
		{
			if (_tweakVolume._instantCut)
			{
				movePos = tweakPos;
			}
			else
			{
				var distance = Vector3.Distance(transform.position, tweakPos);
				var tweakSpeed = _tweakVolume._lerpSpeed * Time.deltaTime;
				if (tweakSpeed > distance)
				{
					movePos = tweakPos;
				}
				else
				{
					movePos = Vector3.Lerp(transform.position, tweakPos, tweakSpeed / distance);
				}
			}
		}
		return movePos;
	}
	#endregion

	#region SCREEN FADING
	
	public bool fadeInProgress { get { return _gameFadeInProgress; } }

	/// <summary>
	/// Fades down, and on completion chains into the fade-up. It does nothing while a fade is
	/// running and clears the flag when there is no fader.
	/// </summary>
	private void PerformFade()
	{
		if (null != _screenFader)
		{
			if (!_gameFadeInProgress)
			{
				_gameFadeInProgress = true;
				_screenFader.Fade(_gameUnfaded, _gameFaded, _gameFadeHoldTimeA, _gameFadeRiseTimeA, PerformFadeUpUnchecked);
			}
		}
		else
		{
			_gameFadeInProgress = false;
		}
	}

	/// <summary>
	/// Marks the upward half so UpdateCancelSpectatorCamera can snap during it; the completion
	/// callback clears both flags. It does not check for a fader itself.
	/// </summary>
	private void PerformFadeUpUnchecked()
    {
        _gameWillFadeUp = true;
	    _screenFader.Fade(_gameFaded, _gameUnfaded, _gameFadeRiseTimeA, _gameFadeRiseTimeB, () => { _gameFadeInProgress = false; _gameWillFadeUp = false; });
	}

	/// <summary>
	/// Used by TakeGameCamera so a newly taken camera fades in from black.
	/// </summary>
	private void PerformFadeUp()
	{
		if (null != _screenFader)
		{
			if (!_gameFadeInProgress)
			{
				_gameFadeInProgress = true;
				PerformFadeUpUnchecked();
			}
		}
		else
		{
			_gameFadeInProgress = false;
		}
	}
#endregion

#region SPECTATOR CAMERA
	/// <summary>
	/// Waits while the fade-down runs, then snaps once and clears the pending cut. With no fader
	/// the flags stay false, so the snap happens at once.
	/// </summary>
	private void UpdateCancelSpectatorCamera()
    {
        if (fadeInProgress && !_gameWillFadeUp)
            return;

		const float LOOK_AT_THIEF_YOFFSET = 2.0f;

        if (null != spectatingTarget)
        {
            var thief = spectatingTarget;
			Vector3 target = thief.transform.position;
            Vector3 horizontalOffset = target - transform.position;
            horizontalOffset.y = 0;
            // Scales the horizontal camera-to-thief vector to length offset.z; a negative value
            // puts the point on the camera's side of the thief.
            horizontalOffset = horizontalOffset * (offset.z / horizontalOffset.magnitude);
            target += horizontalOffset;
            target.y += offset.y * LOOK_AT_THIEF_YOFFSET;

            if (thief.ragdoll.awake || 0 != (thief.flags & ThiefFlags.Injured))
            {
                Vector3 origin, direction;
                GetRagdollLookParameters(thief, target, out origin, out direction);
                SnapMoveTo(origin);
                SnapLookAtDir(direction);
            }
            else
            {
                horizontalOffset = thief.transform.position - target;
                // The snapped look points back at the thief horizontally, with its vertical part
                // taken from offset.y.
                horizontalOffset.y = (1.0f - offset.y) * LOOK_AT_THIEF_YOFFSET;
                SnapMoveTo(target);
                SnapLookAtDir(horizontalOffset);
            }
        }
        else
        {
            var thief = player.thief;
			Vector3 from;
			if (thief.ragdoll.awake || 0 != (thief.flags & ThiefFlags.Injured))
            {
				if (null != thief.controller.coverPoint)
				{
					from = thief.controller.coverPoint.cameraPosition;
				}
				else if (null != thief.controller.oldCoverPoint)
				{
					from = thief.controller.oldCoverPoint.cameraPosition;
				}
				else
				{
					// With no cover camera to use, the view starts LOOK_AHEAD units from the thief
					// toward lastThiefPos.
					from = thief.transform.position + (lastThiefPos - thief.transform.position).normalized * LOOK_AHEAD;
				}

                Vector3 origin, direction;
                GetRagdollLookParameters(thief, from, out origin, out direction);
                SnapMoveTo(origin);
                SnapLookAtDir(direction);
            }
            else
            {
				CoverPoint cp = (null != thief.controller.coverPoint) ? thief.controller.coverPoint : thief.controller.oldCoverPoint;
                SnapMoveTo(cp.cameraPosition);
                SnapLookAt(cp.cameraPosition + GetCoverCameraLookDirection(cp));
			}
        }

        _spectatingCancellation = false;
    }

	/// <summary>
	/// A vector LOOK_AHEAD (3) units long along the cover point's camera rotation.
	/// </summary>
	private Vector3 GetCoverCameraLookDirection(CoverPoint cp)
	{
		return cp.cameraRotation * Vector3.forward * LOOK_AHEAD;
	}

	/// <summary>
	/// Set when the spectated target changes. While set, Dead and Escaped wait for the fade and
	/// then snap.
	/// </summary>
	private bool _spectatingCancellation;

	/// <summary>
	/// Springs toward the fixed world viewpoint and looks at another thief, the sniper, or along
	/// the viewpoint's own rotation.
	/// </summary>
	private void UseWorldCamera(Thief t, Thief otherThief)
	{
		if (t.controller == null)
			return;

		Vector3 pos = worldCamera.cameraPosition;
		MoveTo(pos);
		Vector3 lookAt;
		float turningRate = lookRate;
		if (null != otherThief)
		{
			lookAt = ComputeThiefLookTarget(otherThief);
			turningRate = spectatingLookRate;
		}
		else if (spectateSniper)
		{
			lookAt = gameController.sniper.transform.position;
			turningRate = spectatingLookRate;
		}
		else
		{
			Vector3 laserDirection = worldCamera.cameraRotation * Vector3.forward;
			lookAt = worldCamera.cameraPosition + laserDirection * LOOK_AHEAD;
		}
		LookAt(lookAt, turningRate);

		targetFOV = Mathf.Lerp(targetFOV, worldCamera.cameraFOV, FOV_SPEED * Time.deltaTime);
		UpdateFieldOfView();
	}

	/// <summary>
	/// Moves at most fastBlendVelocity units/s and turns at most fastBlendAngularVelocity °/s. For
	/// example, 20 at 60 fps is 0.33 units per frame. Bit 1 means arrived within 1 cm, bit 2 within
	/// 1°, and _lookAt is synced to the result.
	/// </summary>
	private int FastBlendInto(Vector3 target, Quaternion targetFacing)
	{
		var statusFlags = 0;

		Vector3 deltaPosition = target - transform.position;
		float distance = deltaPosition.magnitude;
		if (0.01f < distance)
		{
			var velocity = fastBlendVelocity * Time.deltaTime;
			transform.position = Vector3.Lerp(transform.position, target, Mathf.Clamp01(velocity / distance));
		}
		else
		{
			statusFlags |= 1;
			transform.position = target;
		}

		float angularDistance = Quaternion.Angle(targetFacing, transform.rotation);
		if (1.0f < angularDistance)
		{
			var angularVelocity = fastBlendAngularVelocity * Time.deltaTime;
			transform.rotation = Quaternion.Slerp(transform.rotation, targetFacing, Mathf.Clamp01(angularVelocity / angularDistance));
		}
		else
		{
			statusFlags |= 2;
			transform.rotation = targetFacing;
		}

		_lookAt = transform.rotation;
		return statusFlags;
	}

	/// <summary>
	/// A spectated ragdoll puts the camera on the chopper point. Otherwise it chases the point at
	/// max(1, 2|vy|) units/s, so a body falling at 5 units/s is chased at 10. Rotation slerps by
	/// 2·deltaTime per frame.
	/// </summary>
	private void FollowRagdoll(Thief t)
    {
		// Handle the movement of our camera
		Vector3 target, direction;
		GetRagdollLookParameters(t, transform.position, out target, out direction);
		Vector3 deltaPosition = target - transform.position;
		float distance = deltaPosition.magnitude;
		if (null != t && t == spectatingTarget)
		{
			TargetChopperOnThief(t);
			transform.position = _followSpectatedThiefPosition;
		}
		else if (0.01f > distance)
		{
			transform.position = target;
		}
		else
		{
			var velocity = t.ragdoll.rigidbodies[0].velocity;
			var cruise = Mathf.Max(1.0f, Mathf.Abs(velocity.y) * 2.0f);
			float elapsedDistance = cruise * Time.deltaTime;
			float followFraction = Mathf.Clamp01(elapsedDistance / distance);
			transform.position = Vector3.Lerp(transform.position, target, followFraction);
		}

		Quaternion lookAt = Quaternion.LookRotation(direction);
		transform.rotation = Quaternion.Slerp(transform.rotation, lookAt, 2.0f * Time.deltaTime);
	}

	/// <summary>
	/// The position is 4 units above the root bone, moved offset.z along the horizontal
	/// origin-to-bone direction. The direction is origin-to-bone, normalized, with y capped at 0.8
	/// and left unnormalized afterwards.
	/// </summary>
	private void GetRagdollLookParameters(Thief t, Vector3 origin, out Vector3 targetPosition, out Vector3 targetDirection)
	{
		var p = t.ragdoll.bones[0].transform.position;
		var v = p;
		v.y += 2.0f * LOOK_AT_THIEF_YOFFSET;

		var toBone = p - origin;
		var h = toBone;
		h.y = 0;
		h.Normalize();
		v += h * offset.z;

		toBone.Normalize();
		toBone.y = Mathf.Clamp(toBone.y, -1.0f, 0.8f);

		targetPosition = v;
		targetDirection = toBone;
	}

	/// <summary>
	/// Look target 2 units above the thief's position.
	/// </summary>
	private Vector3 ComputeThiefLookTarget(Thief t) { Vector3 target = t.position; target.y += LOOK_AT_THIEF_YOFFSET; return target; }

	/// <summary>
	/// Adds the sniper scope overlay on each call, even with a null thief. It seeds the
	/// extrapolation state at rest; timer 0 makes the first follow frame sample at once, and the
	/// zip flag makes the first chopper placement jump.
	/// </summary>
	private void InitialiseSpectatedThief(Thief thief)
	{
		_gameCamera.AddOverlayLayer(LayerMask.NameToLayer("Sniper Scope Effect"));
		spectatingTarget = thief;
		if (null != thief)
		{
			_followSpectatedThiefPreviousLookTarget = ComputeThiefLookTarget(thief);
			_followSpectatedThiefLookTarget = _followSpectatedThiefPreviousLookTarget;
			GetFollowPosition(thief, _followSpectatedThiefPreviousLookTarget, out _followSpectatedThiefPreviousPosition);
			_followSpectatedThiefPosition = _followSpectatedThiefPreviousPosition;
			_followSpectagedThiefVelocity = Vector3.zero;
		}
		_followSpectatedThiefTimer = 0.0f;
		_zipChopperIntoPosition = true;
	}

	private float _followSpectatedThiefTimer;
	/// <summary>
	/// The target is sampled every 0.1 s and extrapolated linearly in between.
	/// </summary>
	private const float _followSpectatedThiefInterval = 0.1f;
	private Vector3 _followSpectatedThiefPreviousLookTarget;
	private Vector3 _followSpectatedThiefPreviousPosition;
	private Vector3 _followSpectatedThiefPosition;
	private Vector3 _followSpectagedThiefVelocity;
	private Vector3 _followSpectatedThiefLookTarget;

	/// <summary>
	/// On each sample, velocity is the look target's change over the interval. For example, 0.5
	/// units per sample gives 5 units/s, so 0.04 s later the look point is 0.2 ahead. A ragdolled
	/// target only narrows the FOV here and is neither moved toward nor turned to.
	/// </summary>
	private void FollowSpectatedThief()
	{
		_followSpectatedThiefTimer -= Time.deltaTime;

		Vector3 lookAtPos;
		Thief t = spectatingTarget;

		var targetFieldOfView = chopperFOV;
		if (t.ragdoll.awake || 0 != (t.flags & ThiefFlags.Injured))
		{
			targetFieldOfView = chopperRagdollFOV;
		}
		else
		{
			if (0.0f >= _followSpectatedThiefTimer)
			{
				lookAtPos = ComputeThiefLookTarget(t);
				_followSpectagedThiefVelocity = (lookAtPos - _followSpectatedThiefLookTarget) / _followSpectatedThiefInterval;
				_followSpectatedThiefLookTarget = lookAtPos;
				_followSpectatedThiefPreviousLookTarget = lookAtPos;
				_followSpectatedThiefTimer = _followSpectatedThiefInterval;
				TargetChopperOnThief(t);
				_followSpectatedThiefPreviousPosition = _followSpectatedThiefPosition;
			}
			else
			{
				float periodFraction = _followSpectatedThiefInterval - _followSpectatedThiefTimer;
				lookAtPos = _followSpectatedThiefPreviousLookTarget + _followSpectagedThiefVelocity * periodFraction;
				_followSpectatedThiefPosition = _followSpectatedThiefPreviousPosition + _followSpectagedThiefVelocity * periodFraction;
			}

			MoveTo(_followSpectatedThiefPosition);
			float turningRate = spectatingLookRate;
			// if close to looking at the target, decrease spectator motion
			turningRate *= (1.0f - Mathf.Clamp01(Vector3.Dot(transform.forward, (lookAtPos - transform.position).normalized))) * 2.0f;
			LookAt(lookAtPos, turningRate);
		}
		targetFOV = Mathf.Lerp(targetFOV, targetFieldOfView, FOV_SPEED * Time.deltaTime);
		UpdateFieldOfView();
	}

	/// <summary>
	/// The FOV is set directly, without easing. Spring velocity is cleared because the position is
	/// written directly. If the sniper is gone, sniper spectating is turned off, which flags a cut.
	/// </summary>
	private void FollowSniper()
	{
		Shooter sniper = gameController.sniper;
		if (null != sniper)
		{
			TargetChopperOnSniper();
			smoothPositionVelocity = Vector3.zero;
			targetFOV = chopperSniperFOV;
		}
		else
		{
			SpectateSniper(false);
		}

		UpdateFieldOfView();
	}

	/// <summary>
	/// Last unnormalized look direction; FollowThief keeps turning toward it while position holds.
	/// </summary>
	private Vector3 _lookDirection;
	/// <summary>
	/// Critically damped spring, a = −2k·v − k²·x. With period 1 and scale 1, k ≈ 6.28, so a 1-unit
	/// offset pulls at about 39.5 units/s². With limitTransverse, the sideways part uses
	/// transverseStiffnessScale·k².
	/// </summary>
	private Vector3 EvaluateAcceleration(Vector3 target, Vector3 pos, Vector3 velocity, float stiffnessScale, bool limitTransverse)
	{
		var displacement = pos - target;
		var a = Vector3.zero;
		float k = stiffnessScale * Mathf.PI * 2.0f / linearPeriod;
		float k2 = 2.0f * k;
		if (limitTransverse)
		{
			float responseOffsetForward = Vector3.Dot(displacement, transform.forward);
			Vector3 responseForward = transform.forward * responseOffsetForward;
			Vector3 responseTransverse = displacement - responseForward;
			float k2Transverse = transverseStiffnessScale * k * k;

			a = -k2 * velocity - k * k * responseForward;
			a -= k2Transverse * responseTransverse;
		}
		else
		{
			a = -k2 * velocity - k * k * displacement;
		}
		return a;
	}
#endregion

#region MOVE CONTROL
	/// <summary>
	/// Integrates the spring in substeps of at most 1/60 s with a midpoint step: velocity and
	/// position are estimated at half step, acceleration is evaluated there, and position advances
	/// by the average velocity. Speed is capped at 100 units per substep, which is 6000 units/s at
	/// 1/60 s.
	/// </summary>
	private void MoveTo(Vector3 p, bool limitTransverse = false, float stiffnessScale = 1.0f)
    {
		const float kMAX_LINEAR_SPEED_PER_SECOND = 100.0f;

		var remainingTime = Time.deltaTime;
	    if (0.0f >= remainingTime)
		    return;

	    // The fade flag is only set while a fader exists. While the screen is black, moves snap
	    // instead of springing.
	    if (_gameFadeInProgress && Mathf.Approximately(_gameFaded, _screenFader.FadeLevel))
	    {
		    SnapMoveTo(p);
		    return;
	    }

	    while (0.0f < remainingTime)
		{
			var dt = Mathf.Min(0.0166666675f, remainingTime);
			remainingTime -= dt;
			float HALF_TIMESTEP = 0.5f * dt;
			float MAX_VELOCITY = kMAX_LINEAR_SPEED_PER_SECOND / dt;
			float MAX_VELOCITY_SQR = MAX_VELOCITY * MAX_VELOCITY;
			Vector3 accel = HALF_TIMESTEP * EvaluateAcceleration(p, transform.position, smoothPositionVelocity, stiffnessScale, limitTransverse);
			Vector3 v1 = smoothPositionVelocity + accel;
			if (MAX_VELOCITY_SQR < v1.sqrMagnitude)
				v1 = v1.normalized * MAX_VELOCITY;
			Vector3 position1 = transform.position + HALF_TIMESTEP * 0.5f * (smoothPositionVelocity + v1);
			Vector3 accel1 = dt * EvaluateAcceleration(p, position1, v1, stiffnessScale, limitTransverse);
			Vector3 v2 = smoothPositionVelocity + accel1;
			if (MAX_VELOCITY_SQR < v2.sqrMagnitude)
				v2 = v2.normalized * MAX_VELOCITY;
			Vector3 position2 = transform.position + HALF_TIMESTEP * (smoothPositionVelocity + v2);

			smoothPositionVelocity = v2;
			transform.position = position2;
		}
    }

	/// <summary>
	/// Zeroing velocity keeps the spring from carrying old momentum.
	/// </summary>
	private void SnapMoveTo(Vector3 p)
    {
	    transform.position = p;
	    smoothPositionVelocity = Vector3.zero;
    }
#endregion

#region LOOK CONTROL
    /// <summary>
    /// Snaps while the screen is black; otherwise turns toward the point as seen from the current
    /// position.
    /// </summary>
    void LookAt(Vector3 newLookAtPos, float turningRate, float maxTurningRate = 0)
    {
	    if (_gameFadeInProgress && Mathf.Approximately(_gameFaded, _screenFader.FadeLevel))
	    {
		    SnapLookAt(newLookAtPos);
		    return;
	    }
		
        Vector3 lookDirection = newLookAtPos - transform.position;
		LookAtDir(lookDirection, turningRate, maxTurningRate);
    }

	void LookAtDir(Vector3 lookDirection, float turningRate, float maxTurningRate)
    {
		Quaternion newLookAt = Quaternion.LookRotation(lookDirection, Vector3.up);


        // Above 45°, the rate lerps toward the maximum by (diff − 45)/315. For example, 90° gives
        // 0.143, so a rate of 100 with a maximum of 400 becomes ≈ 143. Since Angle never exceeds
        // 180, the factor stays ≤ 0.43.
        var rotationDifference = Quaternion.Angle(newLookAt, _lookAt);
		// turns quickly, since this is the important thing.
		if (maxTurningRate > turningRate && 45.0f <= rotationDifference)
		{
			float amount = (rotationDifference - 45.0f) / (360.0f - 45.0f);
			turningRate = Mathf.Lerp(turningRate, maxTurningRate, amount);
		}

		if(turningRate > _currentTurningRate)
		{
			_currentTurningRate = Mathf.Lerp(_currentTurningRate, turningRate, turningRateAcceleration * Time.deltaTime);
		}
		else
		{
			_currentTurningRate = Mathf.Lerp(_currentTurningRate, turningRate, turningRateDecelration * Time.deltaTime);
		}
	
		// Each frame turns at most _currentTurningRate·deltaTime degrees; for example, 120 at 60
		// fps is 2°, a slerp of 0.067 over 30°. Within 0.1° it snaps and the rate resets to 0.
		if (0.1f < rotationDifference)
		{
			// turning rate in degrees per second!
			float rotationSpeed = _currentTurningRate * Time.deltaTime;
			// maximum transition will be 'rotationSpeed'
			_lookAt = Quaternion.Slerp(_lookAt, newLookAt, Mathf.Clamp01(rotationSpeed / rotationDifference));
		}
		else
		{
			_lookAt = newLookAt;
			_currentTurningRate = 0.0f;
		}

		_lookDirection = lookDirection;

		// Yaw about world up is applied first, then pitch about the resulting right axis.
		var rotation = Quaternion.Euler(0, _lookRotation.y, 0) * _lookAt;
		var horizontalPitch = Quaternion.AngleAxis(_lookRotation.x, rotation * Vector3.right) * rotation;
		transform.rotation = horizontalPitch;
    }

	void SnapLookAt(Vector3 newLookAtPos)
    {
        var lookDirection = newLookAtPos - transform.position;
		SnapLookAtDir(lookDirection);
    }

    /// <summary>
    /// The up vector is d × (up × d), which lies in the vertical plane through d and equals world
    /// up for a horizontal d. The offset is cleared and the turning rate reset to lookRate.
    /// </summary>
    void SnapLookAtDir(Vector3 lookDirection)
    {
	    _currentTurningRate = lookRate;
	    var up = Vector3.Cross(lookDirection, Vector3.Cross(Vector3.up, lookDirection));
        up = up.normalized;
	    _lookAt = Quaternion.LookRotation(lookDirection, up);
		_lookRotation = Vector2.zero;
		transform.rotation = _lookAt;
    }

	/// <summary>
	/// Before the camera is taken or after it is released, targetFOV still eases but nothing is
	/// shown.
	/// </summary>
	private void UpdateFieldOfView()
	{
		if (null != _gameCamera)
			_gameCamera.SetFieldOfView(targetFOV);
	}

	/// <summary>
	/// A new thief flags a cut. A reset of the look offset is always requested. Because
	/// SpectateSniper(false) flags a cut, any non-null thief ends with a snap pending. In Dead or
	/// Escaped this counts as a manual switch, so the timed auto-switch stops, and a fade starts if
	/// a cut is pending.
	/// </summary>
	public void Spectate(Thief thief)
	{
		if (thief != spectatingTarget)
		{
			if (null != thief)
				lastThiefPos = thief.transform.position;
			_spectatingCancellation = true;
		}
		resettingLookRotation = true;

		InitialiseSpectatedThief(thief);
		if (null != thief)
		{
			if (spectateSniper)
				_spectatingCancellation = true;
			SpectateSniper(false);
		}
		if (_mode == Mode.Escaped || _mode == Mode.Dead)
		{
			_deadSwitchedView = true;
			if (_spectatingCancellation)
				PerformFade();
		}
	}

	/// <summary>
	/// Turning on flags a cut only if a thief was being watched, and it leaves spectatingTarget as
	/// is. The update branches test spectatingTarget before spectateSniper. Turning off always
	/// flags a cut.
	/// </summary>
	public void SpectateSniper(bool on)
    {
        spectateSniper = on;
		if (on)
		{
			if (null != spectatingTarget)
				_spectatingCancellation = true;
		}
		else
			_spectatingCancellation = true;

		if (_mode == Mode.Escaped || _mode == Mode.Dead)
		{
			_deadSwitchedView = true;
			if (_spectatingCancellation)
				PerformFade();
		}
	}

	/// <summary>
	/// Once set, the timed switch in UpdateDead and UpdateEscaped no longer fires.
	/// </summary>
	private bool _deadSwitchedView;
	private float _deadTimer;
	private Vector3 _deathPosition;
	private bool _gameFadeInProgress;
	private bool _gameWillFadeUp;

	/// <summary>
	/// Goes through the fader when one exists; otherwise toggles the Camera component on this
	/// object.
	/// </summary>
	public void EnableCamera(bool enable)
	{
		if (null != _screenFader)
			_screenFader.EnableCamera(enable);
		else
			GetComponent<Camera>().enabled = enable;
	}
}
#endregion
