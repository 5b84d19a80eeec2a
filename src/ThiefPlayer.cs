using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using Brameren;

/// <summary>
/// The controls of the thief played on this device. A tap picks the nearest marker on screen: a
/// cover marker sends the thief there, an armed pickup is picked up, a trap in reach is defused; a
/// drag looks around. While in cover the thief's next (and previous) covers are marked. Hits
/// shake the HUD.
/// </summary>
public class ThiefPlayer : ThiefController, Touchable
{
	const float kTapSlop = 0.03f;   // screen heights a finger may move and still tap
	const float kTapRadius = 0.12f; // screen heights from a marker that a tap still picks it

	internal ThiefCamera thiefCamera;

	/// <summary>
	/// How far the player dragged this frame, in screen fractions; the thief camera turns by it.
	/// </summary>
	internal Vector2 frameAimDelta;

	internal bool isLoading = true;

	private TouchState _touchState;
	private int _touchFinger = -1;
	private Vector2 _touchStart;
	private Vector2 _touchLast;
	private bool _dragging;

	private float _shakeTimer;
	private bool _detectingTraps;
	private bool _destinationShown;

	private readonly List<CoverMarker> _markers = new List<CoverMarker>();
	private readonly List<CoverPoint> _points = new List<CoverPoint>();
	private CoverPoint _markedCover;

	internal Camera viewCamera
	{
		get
		{
			GameController gc = gameController;
			return (gc != null && gc.gameCamera != null) ? gc.gameCamera.mainCamera : null;
		}
	}

	internal bool fadeInProgress { get { return thiefCamera != null && thiefCamera.fadeInProgress; } }

	internal bool canUseGadgets
	{
		get
		{
			return thief != null && thief.inGame && gameController.state == GameState.Play && prepGadget == -1 && !thief.isUsingGadget
				&& thief.knockoutState == Thief.KNOCKOUT_NONE && !thief.isFrozen && !thief.gadgetWheel.disabled;
		}
	}

	protected new IEnumerator Start()
	{
		base.Start();
		_touchState = new TouchState();

		GameObject prefab = GameController.assets.thiefCameraPrefab;
		if (prefab != null)
		{
			GameObject o = (GameObject)Instantiate(prefab);
			thiefCamera = o.GetComponent<ThiefCamera>();
			if (thiefCamera != null)
			{
				thiefCamera.player = this;
			}
		}

		// The HUD scene comes in inactive; the thief is ready once it is up.
		Scene hudScene = SceneManager.GetSceneByName("hud_thief");
		while (!hudScene.isLoaded)
		{
			yield return null;
		}
		GameObject[] roots = hudScene.GetRootGameObjects();
		for (int i = 0; i < roots.Length; i++)
		{
			roots[i].SetActive(true);
		}
		// The HUD's gadget buttons show the thief's gadget slots, in order, as the sniper's HUD does.
		GadgetBtn[] buttons = DALBEVEL.ThiefHUD.instance != null ? DALBEVEL.ThiefHUD.instance.gameObject.GetComponentsInChildren<GadgetBtn>(true) : new GadgetBtn[0];
		for (int i = 0; i < buttons.Length && i < thief.gadgetWheel.slots.Length; i++)
		{
			buttons[i].SetUpButton(thief.gadgetWheel.slots[i], false, i, GameController.assets.gadgetSpriteBank);
		}
		isLoading = false;
	}

	protected new void Update()
	{
		frameAimDelta = Vector2.zero;
		if (_touchState != null)
		{
			TouchController.UpdateTouches(this, _touchState);
		}

		base.Update();

		if (_shakeTimer > 0f && (_shakeTimer -= Time.deltaTime) <= 0f)
		{
			SharedShake.amplitude = 0f;
		}

		if (thief == null)
		{
			return;
		}
		UpdateCoverMarkers();
		UpdateTrapIcons();
	}

	protected void OnDestroy()
	{
		HideCoverMarkers();
	}

	#region Touch

	public void HandleTouch(TouchState state, int index)
	{
		TouchInfo t = state.current[index];
		HandleTouch(t.fingerId, t.phase, t.position);
	}

	public void HandleTouch(int fingerId, TouchPhase phase, Vector2 position)
	{
		float unit = Mathf.Max(1, Screen.height);
		switch (phase)
		{
		case TouchPhase.Began:
			if (_touchFinger < 0)
			{
				_touchFinger = fingerId;
				_touchStart = position;
				_touchLast = position;
				_dragging = false;
			}
			break;

		case TouchPhase.Moved:
		case TouchPhase.Stationary:
			if (fingerId == _touchFinger)
			{
				Vector2 delta = position - _touchLast;
				_touchLast = position;
				frameAimDelta += new Vector2(delta.x / Mathf.Max(1, Screen.width), delta.y / unit);
				if ((position - _touchStart).magnitude / unit > kTapSlop)
				{
					_dragging = true;
				}
			}
			break;

		default:
			if (fingerId == _touchFinger)
			{
				if (phase == TouchPhase.Ended && !_dragging && (position - _touchStart).magnitude / unit <= kTapSlop)
				{
					Tap(position);
				}
				_touchFinger = -1;
				_dragging = false;
			}
			break;
		}
	}

	public void CancelTouches()
	{
		_touchFinger = -1;
		_dragging = false;
		if (_touchState != null)
		{
			_touchState.mask = 0;
		}
	}

	/// <summary>
	/// Acts on whatever marked thing lies nearest the tap on screen, if any is close enough.
	/// </summary>
	private void Tap(Vector2 position)
	{
		Camera cam = viewCamera;
		if (cam == null || !thief.inGame || gameController.state != GameState.Play)
		{
			return;
		}

		float best = kTapRadius * Screen.height;
		best *= best;
		CoverMarker bestMarker = null;
		Pickup bestPickup = null;
		SniperTrap bestTrap = null;

		for (int i = 0; i < _markers.Count; i++)
		{
			if (_markers[i].shown && Closer(cam, _markers[i].transform.position, position, ref best))
			{
				bestMarker = _markers[i];
			}
		}
		List<Pickup> pickups = SignalGrid.List<Pickup>();
		for (int i = 0; i < pickups.Count; i++)
		{
			PickupTriggerMarker m = pickups[i].marker;
			if (m != null && m.armed && Closer(cam, pickups[i].transform.position, position, ref best))
			{
				bestMarker = null;
				bestPickup = pickups[i];
			}
		}
		List<SniperTrap> traps = SignalGrid.List<SniperTrap>();
		for (int i = 0; i < traps.Count; i++)
		{
			if (traps[i].ShowingDefuse() && Closer(cam, traps[i].transform.position, position, ref best))
			{
				bestMarker = null;
				bestPickup = null;
				bestTrap = traps[i];
			}
		}

		if (bestTrap != null)
		{
			bestTrap.Defuse();
			bestTrap.HideIcons();
		}
		else if (bestPickup != null)
		{
			bestPickup.marker.Trigger();
		}
		else if (bestMarker != null && prepGadget == -1)
		{
			TravelTo(bestMarker.coverPoint);
			gameController.ShowDestinationMarker(bestMarker.coverPoint.transform.position);
			_destinationShown = true;
		}
	}

	private static bool Closer(Camera cam, Vector3 world, Vector2 tap, ref float best)
	{
		Vector3 s = cam.WorldToScreenPoint(world);
		if (s.z < 0f)
		{
			return false;
		}
		float d = (new Vector2(s.x, s.y) - tap).sqrMagnitude;
		if (d < best)
		{
			best = d;
			return true;
		}
		return false;
	}

	#endregion

	#region Markers

	/// <summary>
	/// Marks the covers the thief can run to (and back to) while it waits in cover.
	/// </summary>
	private void UpdateCoverMarkers()
	{
		bool want = inCover && thief.inGame && gameController.state == GameState.Play && coverPoint != null
			&& coverPoint.type != CoverType.FinalDestination && thief.knockoutState == Thief.KNOCKOUT_NONE;
		if (!want)
		{
			if (_markedCover != null)
			{
				HideCoverMarkers();
			}
			return;
		}
		if (_markedCover == coverPoint)
		{
			return;
		}

		HideCoverMarkers();
		_markedCover = coverPoint;
		CoverMarker prefab = GameController.assets.coverMarkerPrefab;
		if (prefab == null)
		{
			return;
		}

		_points.Clear();
		coverPoint.GetNextCoverPoints(_points);
		int forward = _points.Count;
		coverPoint.GetPreviousCoverPoints(_points);
		for (int i = 0; i < _points.Count; i++)
		{
			CoverPoint cp = _points[i];
			CoverMarker m = ObjectPoolAux.InstantiatePooled<CoverMarker>(gameController, prefab);
			m.SetUp(cp, Vector3.Distance(coverPoint.transform.position, cp.transform.position), i < forward);
			m.Show(true);
			_markers.Add(m);
		}
	}

	private void HideCoverMarkers()
	{
		_markedCover = null;
		for (int i = 0; i < _markers.Count; i++)
		{
			if (_markers[i] != null)
			{
				_markers[i].Show(false);
				if (gameController != null)
				{
					ObjectPoolAux.DestroyPooled(gameController, _markers[i]);
				}
			}
		}
		_markers.Clear();
	}

	public override void Arrived()
	{
		base.Arrived();
		if (_destinationShown)
		{
			_destinationShown = false;
			gameController.HideDestinationMarker();
		}
	}

	/// <summary>
	/// While a trap detector runs every trap is shown; traps the thief can reach and still defuse
	/// show the defuse icon.
	/// </summary>
	private void UpdateTrapIcons()
	{
		bool detect = gadgetDefuseRange > 0f;
		if (detect != _detectingTraps)
		{
			_detectingTraps = detect;
			SniperTrap.ShowTraps(detect);
		}

		float range = Mathf.Max(GameController.parameters.trapDefuseRange, gadgetDefuseRange);
		List<SniperTrap> traps = SignalGrid.List<SniperTrap>();
		for (int i = 0; i < traps.Count; i++)
		{
			SniperTrap t = traps[i];
			bool reach = thief.inGame && t.isActive && t.canDefuse && (t.transform.position - thief.transform.position).magnitude <= range;
			if (reach != t.ShowingDefuse())
			{
				t.ShowDefuse(reach);
			}
		}
	}

	#endregion

	#region Hits

	private void Shake(float duration)
	{
		SharedShake.amplitude = GameController.parameters.thiefHUDShakeAmplitude;
		_shakeTimer = Mathf.Max(_shakeTimer, duration);
		gameController.Vibrate(Mathf.RoundToInt(duration * 1000f));
	}

	public override void Died(bool headshot)
	{
		base.Died(headshot);
		HideCoverMarkers();
		Shake(GameController.parameters.thiefHUDDiedShakeDuration);
	}

	public override void KnockedOut()
	{
		base.KnockedOut();
		Shake(GameController.parameters.thiefHUDKnockedOutShakeDuration);
	}

	public override void BagHit()
	{
		base.BagHit();
		Shake(GameController.parameters.thiefHUDBagHitShakeDuration);
	}

	public override void GadgetHit(int damage)
	{
		base.GadgetHit(damage);
		Shake(GameController.parameters.thiefHUDGadgetHitShakeDuration);
	}

	public override void OnGameOver(bool inRoom)
	{
		base.OnGameOver(inRoom);
		HideCoverMarkers();
		CancelTouches();
		_shakeTimer = 0f;
		SharedShake.amplitude = 0f;
	}

	#endregion
}
