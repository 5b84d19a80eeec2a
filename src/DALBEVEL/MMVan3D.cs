/*
 * Runs the 3D van scene around matchmaking: the seated thieves, the driver, the bag thrown into
 * the van, the rolling background and the end-of-round lineup. Start waits for the core, caches a
 * renderer, head bone and property block for each thief slot and for the driver, then subscribes
 * to seating changes and director events. Seat additions and removals dress or hide the lobby
 * thieves, while OnNoteableEvent steps the scene through reset, departure, driving and end of
 * round. Masks are built at runtime from asynchronously loaded assets and parented under a head
 * bone, and timed steps are chained through Invoke, coroutines and SendMessage audio cues.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Brameren;
using DALBEVEL;

namespace DALBEVEL {
	public class MMVan3D : MonoBehaviour
	{
		/// <summary>
		/// Animator parameter names are hashed once here, so the many SetBool calls below skip a
		/// string lookup on each call.
		/// </summary>
		static readonly int DriveParam = Animator.StringToHash("DriveToggle");
		static readonly int VanDrivingParam = Animator.StringToHash("Driving");
		static readonly int YouParam = Animator.StringToHash("You");
		static readonly int EORParam = Animator.StringToHash("EOR");
		static readonly int WonParam = Animator.StringToHash("Won");
		static readonly int LookAtBagParam = Animator.StringToHash("LookAtBag");
		static readonly int ThrowBagParam = Animator.StringToHash("Throw");
		static readonly int ShakeParam = Animator.StringToHash("shake");
		/// <summary>
		/// Resolved to a shader property ID in Start; the body shader reads its z component as
		/// "hide the head" (1) or "show the head" (0).
		/// </summary>
		const string ConcealmentMaskParam = "_ConcealmentMask";
		const string MaskAttachBoneName = "Head";
		const string PoliceDriverMaskID = "mask_131";

		public GameObject[] _thieves;
		public GameObject _driver;
		public GameObject[] _endOfRoundThieves;
		public GameObject _bagRoot;
		public Animator _bagAnimator;
		public UISpotEffect _bagSlideAudio;
		public GameObject _rollingBackgroundRoot;
		/// <summary>
		/// Seconds between picking a difficulty and DriverLookAhead running.
		/// </summary>
		public float _driverLookAheadDelay = .8f;//800ms DriveSequence
		public float _vanAnimationDelay = 1f;//1s Sniper wakeup anim
		public float _vanCruisingDelay = 1f;//1s Sequence cruising anim starts, also used by Roller code
		public Animator _leftRoller;
		public Animator _rightRoller;
		public string _bagSlideAnimState = "bag_thrown_in_van";
		public float _rollerDelay = .7f;

		Animator _vanAnimator;
		Animator _junkAnimator;
		public GameObject _thiefVanInterior;
		public GameObject _floorDebris;
		public GameObject _policeVanInterior;

		Transform[] _maskAttachments;
		Transform[] _eorMaskAttachments;
		Renderer[] _renderers;
		Renderer[] _eorRenderers;
		MaterialPropertyBlock[] _properties;
		MaterialPropertyBlock[] _eorProperties;

		Transform _driverMaskAttachment;
		Renderer _driverRenderer;
		MaterialPropertyBlock _driverProperties;
		Animator _driverAnimator;

		bool _difficultySelected;
		int _idConcealmentMask;
		bool _policeDriver;
		SeatingPlan _seating;

		/// <summary>
		/// Debris is optional, so the junk animator stays null without it; ShakeJunk checks for
		/// that.
		/// </summary>
		protected void Awake() {
			_vanAnimator = GetComponent<Animator>();
			if (null != _floorDebris) {
				_junkAnimator = _floorDebris.GetComponent<Animator>();
			}
		}

		/// <summary>
		/// Runs as a coroutine so initialisation waits frame by frame until Core.instance exists
		/// and reports ready; everything below depends on data the core provides.
		/// </summary>
		protected IEnumerator Start() {
			// wait for the core to be ready.
			while (null == Core.instance) {
				yield return null;
			}
			Core core = Core.instance;
			while (!core.ready) {
				yield return null;
			}

			_idConcealmentMask = Shader.PropertyToID(ConcealmentMaskParam);

			InitialiseThieves();
			InitialiseDriver();
			Director dir = Director.instance;
			// Without a director nothing subscribes, so seating and match events never reach this
			// scene.
			if (null != dir) {
				dir.onNoteable += OnNoteableEvent;
				_seating = dir.seating;
			}
			if (_seating != null) {
				_seating.OnPersonaAdded += OnPersonaAdded;
				_seating.OnPersonaRemoved += OnPersonaRemoved;
			}
			yield break;
		}

		/// <summary>
		/// Unsubscribes the same handlers Start added, so the director and seating plan hold no
		/// callbacks into a destroyed object.
		/// </summary>
		protected void OnDestroy() {
			if (_seating != null) {
				_seating.OnPersonaAdded -= OnPersonaAdded;
				_seating.OnPersonaRemoved -= OnPersonaRemoved;
			}
			Director dir = Director.instance;
			if (null != dir) {
				dir.onNoteable -= OnNoteableEvent;
			}
		}

		/// <summary>
		/// Slot i of the lobby arrays and slot i of the end-of-round arrays belong to the same
		/// thief, so _endOfRoundThieves must have at least as many entries as _thieves. Lobby
		/// thieves start hidden until a persona is seated.
		/// </summary>
		void InitialiseThieves() {
			int _num = _thieves.Length;
			_renderers = new Renderer[_num];
			_eorRenderers = new Renderer[_num];
			_properties = new MaterialPropertyBlock[_num];
			_eorProperties = new MaterialPropertyBlock[_num];
			_maskAttachments = new Transform[_num];
			_eorMaskAttachments = new Transform[_num];
			for (int i = 0; i < _num; ++i) {
				Transform xSceneEntry = _thieves[i].transform;
				_renderers[i] = FindThiefRenderer(xSceneEntry);
				_properties[i] = new MaterialPropertyBlock();
				_maskAttachments[i] = FindMaskAttachment(xSceneEntry);
				Transform xEOREntry = _endOfRoundThieves[i].transform;
				_eorRenderers[i] = FindThiefRenderer(xEOREntry);
				_eorMaskAttachments[i] = FindMaskAttachment(xEOREntry);
				_eorProperties[i] = new MaterialPropertyBlock();
				_thieves[i].SetActive(false);
			}
		}

		void InitialiseDriver() {
			_driverRenderer = FindThiefRenderer(_driver.transform);
			_driverProperties = new MaterialPropertyBlock();
			_driverMaskAttachment = FindMaskAttachment(_driver.transform);
			_driverAnimator = _driver.GetComponent<Animator>();
		}

		void ResetDriver() {
			_policeDriver = false;
			StartCoroutine(DressDriver());
		}

		/// <summary>
		/// Depth-first search for a child named by MaskAttachBoneName; the root's own name is not
		/// checked. Each level first tries its direct children by name, then recurses into children
		/// in order, and returns the first match or null.
		/// </summary>
		Transform FindMaskAttachment(Transform root) {
			Transform xResult = root.FindChild(MaskAttachBoneName);
			if (null == xResult) {
				int childCount = root.childCount;
				for (int i = 0; i < childCount; ++i) {
					xResult = FindMaskAttachment(root.GetChild(i));
					if (null != xResult) {
						break;
					}
				}
			}
			return xResult;
		}

		/// <summary>
		/// Depth-first search that checks the root itself first, then each child in order,
		/// returning the first Renderer found or null.
		/// </summary>
		Renderer FindThiefRenderer(Transform root) {
			Renderer xResult = root.GetComponent<Renderer>();
			if (null == xResult) {
				int childCount = root.childCount;
				for (int i = 0; i < childCount; ++i) {
					xResult = FindThiefRenderer(root.GetChild(i));
					if (null != xResult) {
						break;
					}
				}
			}
			return xResult;
		}

		/// <summary>
		/// Uses the same dressing coroutine as ShowThief, with the end-of-round arrays; the player
		/// is passed so the win state can be read.
		/// </summary>
		void ShowEORThief(GamePlayer player, int index, bool you) {
			StartCoroutine(DressThief(player.persona, player, index, you, _endOfRoundThieves, _eorMaskAttachments, _eorRenderers, _eorProperties, true));
		}

		void ShowThief(MatchPersona persona, int index, bool you) {
			StartCoroutine(DressThief(persona, null, index, you, _thieves, _maskAttachments, _renderers, _properties, false));
		}

		/// <summary>
		/// Object.Destroy is deferred to the end of the frame, so the children stay in place and
		/// the forward loop over the cached count still reaches each one.
		/// </summary>
		void ResetThieves() {
			int count = _thieves.Length;
			for (int i = 0; i < count; ++i) {
				Transform mask = _maskAttachments[i];
				int c = mask.childCount;
				for (int j = 0; j < c; ++j) {
					GameObject.Destroy(mask.GetChild(j).gameObject);
				}
				_thieves[i].SetActive(false);
			}
		}

		/// <summary>
		/// Rebuilds a persona from each party member's string dictionary and forces the thief role.
		/// Members the seating plan has not placed (FindHumanSeat returns -1) are skipped.
		/// </summary>
		void RefreshPartySeating() {
			Party party = (null == PlayerProfile.instance) ? null : PlayerProfile.instance.Party;
			if (party != null && party.inParty) {
				Dictionary<string, Dictionary<string, string>> members = PlayerProfile.instance.Party.Members;
				foreach (var member in members) {
					string publicID = member.Key;
					MatchPersona persona = new MatchPersona();
					persona.Read(member.Value);
					persona.role = GameRole.Thief;
					int seat = _seating.FindHumanSeat(publicID);
					if (seat != -1) {
						OnPersonaAdded(persona, seat);
					}
				}
			}
		}

		/// <summary>
		/// A police driver always gets the fixed police mask. Otherwise random masks are drawn,
		/// seeded from the frame count, until one is marked wearable by bots.
		/// </summary>
		IEnumerator DressDriver() {
			Constants.ThiefMask mask = null;
			if (_policeDriver) {
				mask = Constants.FindMask(PoliceDriverMaskID);
			} else {
				int seed = Time.frameCount;
				bool selected = false;
				while (!selected) {
					mask = Constants.ChooseRandomMask(ref seed);
					selected = mask.botWearable;
				}
			}
			if (null != mask) {
				// The load is asynchronous, so the coroutine resumes on a later frame, and nothing
				// changes if the asset is missing or not a MaskAsset.
				ResourceRequest request = Resources.LoadAsync(mask.asset);
				yield return request;
				MaskAsset asset = request.asset as MaskAsset;
				if (null != asset) {
					GameObject maskInstance = new GameObject(mask.productID);
					MeshFilter filter = maskInstance.AddComponent<MeshFilter>();
					MeshRenderer render = maskInstance.AddComponent<MeshRenderer>();

					filter.mesh = asset._mesh;
					// Copies the base material so that setting the texture does not change the
					// shared asset material.
					Material material = new Material(asset._baseMaterial);
					material.mainTexture = asset._texture;

					render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					render.useLightProbes = true;
					render.material = material;

					Transform txParent = _driverMaskAttachment;
					// Old driver masks are removed only once the new one is ready, so the driver
					// never wears two masks and is not left bare while the load is pending.
					for (int i = txParent.childCount - 1; i >= 0; --i) {
						GameObject.Destroy(txParent.GetChild(i).gameObject);
					}

					maskInstance.transform.SetParent(txParent, false);
					// The mask goes on the head bone's layer so the same cameras and culling see
					// it.
					maskInstance.layer = txParent.gameObject.layer;

					Vector3 concealmentMask = Vector3.zero;
					concealmentMask.z = asset._showHead ? 0 : 1;
					// A property block sets the head-hiding flag on this renderer alone, without
					// making a new material.
					_driverProperties.SetVector(_idConcealmentMask, concealmentMask);
					_driverRenderer.SetPropertyBlock(_driverProperties);
				}
			}
		}

		void PlayNextDriverAnimation(bool drive) {
			_driverAnimator.SetBool(DriveParam, drive);
		}

		/// <summary>
		/// Unlike DressDriver, this does not clear old masks under the bone; ResetThieves,
		/// OnPersonaRemoved and ShowEOR(false) do that. The thief is shown even if the mask is
		/// unknown or fails to load.
		/// </summary>
		IEnumerator DressThief(MatchPersona persona, GamePlayer player, int index, bool you,
			GameObject[] thievesCollection, Transform[] masks, Renderer[] bodyRenderers, MaterialPropertyBlock[] properties,
			bool eor) {
			Constants.ThiefMask mask = Constants.FindMask(persona.maskID);
			if (null != mask) {
				ResourceRequest request = Resources.LoadAsync(mask.asset);
				yield return request;
				MaskAsset asset = request.asset as MaskAsset;
				if (null != asset) {
					Vector3 concealmentMask = Vector3.zero;
					concealmentMask.z = asset._showHead ? 0 : 1;
					properties[index].SetVector(_idConcealmentMask, concealmentMask);
					bodyRenderers[index].SetPropertyBlock(properties[index]);

					GameObject maskInstance = new GameObject(mask.productID);
					MeshFilter filter = maskInstance.AddComponent<MeshFilter>();
					MeshRenderer render = maskInstance.AddComponent<MeshRenderer>();

					filter.mesh = asset._mesh;
					Material material = new Material(asset._baseMaterial);
					material.mainTexture = asset._texture;

					render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					render.useLightProbes = true;
					render.material = material;

					maskInstance.transform.SetParent(masks[index], false);
					maskInstance.layer = masks[index].gameObject.layer;
				}
			}

			// Only end-of-round figures with a known player who escaped play the won state.
			bool won = eor && player != null && player.endState == GamePlayerEndState.Escaped;
			DoShowThief(index, you, thievesCollection, eor, won);
		}

		/// <summary>
		/// The local player's thief plays Driving only at end of round; every other thief always
		/// does. The first lobby thief shown while the bag is still hidden looks at it and triggers
		/// the throw, and later thieves skip this because the bag is then active.
		/// </summary>
		void DoShowThief(int index, bool you, GameObject[] thievesCollection, bool eor, bool won) {
			thievesCollection[index].SetActive(true);
			Animator animator = thievesCollection[index].GetComponent<Animator>();
			animator.SetBool(YouParam, you);
			animator.SetBool(VanDrivingParam, you ? eor : true);
			animator.SetBool(EORParam, eor);
			animator.SetBool(WonParam, won);
			if (!eor && null != _bagRoot && !_bagRoot.activeSelf) {
				animator.SetTrigger(LookAtBagParam);
				_bagRoot.SetActive(true);
				if (null != _bagAnimator) {
					_bagAnimator.SetBool(ThrowBagParam, true);
				}
			}
		}

		/// <summary>
		/// Jumps the slide animation to its last frame (normalized time 1) with the slide audio
		/// off, so the sniper sees the bag already lying in the van.
		/// </summary>
		void PlaceBagForSniperView() {
			_bagRoot.SetActive(true);
			_bagSlideAudio.enabled = false;
			_bagAnimator.Play(_bagSlideAnimState, -1, 1f);
		}

		void OnPersonaRemoved(int seat) {
			Transform maskAttachment = _maskAttachments[seat];
			int cMask = maskAttachment.childCount;
			for (int i2 = 0; i2 < cMask; ++i2) {
				Destroy(maskAttachment.GetChild(i2).gameObject);
			}
			_thieves[seat].SetActive(false);
		}

		void OnPersonaAdded(MatchPersona persona, int seatingIndex) {
			if (persona.role == GameRole.Thief) {
				// The thief counts as the local player only if the public IDs match and it is not
				// an AI.
				bool you = (persona.publicID == PlayerProfile.instance.publicID) && !persona.ai;
				ShowThief(persona, seatingIndex, you);
			}
		}

		/// <summary>
		/// Thief interior and floor debris show for thieves; the police interior shows otherwise.
		/// Each interior is moved back to its parent's origin.
		/// </summary>
		void PrepareVanInterior(bool forThieves) {
			if (null != _thiefVanInterior) {
				_thiefVanInterior.transform.localPosition = Vector3.zero;
				_thiefVanInterior.SetActive(forThieves);
			}
			if (null != _policeVanInterior) {
				_policeVanInterior.transform.localPosition = Vector3.zero;
				_policeVanInterior.SetActive(!forThieves);
			}
			if (null != _floorDebris) {
				_floorDebris.SetActive(forThieves);
			}
		}

		void ShakeJunk(bool shake) {
			if (null != _floorDebris) {
				// Only runs when the debris is visible in the hierarchy, so hidden debris never
				// gets a shake bool set.
				if (_floorDebris.activeInHierarchy && null != _junkAnimator) {
					_junkAnimator.SetBool(ShakeParam, shake);
				}
			}
		}

		void OnNoteableEvent(Noteable noteable) {
			switch (noteable) {
				// Both ready events reset the scene for a new lobby: end-of-round figures hidden,
				// lobby thieves cleared, a new random driver mask, party members re-seated and all
				// driving states off.
				case Noteable.ThiefReady:
				case Noteable.SniperReady:
				{
					ShowEOR(false);
					ResetThieves();
					ResetDriver();
					RefreshPartySeating();

					_difficultySelected = false;
					_vanAnimator.SetBool(VanDrivingParam, false);
					ShakeJunk(false);
					PlayNextDriverAnimation(false);

					if(Matchmaking.matchRole == GameRole.Thief)
						SendMessage("CueInWithName", "idle");
					break;
				}
				case Noteable.ExitVan:
				{
					SendMessage("CueOutWithName", "*");
					// Once a difficulty is chosen, leaving the van cancels matchmaking as well.
					if (!_difficultySelected) {
						PlayNextDriverAnimation(false);
					} else {
						Core.instance._matchmaking.Cancel();
					}
					_driverAnimator.SetBool(DriveParam, false);
					_vanAnimator.SetBool(VanDrivingParam, false);
					ShakeJunk(false);
					break;
				}
				case Noteable.SelectEasyMatch:
				case Noteable.SelectMediumMatch:
				case Noteable.SelectHardMatch:
				{
					_difficultySelected = true;
					Invoke("DriverLookAhead", _driverLookAheadDelay);
					break;
				}
				case Noteable.AcceptPlayRound:
				{
					SendMessage("CueOutWithName", "*");
					break;
				}
				case Noteable.SniperInPosition:
				{
					SendMessage("CueInWithName", "idle");
					if(null != _rollingBackgroundRoot) {
						_rollingBackgroundRoot.SetActive(true);
					}
					SetVanDriving();
					PlaceBagForSniperView();
					break;
				}
				case Noteable.PlayedThiefRound:
				case Noteable.PlayedSniperRound:
				{
					GamePlayer player = GamePlayer.FindLocalPlayer();
					// The quiet cruise plays when the local player escaped or is not found; a
					// siren plays otherwise.
					if (player == null || player.endState == GamePlayerEndState.Escaped) {
						SendMessage("CueInWithName", "cruise_quiet");
					} else {
						SendMessage("CueInWithName", "cruise_siren");
					}
					_driverAnimator.SetBool(DriveParam, true);
					_vanAnimator.SetBool(VanDrivingParam, true);
					ShakeJunk(true);
					ShowEOR(true);
					break;
				}
				case Noteable.ExitEOR:
				{
					SendMessage("CueOutWithName", "*");
					_driverAnimator.SetBool(DriveParam, false);
					_vanAnimator.SetBool(VanDrivingParam, false);
					ShakeJunk(false);
					ShowEOR(false);
					break;
				}
			}
		}

		/// <summary>
		/// Thieves get frozen rollers and a moving background, and SetVanDriving follows after
		/// _vanAnimationDelay; other roles hide the background.
		/// </summary>
		protected void DriverLookAhead() {
			PlayNextDriverAnimation(true);

			if(Matchmaking.matchRole == GameRole.Thief) {
				_leftRoller.speed = 0;
				_rightRoller.speed = 0;
				Invoke("SetVanDriving", _vanAnimationDelay);

				if(null != _rollingBackgroundRoot) {
					_rollingBackgroundRoot.SetActive(true);
				}
			}
			else if(null != _rollingBackgroundRoot) {
				_rollingBackgroundRoot.SetActive(false);
			}
		}

		/* Invoked - Called by DriverLookAhead */
		protected void SetVanDriving() {
			if (Matchmaking.matchRole == GameRole.Thief) {
				SendMessage("CueInWithName", "start");
				StartCoroutine(AccelerateRollers());
			} else {
				_leftRoller.speed = 1;
				_rightRoller.speed = 1;
			}
			_vanAnimator.SetBool(VanDrivingParam, true);
			ShakeJunk(true);

			int count = _thieves.Length;
			for (int i = 0; i < count; ++i) {
				if ((_thieves[i] != null) && _thieves[i].activeSelf) {
					_thieves[i].GetComponent<Animator>().SetBool(VanDrivingParam, true);
				}
			}
			Invoke("SetVanCruising", _vanCruisingDelay);
		}

		/// <summary>
		/// Waits _rollerDelay, then ramps roller speed over _vanCruisingDelay seconds. With the
		/// defaults, full speed comes 1.7 s after the call, while the cruise cue fires at 1 s.
		/// Speed is set to exactly 1 at the end because the last frame's timer can overshoot, and
		/// with a delay of zero or less the ramp is skipped.
		/// </summary>
		IEnumerator AccelerateRollers() {
			_leftRoller.speed = 0;
			_rightRoller.speed = 0;
			yield return new WaitForSeconds(_rollerDelay);
			float timer = 0;
			while (timer < _vanCruisingDelay) {
				timer += Time.deltaTime;
				//using a quintic ease out function
				float speed = Easing.QuinticEaseOut(timer, _vanCruisingDelay, 0, 1);
				_leftRoller.speed = speed;
				_rightRoller.speed = speed;
				yield return null;
			}
			_leftRoller.speed = 1;
			_rightRoller.speed = 1;
		}

		protected void SetVanCruising() {
			SendMessage("CueInWithName", "cruise");
		}

		void ShowEORThieves() {
			List<GamePlayer> players = GamePlayer.players;
			if (players == null) {
				ShowEOR(false);
				return;
			}

			GamePlayer localPlayer = GamePlayer.FindLocalPlayer();
			// Reunite is true when the local player is a thief who escaped. It picks the thief
			// interior and a non-police driver; otherwise the van shows the police interior and
			// police driver.
			bool reunite = (localPlayer != null) && (localPlayer.isThief) && (GamePlayerEndState.Escaped == localPlayer.endState);
			PrepareVanInterior(reunite);
			_policeDriver = !reunite;
			StartCoroutine(DressDriver());

			int i = 0;
			int index = GamePlayer.FindLocalPlayerIndex();
			int count = players.Count;
			for (int q = 0; q < count; ++q) {
				// Players are visited in a rotated order starting at the local player's index, so
				// the local thief, if any, comes first.
				GamePlayer player = players[(q + index) % count];
				if (player.isThief) {
					// Each thief gets the next slot, even thieves that are not shown: i=1 gives 1,
					// i=2 gives 0, i=3 gives -1&3=3, i=4 gives -2&3=2.
					int j = (2 - (++i)) & 3;
					// On a reunion only escaped thieves appear; otherwise only those who did not
					// escape do.
					if (reunite == (player.endState == GamePlayerEndState.Escaped)) {
						ShowEORThief(player, j, player.isYou);
					}
				}
			}
		}

		void ShowEOR(bool show) {
			if (show) {
				ShowEORThieves();
			} else {
				// Hiding restores the thief interior and destroys every end-of-round mask, so the
				// next ShowEOR(true) starts with bare heads.
				PrepareVanInterior(true);
				int count = _endOfRoundThieves.Length;
				for (int i = 0; i < count; ++i) {
					_endOfRoundThieves[i].SetActive(show);
				}
				for (int i = 0; i < _eorMaskAttachments.Length; ++i) {
					Transform eorMask = _eorMaskAttachments[i];
					for (int j = eorMask.childCount - 1; j >= 0; --j) {
						GameObject.Destroy(eorMask.GetChild(j).gameObject);
					}
				}
			}
		}
	}
}
