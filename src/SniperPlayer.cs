using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using Tutorial;
using DALBEVEL;

public class SniperPlayer : Shooter, Touchable
{
	// Public Members ------------------------------------------------------

	private const	float	zoomSpeed = 0.25f;
	private const	float	zoomRange = 0.392699f;
	
	public float			minFieldOfView = 40;
	public float 			aimLimitHoriz = 27;
	public float			aimLimitUp = 9;
	public float			aimLimitDown = 9;
	public float			aimSpeed = 1.0F;
	
	public float			introFadeHoldTime = 0.1F;
	public float			introFadeUpTime = 0.2F;

	public float			aimDecayScale = 0.8f;

	public Transform		yawTransform;					// Transform to yaw.
	
	private Transform		pitchTransform;					// Transform to pitch.
	
	public Transform		cameraMount;					// Transform to attach camera to.
	
	public FoleyAsset		reloadLoopFoley;
	public FoleyAsset		reloadFinishFoley;
	public FoleyAsset		zoomFoley;
	public FoleyAsset		hitVoiceFoley;
	public FoleyAsset		missVoiceFoley;
	public FoleyAsset		failVoiceFoley;
	
	private int _missStreak = 0;

	// Private Members -----------------------------------------------------
	private AudioSource		_zoomSource;
	
	private TouchState		_touchState;
	
	public float SixteenStartTime = 0F;
	public float StunnedStartTime = 0F;
	
	public GameObject trapPlacementRing;
	internal GameObject trapPlacementObject;
	internal float trapPlacementRadius;
	internal GameObject trapPlacementRingObject;
	
	private GameCamera			gameCamera;						// Camera reference.
	private Camera				viewCamera;						// Camera to assign to camera reference.
	internal SniperUI				sniperUI;						// Sniper UI.
	
	private int					_aimFinger;						// The finger used for aiming.
	private float				_aimStartX;						// Aim start X.
	private float				_aimStartY;						// Aim start Y.
	private float				_aimCurX;						// Aim current X.
	private float				_aimCurY;						// Aim current Y.
	private Vector2				_aimImpulse;					// Analog control given to us felt much better than direct stick translation
	private Vector2				_aimInitialPos;
	
	private float				_rotateX;						// Current rotation around y axis.
	private float				_rotateY;						// Current rotation around x axis.
	
	private int					_shotsFired;					// Number of bullets fired so far.
	private bool				_firing;						// true if firing.
	
	private int					_zoomFinger;					// The finger used for zoom.
	private bool				_zoomFlick;						// True if zoom was a flick.
	private float				_zoomTimer;						// Total accumulated time for zoom.
	private float				_zoomPrevX;						// Zoom previous X.
	private float				_zoomPrevY;						// Zoom previous Y.
	private float				_zoomCurX;						// Zoom current X.
	private float				_zoomCurY;						// Zoom current Y.
	private float				_zoomX;							// Zoom X.
	private float				_zoomY;							// Zoom Y.
	private float				_zoomInitialAngle;				// Zoom initial angle (for telling if the player has finished zooming in tutorial).
	private float				_zoomAngle;						// Zoom angle.
	private float				_zoomMin;						// Min zoom, i.e. max zoom out.
	private float				_zoomMax;						// Max zoom, i.e. min zoom out (max zoom in).
	private float				_zoomTarget;					// Zoom target.
	private float				_zoomCurrent;					// Current zoom.
	
	private float				_reloadTimer;					// Current reload timer.
	private float				_reloadPeriod;					// Period of reload cycle.
	private Vector2				_reloadNoise;					// For sine bobble during reload.
	private Vector2				_reloadDrift;					// For drifting during reload.
	
	private bool				_startUI;						// Flag to setup UI during update.
	
	private float				_chatterTimer;					// Don't spam players with voice over.

	private SniperPlayerData _initialisationData;

	// Public Functions ----------------------------------------------------
	
	public override Vector3 LookDir() {
		if (viewCamera != null) {
			return viewCamera.ViewportPointToRay(new Vector3(0.5F, 0.5F, 0)).direction;
		} else {
			return Vector3.forward;
		}
	}

	public override Vector3 shootingPosition {
		get { return pitchTransform.position; }
	}
	
	// Private Functions ----------------------------------------------------
	protected void Awake() {
		base.Awake();
		_touchState = new TouchState();
		_aimFinger = -1;			// We haven't touched any fingers.
		_zoomFinger = -1;			// Also not using zoom.

		// A zero or NaN global keeps the inspector value.
		if ( Constants.GameGlobals.sniperAimSpeed != 0.0 && !float.IsNaN( Constants.GameGlobals.sniperAimSpeed ) ) {
			aimSpeed = Constants.GameGlobals.sniperAimSpeed;
		}

		
		// Starts at the top of the zoom arc, which is fully zoomed out. Its point sits on the same
		// 0.9-radius circle that UpdateZoom maintains.
		float startAngle = zoomRange * 0.5f;
		Vector2 v = new Vector2(Mathf.Cos(startAngle), Mathf.Sin(startAngle));
		v = v.normalized * 0.9F;
		_zoomMin = minFieldOfView;
		_zoomX = v.x;
		_zoomY = v.y;
		
		// Angle is in radians.
		_zoomAngle = _zoomInitialAngle = startAngle;

		// Starts with no ammo gadget selected. See the check in BeginFire.
		_impact = 0xff;
		
		// Uses the networked transform for pitch until the local player takes the camera when the
		// intro ends.
		pitchTransform = observedTransform;
		
		// Place ring


		if (isLocal) {
			trapPlacementRingObject = (GameObject)GameObject.Instantiate( trapPlacementRing );
		}

	}
	
	protected IEnumerator Start() {
		// instantiationData[0] must hold an int player index, or the cast throws.
		gamePlayer = gameController.AddSniper( this, (int)photonView.instantiationData[0] );
		gamePlayer.persona.SetDevName( this.gameObject );

		gameController.gameStateListeners += OnChangeGameState;
		
		gadgetWheel = new GadgetWheel( 3 );
		if ( gamePlayer.persona.gadgetCount0 > 0 ) {
			gadgetWheel.slots[ 0 ] = new GadgetSlot( Constants.FindGadget( gamePlayer.persona.gadgetID0 ), gamePlayer.persona.gadgetCount0 );
		}
		if ( gamePlayer.persona.gadgetCount1 > 0 ) {
			gadgetWheel.slots[ 1 ] = new GadgetSlot( Constants.FindGadget( gamePlayer.persona.gadgetID1 ), gamePlayer.persona.gadgetCount1 );
		}
		if ( gamePlayer.persona.gadgetCount2 > 0 ) {
			gadgetWheel.slots[ 2 ] = new GadgetSlot( Constants.FindGadget( gamePlayer.persona.gadgetID2 ), gamePlayer.persona.gadgetCount2 );
		}
		gadgetWheel.WarmUp();

		bool tutorialMatch = TutorialManager.instance != null && !TutorialManager.instance.IsGateCleared(TutorialGate.SecondSniperMatchComplete);
		
		if ( isLocal ) {
			if ( !tutorialMatch ) {
				rifle = Constants.FindSniperRifle( gamePlayer.persona.gearID ).Clone();
			} else {
				rifle = Constants.FindSniperRifle( "r_tw" ).Clone();
			}
			rifle.ClearMods();
			if ( gamePlayer.persona.gearMods != null ) {
				foreach ( string modID in gamePlayer.persona.gearMods ) {
					if (!string.IsNullOrEmpty( modID )) {
						rifle.AddMod( Constants.FindRifleMod( modID ));
					}
				}
			}
			rifle.UpdateStats();
			
			// Make sure the HUD is active (it will already be inactive at this point in the game loop).
			Scene hudScene = SceneManager.GetSceneByName("hud_sniper");
			// Waits across frames until the HUD scene reports loaded, then activates every root.
			while (!hudScene.isLoaded) {
				yield return null;
			}
			GameObject[] roots = hudScene.GetRootGameObjects();
			for (int i = 0, n = roots.Length; i < n; i++) {
				GameObject root = roots[i];
				root.SetActive(true);
			}			
		}
	}
	
	protected void OnDestroy() {
		base.OnDestroy();
		
		if (gameController != null) {
			gameController.RemoveSniper( this );
			gameController.gameStateListeners -= OnChangeGameState;
		}
	}
	
	public void TakeGameCamera() {
		gameCamera = GameController.instance.TakeGameCamera(cameraMount.gameObject);
		gameCamera.AddOverlayLayer(LayerMask.NameToLayer("Sniper Scope Effect"));
		gameCamera.AddOverlayLayer(LayerMask.NameToLayer("ThreeDeeUI"));
	}
	
	public void ReleaseGameCamera() {
		if ( null != gameCamera ) {
			// Clears the reference so a second call is a no-op.
			GameController.instance.ReleaseGameCamera();	// also destroys our camera GO.
			gameCamera = null;
		}
	}
	
	void OnChangeGameState( GameState was, GameState current ) {
		if ( was == GameState.Intro ) {
			if ( isLocal ) {
				TakeGameCamera();
				viewCamera = gameCamera.mainCamera;
				pitchTransform = gameCamera.transform;
				_startUI = true;
			}

			// Maps the zoom angle from [-zoomRange/2, +zoomRange/2] onto 0..1 and lerps from
			// _zoomMax (zoomed in) to _zoomMin (wide). At the start angle of +zoomRange/2 the
			// fraction is 1, so the view opens fully zoomed out at minFieldOfView.
			_zoomTarget = Mathf.Lerp(_zoomMax, _zoomMin, (_zoomAngle + zoomRange * 0.5F) / zoomRange);
			_zoomCurrent = _zoomTarget;
			if ( null != gameCamera ) {
				gameCamera.SetFieldOfView( _zoomCurrent );

				if ( _initialisationData != null ) {
					// The stored initial rotation is multiplied by pi/360, so each unit becomes
					// half a degree in radians. A value of 20 gives about 0.1745 rad.
					ApplyRotation(_initialisationData._initialRotateX * 0.008726646F, _initialisationData._initialRotateY * 0.008726646F);
				}
				
			}
		} else if ( current == GameState.Raze ) {
			if ( null != gameCamera) {
				gameCamera.RemoveOverlayLayer(LayerMask.NameToLayer("Sniper Scope Effect"));
				gameCamera.RemoveOverlayLayer(LayerMask.NameToLayer("ThreeDeeUI"));
				gameController.ReleaseGameCamera();
			}
		}
	}
	
	private void StartUI() {
		ScreenFader fader = gameCamera.screenFader;
		RenderTexture texture = (RenderTexture)sniperUI.sniperScopeRender.material.mainTexture;
		
		fader.InitialiseTarget(texture);
		fader.Fade( 0.0f, 1.0f, introFadeHoldTime, introFadeUpTime, null );
		
		sniperUI.ShowScopedUI( true );
		
		// Runs only once, after sniperUI has been assigned.
		_startUI = false;
	}
	
	private void Fire( ref ShootResult sr ) {
		if ( BeginFire( ref sr ) ) {
			StartCoroutine( EndFire( sr ) );
		}
	}
	
	private bool BeginFire( ref ShootResult sr ) {
		gameController.Vibrate( 100 );

		Ray viewRay = viewCamera.ViewportPointToRay(new Vector3(0.5F, 0.5F, 0));
		
		_firing = true;
		sr = Shoot( viewRay, rifle, _impact );
		if (sr.miss) {
			base.Invoke("NearMissChatter", 0.333F );
		}
		
		float recoil = 0F;
		// 0xff in _impact means no ammo gadget is selected. Any lower value is used as a gadget
		// wheel slot index, and that slot's recoil is added to the rifle's.
		if ( ( _impact & 0xff ) < 0xff && gadgetWheel.slots[ _impact ].constData is AmmoGadgetData ) {
			recoil = ((AmmoGadgetData)gadgetWheel.slots[ _impact ].constData).recoil;
		}

		// Set the zoom back
		_zoomCurrent -= _zoomCurrent * 0.15F;

		_impact = 0xff;
		
		// Aim limits are set in degrees and converted at pi/360 per unit, so each limit is a
		// half-angle. The default 27 gives +/- 13.5 degrees of yaw.
		float limitLeftRight = aimLimitHoriz * 0.008726645F;
		float limitUp = aimLimitUp * 0.008726645F;
		float limitDown = aimLimitDown * 0.008726645F;
		
		// Total recoil is capped at 255 and read as hundredths of a half-degree step. For example,
		// recoil 100 gives a random kick of up to +/- 0.0087 rad on each axis.
		float max = Mathf.Min( (float) rifle.recoil + recoil, 255f ) / 100f * 0.008726645F;
		
		float dx = Random.Range(-max, max);
		float dy = Random.Range(-max, max);
		
		// Recoil is clamped to the same aim limits as ApplyRotation. A shot never pushes the view
		// past the allowed cone.
		_rotateX = Mathf.Clamp( _rotateX + dx, -limitLeftRight, limitLeftRight );
		_rotateY = Mathf.Clamp( _rotateY + dy, -limitDown, limitUp );

		if (sr.trap == false) {
			// _firing stays true only when this shot empties the clip. Fire then starts EndFire,
			// which reloads and clears the flag. Trap shots never trigger the reload.
			if ( ++_shotsFired != rifle.ammoClip ) {
				_firing = false;
			}
		} else {
			_firing = false;
		}

		return _firing;
	}
	
	private IEnumerator EndFire( ShootResult sr ) {
		yield return StartCoroutine( Reload() );
		
		_firing = false;
	}
	
	private IEnumerator Reload() {
		// Both values start at the reload time. UpdateReload counts _reloadTimer down, and the
		// difference between them is the elapsed reload time that drives the bobble phase.
		_reloadTimer = _reloadPeriod = rifle.reloadTime;
		_reloading = true;

		gamePlayer.reloads++;
		
		// Drift per second in radians. For example, reloadDrift 500 gives up to about 0.0087 rad/s
		// on each axis, applied in UpdateReload.
		float drift = ((float)rifle.reloadDrift / 500.0F) * 0.008726645F;
		
		_reloadDrift.x = Random.Range(-drift, drift);		// Max drift amount in rads.
		_reloadDrift.y = Random.Range(-drift, drift);
		
		// The looping foley plays only when the reload is long enough (1.5 s or more) to fit its
		// 0.2 s lead-in, 0.8 s minimum play and 0.5 s finish tail.
		if ( _reloadTimer >= 1.5F ) {
			yield return new WaitForSeconds(.2F);
			int id = gameController.audio.PlayDub(reloadLoopFoley);
			yield return new WaitForSeconds(.8F);
			while ( _reloadTimer > .5F ) {
				yield return null;
			}
			gameController.audio.Stop(id);
		}
		
		gameController.audio.PlayDub(reloadFinishFoley);
		
		while ( _reloadTimer > 0F ) {
			yield return null;
		}
		
		// The clip refills only once the timer has fully elapsed. ammoCount reads as zero until
		// then.
		_shotsFired = 0;
		_reloading = false;
	}
	
	public void DoFire(ref ShootResult sr) {
		// Before we fire off shots, ensure that we are in a state where we should.
		if (!_firing && canFire) {
			Fire(ref sr);
		}
	}

	public bool firing {
		get { return _firing; }
	}
	
	public void DoReload() {
		// Before we start a reload, make sure that we aren't already doing a reload
		// or firing our weapon.
		if (!_firing && !reloading) {
			StartCoroutine(Reload());
		}
	}
	
	public float zoomAngle {
		get { return _zoomAngle; }
	}
	
	public float zoomPCT {
		get { return (_zoomAngle + zoomRange * 0.5F) / zoomRange; }
	}
	
	public int ammoCount {
		get { return rifle.ammoClip - _shotsFired; }
	}

	private void UpdateZoom() {
		// Don't update zoom if we don't have a rifle selected.
		if (rifle == null) { return; }
		
		_zoomTimer += UnityEngine.Time.deltaTime;
		
		// As player might change sniper rifle, we need to adjust our min and max zoom.
		_zoomMax = _zoomMin / rifle.zoom;
		
		if (_zoomFinger >= 0) {				// Do we have a zoom finger?
			for (int i = 0, n = _touchState.count; i < n; ++i) {
				if (_touchState.current[i].fingerId == _zoomFinger) {
					float x = Mathf.Clamp((_zoomCurX - _zoomPrevX) / 0.1375F, -1F, 1F);
					float y = Mathf.Clamp((_zoomCurY - _zoomPrevY) / 0.1375F, -1F, 1F);
					ApplyDeadzone(out x, out y, x, y);
					if (_zoomFlick) {
						// A flick is scaled 100x more than a drag, so the angle jumps almost
						// straight to the clamp in the swipe direction.
						x *= 10000F;
						y *= 10000F;
					} else {
						x *= 100F;
						y *= 100F;
					}
					x += _zoomX;
					y += _zoomY;
					// Treats the accumulated (x, y) as a point and takes its angle, clamped to +/-
					// zoomRange/2 (pi/16, about 11.25 degrees). Max(x, 0.001) keeps the divisor
					// above zero so Atan never sees a division by zero or a negative x.
					float newAngle = Mathf.Clamp(Mathf.Atan(y / Mathf.Max(x, 0.001F)), -zoomRange * 0.5F, zoomRange * 0.5F);
					Vector2 v = new Vector2(Mathf.Cos(newAngle), Mathf.Sin(newAngle));
					// Renormalising to length 0.9 keeps the stored point on a fixed circle. Each
					// drag then rotates the angle rather than growing the vector without bound.
					v = v.normalized * 0.9F;
					_zoomX = v.x;
					_zoomY = v.y;
					_zoomAngle = newAngle;

					if ( TutorialManager.instance != null && Mathf.Abs(_zoomAngle - _zoomInitialAngle) > 0.1F) {
						TutorialManager.instance.OnTutorialEvent(TutorialEvent.ZOOMED);
					}
					// Lower field of view means more zoom, so a larger angle gives a wider view.
					_zoomTarget = Mathf.Lerp(_zoomMax, _zoomMin, (newAngle + zoomRange * 0.5F) / zoomRange);
					
					break;
				}
				
			}
		}
		
		// Eases toward the target at a rate of 8 per second. The camera and UI are updated only
		// while the two values differ.
		if (!Mathf.Approximately(_zoomTarget, _zoomCurrent)) {
			_zoomCurrent = Mathf.Lerp(_zoomCurrent, _zoomTarget, UnityEngine.Time.deltaTime * 8.0F);
			
			if ( null != gameCamera ) { 
				gameCamera.SetFieldOfView(_zoomCurrent);
			}
			
			if (sniperUI != null) {
				sniperUI.sniperUICam.fieldOfView = _zoomCurrent;
			}
		}
		
		// If this was a flick, we remove the finger.
		if (_zoomFlick) {
			_zoomFinger = -1;
			_zoomFlick = false;
		}
	}
	
	public GadgetSlot GetGadget(int index) {
		GadgetSlot e = null;
		// Indices past the wheel return null. Negative indices are not checked.
		if (index < gadgetWheel.slots.Length) {
			e = gadgetWheel.slots[index];
		}
		return e;
	}

	public void CancelTouches() {
		if ( _zoomFinger >= 0 ) {
			_zoomFinger = -1;
			if ( null != _zoomSource ) {
				_zoomSource.Stop();
				_zoomSource = null;
			}
		}
		if ( _aimFinger >= 0 ) {
			_aimFinger = -1;
			_aimStartX = 0F;
			_aimStartY = 0F;
			_aimCurX = 0F;
			_aimCurY = 0F;
		}
	}
	
	public void HandleTouch(TouchState state, int index) {
		int fingerID = state.current[index].fingerId;
		TouchPhase touch = state.current[index].phase;
		Vector2 pos = state.current[index].position;
		
		// Both axes are normalised by half the screen height, so y runs from -1 to 1 and x spans
		// the aspect ratio. Touches beginning right of 0.6 control zoom, and all others control
		// aim.
		float screenX = (pos.x - UnityEngine.Screen.width *.5F) / (UnityEngine.Screen.height *.5F); 
		float screenY = (pos.y - UnityEngine.Screen.height *.5F) / (UnityEngine.Screen.height *.5F);
		
		if (touch == TouchPhase.Began)
		{
			if (screenX > 0.6F) {
				_zoomTimer = 0F;
				_zoomFinger = fingerID;
				_zoomPrevX = screenX;
				_zoomPrevY = screenY;
				_zoomCurX = screenX;
				_zoomCurY = screenY;
				
				AudioController audio = gameController.audio;
				int id = audio.PlayDub(zoomFoley);
				_zoomSource = audio.GetSource(id);
				
				if ( TutorialManager.instance != null && !TutorialManager.instance.IsGateCleared(TutorialGate.FirstThiefMatchComplete) ) {
					TutorialManager.instance.OnTutorialEvent(TutorialEvent.BEGIN_ZOOM);
				}

			} else {
				// Only one aim finger is tracked at a time. A finger already owning zoom cannot
				// also aim.
				if (_aimFinger < 0 && fingerID != _zoomFinger) {
					_aimFinger = fingerID;
					_aimStartX = screenX;
					_aimStartY = screenY;
					_aimCurX = screenX;
					_aimCurY = screenY;
					
					_aimInitialPos = new Vector2( screenX, screenY );
					
					if ( TutorialManager.instance != null && !TutorialManager.instance.IsGateCleared(TutorialGate.FirstThiefMatchComplete) ) {
						TutorialManager.instance.OnTutorialEvent(TutorialEvent.BEGIN_LOOKED);
					}
				}
			}
		} else if (touch == TouchPhase.Ended || touch == TouchPhase.Canceled) {
			if (_zoomFinger == fingerID)
			{
				_zoomFinger = -1;
				if ( null != _zoomSource ) {
					_zoomSource.Stop();
					_zoomSource = null;
				}
			}
			
			if (_aimFinger == fingerID)
			{
				_aimFinger = -1;
				_aimStartX = 0F;
				_aimStartY = 0F;
				_aimCurX = 0F;
				_aimCurY = 0F;
			}
		} else {
			// While the UI is paused, start and current positions are set to the same point. No
			// delta accumulates, so resuming does not jump.
			if (sniperUI != null && sniperUI.isPaused) {
				if (_zoomFinger == fingerID) {
					_zoomPrevX = screenX;
					_zoomPrevY = screenY;
					_zoomCurX = screenX;
					_zoomCurY = screenY;
					if ( _zoomSource != null && _zoomSource.isPlaying ) {
						_zoomSource.Stop();
					}
				}
				if (_aimFinger == fingerID)
				{
					_aimStartX = screenX;
					_aimStartY = screenY;
					_aimCurX = screenX;
					_aimCurY = screenY;
				}
			} else {
				if (_zoomFinger == fingerID) {
					_zoomPrevX = _zoomCurX;
					_zoomPrevY = _zoomCurY;
					_zoomCurX = screenX;
					_zoomCurY = screenY;
					if ( null != _zoomSource ) {
						// The zoom sound is not replayed during the intro state.
						if ( !_zoomSource.isPlaying && gameController.state != GameState.Intro ) {
							_zoomSource.Play();
						}
					}
				}
				if (_aimFinger == fingerID)
				{
					_aimStartX = _aimCurX;
					_aimStartY = _aimCurY;
					_aimCurX = screenX;
					_aimCurY = screenY;

					if ( TutorialManager.instance != null ) {
						// Fires LOOKED once the finger has moved about 0.32 screen-half-heights
						// from where it started (a squared distance of 0.1).
						if ( ( new Vector2( screenX, screenY ) - _aimInitialPos ).sqrMagnitude >= 0.1F ) {
							TutorialManager.instance.OnTutorialEvent(TutorialEvent.LOOKED);
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Remaps a stick-like input in the -1..1 range. It first pulls each axis toward zero by an
	/// amount that depends on the direction's angle, then tapers the result. Inputs whose squared
	/// length is below 1e-6 come back as exactly zero.
	/// </summary>
	static void ApplyDeadzone (out float resx, out float resy, float x, float y) {
		var maxPressure = Mathf.PI * 0.5F;
		var maxInner = Mathf.PI * 0.25F;
		float DEADZONE_SCALED = 1e-3F;
		float DEADZONE_TINY = 1e-3F * 1e-3F;
		float l, r;
		float x0 = 0F, y0 = 0F;
		float a, di, f;

		a = x * x + y * y;
		if (a >= DEADZONE_TINY) {
			/* do the bulge in deadzone */

			l = Mathf.Sqrt(a);
			r = 1.0F / l;

			var theta = Mathf.Acos (Mathf.Abs (r * y));
			var di2 = maxInner - theta;
			var di3 = Mathf.Abs (maxPressure - theta);
			var di4 = di2 >= 0 ? theta : di3;
			di = di4 / maxInner;

			f = 0.164213F * di * l;
			x0 = x < 0 ? x + f : x - f;
			y0 = y < 0 ? y + f : y - f;
		}

		a = x0 * x0 + y0 * y0;
		var r0 = 0F;
		x = 0F;
		y = 0F;

		if (a >= 1.00000011E-06F && a >= DEADZONE_TINY && 999.99994F >= DEADZONE_SCALED) {
			/* do the deadzone tapering in non-deadzone */

			l = Mathf.Sqrt(a);
			// The result is scaled down roughly 1000-fold and reduced by the deadzone radius, so
			// output stays small. The callers multiply by 100 or more afterwards.
			r0 = (1.0F - DEADZONE_SCALED / l) / 999.99994F;

			x = x0 * r0;
			y = y0 * r0;
		}

		resx = x;
		resy = y;
	}
	
	private void UpdateAimImpulse() {
		// The impulse is this frame's finger movement. HandleTouch shifts the start to the
		// previous current position on every move, so a still finger adds nothing.
		Vector2 impulse = new Vector2( (_aimCurX - _aimStartX), (_aimCurY - _aimStartY) );
		
		float impulseMag = Mathf.Clamp01( impulse.magnitude );
		impulse *= Easing.Linear( impulseMag, 1.0F, 1.0F, 1.0F );
		
		_aimImpulse += impulse;
	}
	
	private void DecayAimImpulse() {
		if ( _aimImpulse == Vector2.zero ) {
			return;
		}
		
		// Scaling by deltaTime makes the impulse shrink sharply each frame. Once it is
		// approximately zero it is snapped to exactly zero, so the early return in this method
		// applies.
		_aimImpulse *= aimDecayScale * UnityEngine.Time.deltaTime;
		if ( Mathf.Approximately( Mathf.Abs(_aimImpulse.sqrMagnitude), 0F ) ) {
			_aimImpulse = Vector2.zero;
		}
	}
	
	private void UpdateAim() {
		if ( null == viewCamera ) {
			return;
		}
		
		GameController gc = this.gameController;
		
		if ( null == gc || ( gc.state != GameState.Play && gc.state != GameState.Over ) ) {
			return;
		}
		
		float dx = 0;
		float dy = 0;
		
		UpdateAimImpulse();
		
		if ( !Mathf.Approximately( _aimImpulse.sqrMagnitude, 0F ) ) {
			
			// percent of quarter screen..
			dx = Mathf.Clamp(_aimImpulse.x / 0.1375F, -1F, 1F);
			dy = Mathf.Clamp(_aimImpulse.y / 0.1375F, -1F, 1F);
			
			ApplyDeadzone( out dx, out dy, dx, dy );
			
			// Divides by the zoom ratio, so aiming slows as the view zooms in. At _zoomCurrent
			// equal to half of _zoomMin, the speed is halved.
			dx *= aimSpeed * 100f / (_zoomMin / _zoomCurrent);
			dy *= aimSpeed * 100f / (_zoomMin / _zoomCurrent);
			
		}
		
		DecayAimImpulse();
		ApplyRotation( _rotateX + dx, _rotateY + dy );
	}

	void ApplyRotation( float proposedX, float proposedY ) {
		
		float limitLeftRight = aimLimitHoriz * 0.008726645F;
		float limitUp = aimLimitUp * 0.008726645F;
		float limitDown = aimLimitDown * 0.008726645F;
		
		_rotateX = Mathf.Clamp( proposedX, -limitLeftRight, limitLeftRight );
		_rotateY = Mathf.Clamp( proposedY, -limitDown, limitUp );
		
		float rotX = _rotateX + _reloadNoise.x;
		float rotY = _rotateY + _reloadNoise.y;
		
		// Slides the yaw mount sideways, up to 0.4 units opposite the aim direction at the
		// horizontal limit, and eases toward it at a rate of 4 per second.
		yawTransform.localPosition = Vector3.Lerp(yawTransform.localPosition, new Vector3(rotX/limitLeftRight * -.4F, 0, 0), UnityEngine.Time.deltaTime * 4F);
		
		// eliminate any gimble locks in mono's shitty quaternion implementation
		// angle axis is slow, it just brute forces it so this is 3x faster at least....
		yawTransform.localRotation = new Quaternion(0f, Mathf.Sin(rotX), 0F, Mathf.Cos(rotX));
		// Pitch is negated, so a positive _rotateY looks up.
		pitchTransform.localRotation = new Quaternion(Mathf.Sin(-rotY), 0, 0F, Mathf.Cos(-rotY));
		
		// observedTransform mirrors the pitch rotation. It is the transform handed to
		// pitchTransform in Awake.
		observedTransform.rotation = pitchTransform.rotation;
	}
	
	private void UpdateReload() {
		if ( _reloading ) {
			_reloadTimer -= UnityEngine.Time.deltaTime;
			
			// Manuall doing bobble? Seems legit..? Do it myself!!1
			float limitLeftRight = aimLimitHoriz * 0.008726645F;
			
			// Bobble amplitudes scale with the rifle's reloadDrift. They are also scaled by the
			// zoom ratio, so the sway shrinks in the same proportion as the view narrows.
			float driftScale = (Mathf.PI * (((float)rifle.reloadDrift) * .01F));
			
			// % the sniper should actually be zoomed into
			float zoomScale = 1F / ( _zoomMin / _zoomCurrent );
			
			float hbMax = (driftScale * .001F);
			float hbScale = Mathf.Sin( (_reloadPeriod - _reloadTimer) * 3.1f );
			// Clamp01 of the remaining time fades the horizontal bobble out during the final
			// second.
			_reloadNoise.x = hbScale * hbMax * Mathf.Clamp01(_reloadTimer) * zoomScale;
			
			float vbMax = driftScale * .5F;
			
			float vpMax = driftScale * .02F;
			
			// vbStep ramps from 0 to 1 over the first 0.5 s of the reload. vbDct ramps from 0 to 1
			// over the last 0.5 s. Together they give a dip-in and a recover-out.
			float vbStep = Mathf.Clamp( _reloadPeriod - _reloadTimer, 0F, .5F ) / .5F;
			float vbDct = ( .5F - Mathf.Clamp( _reloadTimer, 0F, .5F ) ) / .5F;
			
			float p = Mathf.Sin( vbStep * vbStep * vbStep * vbStep * vbMax );
			float n = Mathf.Sin( vbDct * vbDct * vbMax );
			
			float vpMax2 = driftScale * .008F;
			
			float vp = Mathf.Clamp01( _reloadTimer );
			float vhb = Mathf.Sin( (_reloadPeriod - _reloadTimer) * 1.73f ) * vp;
			
			_reloadNoise.y = ( p * vpMax - n * vpMax + vhb * vpMax2 ) * zoomScale;
			
			float limitUp = aimLimitUp * 0.008726645F;
			float limitDown = aimLimitDown * 0.008726645F;
			
			_rotateX = Mathf.Clamp( _rotateX + _reloadDrift.x * UnityEngine.Time.deltaTime, -limitLeftRight, limitLeftRight );
			_rotateY = Mathf.Clamp( _rotateY + _reloadDrift.y * UnityEngine.Time.deltaTime, -limitDown, limitUp );
		}
	}
	
	private void UpdateStunned() {
		if (isStunned) {
			// Small circular wobble driven by game time, added each frame while stunned.
			float jitter = gameController.gameTimer * 3.0F;
			_rotateX += Mathf.Sin(jitter) * 0.001F;
			_rotateY += Mathf.Cos(jitter) * 0.001F;
		}
	}
	
	protected void NearMissChatter() {
		// _missStreak is reset whenever it reaches 1, so this branch runs on every miss. The
		// chatter timer alone spaces the voice lines apart.
		if (++_missStreak == 1) {
			// Any voice line blocks others until _chatterTimer falls below 1. That gap is 4 s
			// after a miss line, 2 s after a hit line and 1 s after a fail line.
			if (_chatterTimer < 1F) {
				_chatterTimer = 5F;
				gameController.audio.PlayDub(missVoiceFoley);			
			}
			_missStreak = 0;
		}
	}

	protected void HeadShotChatter() {
		if (_chatterTimer < 1f) {
			_chatterTimer = 3F;
			gameController.audio.PlayDub(hitVoiceFoley);							
		}
	}

	protected void FailureChatter() {
		if (_chatterTimer < 1f) {
			_chatterTimer = 2F;
			gameController.audio.PlayDub(failVoiceFoley);										
		}
	}
	
	protected void Update() {
		
		base.Update();
		
		// Remote copies only run the base update. Input, aim, zoom and traps are local only.
		if ( !isLocal || _touchState == null ) {
			return;
		}
		
		if ( _startUI && null != sniperUI ) {
			StartUI();
		}
		
		_chatterTimer = Mathf.Max( 0F, _chatterTimer - UnityEngine.Time.deltaTime );
		
		// Touches are processed before aim and zoom, so both use this frame's finger positions.
		TouchController.UpdateTouches(this, _touchState);
		UpdateAim();
		UpdateZoom();
		UpdateReload();
		UpdateStunned();
		
		// Trap system
		if (trapPlacementObject != null) {
			RaycastHit hit;
			
			// Set position and angle
			Ray viewRay = viewCamera.ViewportPointToRay(new Vector3(0.5F, 0.5F, 0.5f));
			if (Physics.Raycast(viewRay, out hit, float.PositiveInfinity, gameController.bulletLayers)) {
				trapPlacementObject.transform.position = hit.point;
				trapPlacementObject.transform.rotation = Quaternion.identity;
			}
			
			// Raycast against the floor layer to check whether we hit a floor and can set down the trap.
			bool check = Physics.Raycast(trapPlacementObject.transform.position + Vector3.up * 0.3f, Vector3.down, out hit, 1000,  gameController.floorLayers);
			
			// Activate or deactivate the trap placement ring.
			trapPlacementRingObject.SetActive(check);
			
			// Deal with positioning of the placement ring.
			// If we hit something in the floor layer
			if (check) {
				// We need to calculate the period radius of the circle the floor creates when intersected with a sphere.
				// use the vertial distance from the center of a sphere to give us the cos(theta) aka the distance of the center of our radius to the sphere.
				float radius = trapPlacementRadius;
				// With the trap at a height proj above the floor, the ring radius is sqrt(r^2 -
				// proj^2) by Pythagoras. For r = 5 and proj = 3, the ring is 4. When the floor
				// lies outside the sphere, the ring is scaled to zero.
				float proj = (trapPlacementObject.transform.position- hit.point).magnitude;
				float scale = radius * radius - proj * proj;
				if (scale <= 0) {
					scale = 0;
				} else {
					scale = Mathf.Sqrt(scale);
				}
				
				// Grab the surface normal from the point where the trap palcement raycast hit the floor
				// Condition: when angle between floor normal vector and Vector3.up is > 60 degree, reject it and simply use the up vector.
				Vector3 surfaceNormal = Vector3.Dot (hit.normal, Vector3.up) < 0.5f ? Vector3.up : hit.normal;
				
				// Scale trap placement ring
				trapPlacementRingObject.transform.localScale = new Vector3(scale, 1, scale);
				
				// Position trap placement ring
				trapPlacementRingObject.transform.position = hit.point;
				
				// Rotate trap placement ring
				trapPlacementRingObject.transform.localRotation = Quaternion.FromToRotation(Vector3.up, surfaceNormal);
				
			}
		}
		else
		{
			if (trapPlacementRingObject.activeSelf)
			{
				trapPlacementRingObject.SetActive(false);
			}
		}
	}

	public void ResetCamera() {
		_rotateX = 0F;
		_rotateY = 0F;
	}

	public void Initialise( SniperPlayerData data ) {
		_initialisationData = data;
	}
	
	#region CharacterBase hooks
	
	protected override void OnDecoyReward(Constants.CommodityQuality quality) {
	}
	
	protected override void OnHitBySixteen( bool eightBit ) {
		if ( null != sniperUI ) {
			SixteenStartTime = gameController.gameTimer;
			
			if ( eightBit ) {
				sniperUI.SwitchToEightBitRender();
			} else{
				sniperUI.SwitchToSixteenBitRender();
			}
			
			sniperUI.Shake(GameController.parameters.sniperHUDShakeAmplitude, GameController.parameters.sniperHUDHitBySixteenShakeDuration);
		}
	}
	
	protected override void OnSixteenEnd() {
		if ( null != sniperUI ) {
			// Adds how long the effect lasted to the player's stats. This is only recorded when a
			// HUD exists.
			float duration = gameController.gameTimer - SixteenStartTime;
			
			gamePlayer.sixteenTime += duration;
			
			sniperUI.SwitchToNormalRender();
		}
	}
	
	protected override void OnStunned() {
		if ( null != sniperUI ) {
			StunnedStartTime = gameController.gameTimer;
			
			sniperUI.Shake(GameController.parameters.sniperHUDShakeAmplitude, GameController.parameters.sniperHUDStunnedShakeDuration);
		}
	}
	
	protected override void OnStunnedEnd() {
		if ( null != sniperUI ) {
			float duration = gameController.gameTimer - StunnedStartTime;
			gamePlayer.stunnedTime += duration;
		}
	}
	
	protected override void OnGadgetActivated(int index) {
		GadgetSlot slot = gadgetWheel.slots[ index ];
		// A tag selects extra local effects. Every activation is also written to the journal
		// below.
		if (!string.IsNullOrEmpty(slot.tag)) {
			// Reveal calloutables to optics specialist
			switch (slot.tag) {
			
			case "callout":
				// Show all Thieves as special showoffs. 
				for (int i = 0; i < Thief.thieves.Count; ++i)
				{
					Thief.thieves[i].calloutDetected = true;
				}
				break;
			case "thermal":
				sniperUI.ShowThermal(true);
				break;
			}
		}

		// Surprise slots are journalled with their surprise data instead of the slot's constant
		// data.
		GadgetData gadgetData = gadgetWheel.slots[ index ].isSurprise ? gadgetWheel.slots[ index ].surprises : gadgetWheel.slots[ index ].constData;
		PlayerProfile.WriteJournal( gameController.journal, GameRole.Sniper, gadgetData, 1 );
	}
	
	protected override void OnGadgetDeactivated(int index) {
		GadgetSlot slot = gadgetWheel.slots[ index ];
		if (!string.IsNullOrEmpty(slot.tag)) {
			switch (slot.tag) {
			case "callout":
				// Turn off all special showoffs. 
				for (int i = 0; i < Thief.thieves.Count; ++i) {
					Thief.thieves[i].calloutDetected = false;
				}
				break;
			case "thermal":
				sniperUI.ShowThermal(false);
				break;				
			}
		}
	}	
	
	#endregion
}
