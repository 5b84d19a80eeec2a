/*
 * Runs the front-end menu flow. It starts services and game data, loads the core scene and
 * preloads menu scenes in the background. It then moves between flow states by loading or
 * reactivating additive UI scenes and handing each screen its listener, fader and ad service.
 * Every transition goes through RequestChangeFeState, which chooses between entering an overlay,
 * returning from an overlay and a full scene change; ChangeState records forward moves on a back
 * stack that GoBack pops. Camera cuts and fades go with state changes, and Noteable events from
 * screens are routed through OnEvent and passed on to onNoteable. It also keeps a connection-error
 * modal in step with the server messenger, serves rewarded ads from DDNA engagements, and turns
 * single-finger touches into down, drag and up calls on Touchable colliders.
 */
using Brameren;
using Ads;
using UnityEngine;
using UnityEngine.UI;
using Torrorex;
using DeltaDNAAds;
using DeltaDNA;

using Debug = Brameren.Debug;
using SceneManagement = UnityEngine.SceneManagement.SceneManager;
using System.Collections.Generic;


namespace DALBEVEL
{
  /// <summary>
  /// Only one instance is expected. Awake stores the first one in instance and logs an error for
  /// any later one, but that later one keeps running.
  /// </summary>
  public class Director : MonoBehaviour, IEventListener, IScreenFader, IAdService,
    global::Touchable
  {
    public const string bootScene = "bank";
    /// <summary>
    /// Loaded additively by LoadDependencies. Start waits for that load and then for Core.instance
    /// to be ready before it uses Core.
    /// </summary>
    private const string _coreScene = "fecore";

    private const float DefaultFadeSpeed = 1f;
    /// <summary>
    /// Given to screens that must not reach the real ad service: screens still being entered and
    /// screens being retired. Its TryCreateAd always reports not ready.
    /// </summary>
    private IAdService _noAdService = new NoAds();
    /// <summary>
    /// Listener for a screen that has been entered but is not yet fully connected. It keeps only
    /// the last Noteable it receives, and EnterMenuScene and EnterOverlayMenu replay that event
    /// through OnEvent once the screen is wired to this Director.
    /// </summary>
    private EventTooEarly _tooEarly = new EventTooEarly();
    /// <summary>
    /// Listener for outgoing screens, so events they raise while dismissing are dropped instead of
    /// starting new transitions.
    /// </summary>
    private IEventListener _tooLate = new EventTooLate();

    public static Director instance { get; private set; }
    /// <summary>
    /// Static and created only once in Awake on a DontDestroyOnLoad object, so it outlives scene
    /// loads and later Director instances reuse it.
    /// </summary>
    internal static Torrorex.Logger _logger;

    public GameObject _servicesPrefab;
    public GameObject _gameDataPrefab;
    public Definition _feDefinition;

    public Cameraman _videoMain;
    public CompositingCamera _compositing;

    public VaultThief _vaultThief;
    public GachaBriefcase _gachaBriefcase;

    /// <summary>
    /// The last event definition seen by the periodic check in Update. Comparing ids against it
    /// means EventActive and EventInactive are raised only when the event changes.
    /// </summary>
    public Constants.EventDef currentEvent;

    private TouchState _touches = new TouchState();
    /// <summary>
    /// The Touchable that got touch-down during the current swipe. While it is set, later frames
    /// send drags to it instead of looking for a new target.
    /// </summary>
    private Touchable _lastTouchedDown;

    /// <summary>
    /// Counts down in Update. When it reaches zero, the tuning sync and the event check run, and
    /// the timer is pushed forward again.
    /// </summary>
    private float _inflightReloadTimer;

    /// <summary>
    /// The back stack of flow states. ChangeState pushes the outgoing state when CanSaveToStack
    /// allows it, RequestChangeFeState pushes the underlying state when an overlay opens, and
    /// GoBack pops entries.
    /// </summary>
    private Stack<FlowState> _flowStack = new Stack<FlowState>();
    /// <summary>
    /// The non-overlay screen left active beneath an overlay. ReturnFromOverlay compares against it
    /// to decide whether the return target is the same screen or a different one.
    /// </summary>
    private UiScreen _overlaidScreen;
    /// <summary>
    /// Set by GoBack. The transition coroutines pass it to Dismiss, Invoke and analytics and then
    /// clear it; while it is true, ChangeState does not push onto the back stack.
    /// </summary>
    private bool _wasBackAction;
    /// <summary>
    /// Set through ActivateBackButton, and cleared by ChangeState on every state change.
    /// </summary>
    private bool _screenRequestedBackButton;
    public UiScreen currentScreen { get; private set; }

    /// <summary>
    /// True while EnterMenuScene or EnterOverlayMenu runs. Nav-bar clicks and back actions are
    /// refused during that time.
    /// </summary>
    private bool _inScreenTransition;
    /// <summary>
    /// Set by DoCutToGacha and cleared by the public ReturnFromCut. Together with the camera's
    /// slaved flag it makes up IsInCut.
    /// </summary>
    private bool _inGatchaCut;

    // preload scenes
    private bool _splashPreload;
    /// <summary>
    /// Scenes preloaded additively in the background. A boot into the title screen skips index 0
    /// (see PreloadAll), so Start waits for Length - 1 completions there instead of Length.
    /// isPreloading always compares against the full Length.
    /// </summary>
    private static readonly string[] _preloadScenes = new string[]
      { "end_of_round", "equip_gadgets", "bag_rifle_store", "black_market",
        "mask_collection", "gacha_store", "dev_leaderboards", "enter_vault",
        "rank_season" };

    /// <summary>
    /// The wanted blur state. TransitionToPopupView starts a coroutine only when this changes, and
    /// RetireScreen waits until it is false again.
    /// </summary>
    private bool _showingPopupBlur;
    /// <summary>
    /// Endpoints of the latest cut or snap request. DoCutCameraMove re-checks them after each wait,
    /// so a newer request that overwrote them stops an older coroutine from snapping or moving the
    /// camera.
    /// </summary>
    private CameraData _moveCamFrom;
    private CameraData _moveCamTo;

    /// <summary>
    /// Fallback error canvas, built by UpdateNetworkModal when Core.instance does not exist yet. It
    /// is destroyed once the error condition clears.
    /// </summary>
    internal GameObject earlyNetworkError;
    internal SeatingPlan seating { get; private set; }
    /// <summary>
    /// The current flow state. It is null until the first ChangeState, and FindReferenceCamera and
    /// TriggerCameraMove treat null as the boot case.
    /// </summary>
    public FlowState feState { get; private set; }

    /// <summary>
    /// Receives every Noteable that passes through OnEvent, plus the entry event from Start,
    /// PressedBack, and the event activity changes found in Update.
    /// </summary>
    public System.Action<Noteable> onNoteable;
    private bool _connectedToServer;
		private bool _showingNetworkError;
    /// <summary>
    /// Handle filled by ShowSmallModal and given back by ref to DismissSmallModal.
    /// </summary>
    private int _networkErrorModal;

    /// <summary>
    /// Camera poses used as snap and move targets. FindReferenceCamera, TriggerCutCameraMove and
    /// DoCutToGacha choose among them.
    /// </summary>
    public CameraData _camDataPostTitles;
    public CameraData _camDataOutsideVault;
    public CameraData _camDataInsideVault;
    public CameraData _camDataOfficeView;
    public CameraData _camDataInsideVanStart;
    public CameraData _camDataInsideVanEnd;
    public CameraData _camDataGachaOrigin;
    public CameraData _camDataGachaEnd;
    public CameraData _camDataSniperRoom;

    /// <summary>
    /// Static, so DDNASmartAds.RegisterForAds runs at most once per process even when later
    /// Director instances call InitialiseAds again.
    /// </summary>
    static bool _smartAdsInitialised = false;
    /// <summary>
    /// The ad built by the last TryCreateAd and the tag it was built for. A repeat request with the
    /// same non-empty tag reuses the ad, and ShowRewardedAd takes and clears it.
    /// </summary>
    private string _currentAdTag;
    private RewardedAd _currentAd;

    /// <summary>
    /// Static, so its value lasts across scene loads. SelectBootState reads it to choose the boot
    /// state, and TriggerCameraMove reads it to choose an instant fade. Start passes it to
    /// onNoteable and then resets it to Nothing.
    /// </summary>
    public static Noteable entryEvent = Noteable.Nothing;
    /// <summary>
    /// True while the office view is in use. It changes the default reference camera and keeps the
    /// back button enabled.
    /// </summary>
    private bool _enteredOffice;
    /// <summary>
    /// Set when a round is accepted. From then on, IsBackActionPermitted refuses every back action.
    /// </summary>
    private bool pointOfNoReturn { get; set; }

    /// <summary>
    /// Incremented by each DoPreload once its scene has preloaded and been deactivated. Start polls
    /// it to know when preloading is done.
    /// </summary>
    private int _numPreloaded;

    public delegate void StateChange(FlowState oldState, FlowState newState);

    /// <summary>
    /// Single-finger tracking state for HandleTouch: the world point of the first contact and the
    /// last touch-down, the camera used for the first contact, the finger being followed, the last
    /// raycast hit, and whether a swipe is being tracked.
    /// </summary>
    private Vector2 _initialContactPos;
    private Vector2 _lastContactPos;
    private Cameraman _initialContactCamera;
    private int _fingerId;
    private RaycastHit _hitInfo;
    private bool _trackingSwipe;


    /// <summary>
    /// Runs before Start, so the singleton, frame rate, sleep setting, seating plan and shared
    /// logger exist before any of the coroutines below use them.
    /// </summary>
    protected void Awake()
    {
      if (null == instance)
      {
        instance = this;
      }
      else
      {
        Brameren.Debug.LogError(this, "Too many Director instances");
      }

      Application.targetFrameRate = 30;
      // Multi-touch is turned off; HandleTouch follows only one finger at a time.
      Input.multiTouchEnabled = false;

      Screen.sleepTimeout = SleepTimeout.NeverSleep;

      Watchdog.FindOrCreate();

      seating = new SeatingPlan();

      if (null == _logger)
      {
        var go = new GameObject("@@ Logger");
        DontDestroyOnLoad(go);
        _logger = go.AddComponent<Torrorex.Logger>();
      }
    }

    /// <summary>
    /// Detaches from everything that could call back into a destroyed Director: profile changes, ad
    /// registration events and server messenger events. It also ends the seating plan.
    /// </summary>
    protected void OnDestroy()
    {
      PlayerProfile.profileChangeCallback -= OnPlayerProfileUpdate;

      // The singleton is cleared only if this object owns it, so destroying a duplicate leaves the
      // live instance in place.
      if (this == instance)
      {
        instance = null;
      }

      seating.Terminate();
      UnregisterAdCallbacks();

      UnregisterWithServerMessenger();
    }

    /// <summary>
    /// Boot sequence, run as a coroutine, and the order of its steps matters. Services must be
    /// started and analytics ready before the messenger and ads are wired, and game data must be
    /// ready before Core is used. Core must be ready before seating and nav bars are set up. A
    /// title-screen boot enters its menu at once and preloads afterwards; any other boot preloads
    /// everything first and then enters its target state.
    /// </summary>
    protected System.Collections.IEnumerator Start()
    {
      // Services are created only when none exist, so a Director in a reloaded front-end scene
      // reuses those made by an earlier boot.
      if (null != _servicesPrefab && null == Meta.Instance)
      {
        var services = (GameObject)Instantiate(_servicesPrefab);
        DontDestroyOnLoad(services);
      }

      var fps = Meta.Instance.GetComponent<MeasureFPS>();
      fps.Clear();

      _videoMain.Initialise(true, _feDefinition);
      _compositing.Initialise();

      var bootInto = SelectBootState();

      // The title screen is entered at once, without waiting for dependencies, so it can show
      // while the rest of the boot continues.
      if (bootInto == _feDefinition._titleScreen)
      {
        StartCoroutine(EnterMenuScene(bootInto, null));
      }

      _gachaBriefcase.Banker = _vaultThief;
      _gachaBriefcase.HideApparatus();

      // Started now so the core scene loads while Start waits for services. The coroutine is
      // joined later with yield return.
      var coDependencies = StartCoroutine(LoadDependencies());

      while (!Meta.Instance.Started || !MetaAnalytics.Ready)
      {
        yield return null;
      }

      RegisterWithServerMessenger();

      InitialiseAds();

      if (null != _gameDataPrefab)
      {
        // The first sync result goes to Initialise. When game data had to be created,
        // SyncDirtyTuning is polled once per frame until it returns true, so in that case
        // Initialise always receives true.
        bool sync = Meta.Instance.SyncDirtyTuning();

        if (null == GameData.Instance)
        {
          DontDestroyOnLoad(Instantiate(_gameDataPrefab));

          while (!sync)
          {
            yield return null;
            sync = Meta.Instance.SyncDirtyTuning();
          }
        }

        var gd = GameData.Instance;
        gd.Initialise(sync);

        while (!gd.Ready)
        {
          yield return null;
        }
      }

      var messenger = Meta.Instance.Messenger;
      messenger.onMaintenance += OnServerMaintenance;

      yield return coDependencies;

      var core = Core.instance;

      while (!core.ready)
      {
        yield return null;
      }

      // Core receives this Director as its ad service only after it is ready.
      core.AdService = this;

      seating.Initialise(core._matchmaking);

      // Drops any event _tooEarly caught during boot so it is not replayed later.
      _tooEarly.LastEvent = Noteable.Nothing;

      if (bootInto != _feDefinition._titleScreen)
      {
        // Non-title boot: every scene is preloaded (isBoot false, starting from index 0), and the
        // splash is hidden only after all of them have finished.
        InitialisePreloading(false);
        InitialiseNavBars();

        while (_numPreloaded < _preloadScenes.Length)
        {
          yield return null;
        }

        OnEvent(Noteable.SplashHide);
      }

      if (bootInto != _feDefinition._titleScreen)
      {
        var bootOverride = bootInto;

        // An account that exists but is disabled replaces the boot target with the
        // account-disabled state.
        if (PlayerProfile.initialized && !PlayerProfile.instance.accountEnabled)
        {
          bootOverride = _feDefinition._userAccountDisabled;
        }

        yield return StartCoroutine(EnterMenuScene(bootOverride, null));
      }

      // Listeners learn how the front end was entered (for example after a round) before
      // entryEvent is reset below.
      if (null != onNoteable)
      {
        onNoteable(entryEvent);
      }

      if (bootInto == _feDefinition._titleScreen)
      {
        // Title boot: waits for the SplashVisible event, waits 0.3 seconds more, then preloads
        // every scene except index 0.
        while (!_splashPreload)
        {
          yield return null;
        }

        yield return new UnityEngine.WaitForSeconds(0.3f);

        InitialisePreloading(true);
        InitialiseNavBars();
      }

      // Cleared so that later boot-state choices and camera moves do not act on a round result
      // that has already been handled.
      entryEvent = Noteable.Nothing;

      while (null == PlayerProfile.instance || !PlayerProfile.initialized)
      {
        yield return null;
      }

      PlayerProfile.instance.CheckJournal();

      // The splash stays up until the profile has finished submitting consumed inventory.
      PlayerProfile.instance.SubmitConsumedInventory();
      while (PlayerProfile.instance.consumingInventory)
      {
        yield return null;
      }

      if (bootInto == _feDefinition._titleScreen)
      {
        // Waits for Length - 1 preloads, which matches the one scene PreloadAll skips in boot
        // mode. With the 9 scenes listed above, it waits for 8.
        while (_numPreloaded < _preloadScenes.Length-1)
        {
          yield return null;
        }

        OnEvent(Noteable.SplashHide);
      }

      // Subscribed last, so profile updates reach screens only once the boot has finished.
      PlayerProfile.profileChangeCallback += OnPlayerProfileUpdate;
    }

    /// <summary>
    /// Needs Meta to be started. _connectedToServer is copied from the current state because a
    /// connection made earlier raises no onConnect.
    /// </summary>
    private void RegisterWithServerMessenger()
    {
      var mess = Meta.Instance.Messenger;

      if (null != mess)
      {
        mess.onConnect += OnConnectToServer;
        mess.onDisconnect += OnDisconnectFromServer;

        _connectedToServer = mess.connected;
      }
    }

    /// <summary>
    /// Also removes the onMaintenance handler that Start adds. It checks Meta first because Meta
    /// may already be gone during shutdown.
    /// </summary>
    private void UnregisterWithServerMessenger()
    {
      if (null != Meta.Instance)
      {
        var mess = Meta.Instance.Messenger;

        if (null != mess)
        {
          mess.onConnect -= OnConnectToServer;
          mess.onDisconnect -= OnDisconnectFromServer;
          mess.onMaintenance -= OnServerMaintenance;
        }
      }
    }

    private void OnConnectToServer()
    {
      _connectedToServer = true;
    }

    private void OnDisconnectFromServer()
    {
      _connectedToServer = false;
    }

    /// <summary>
    /// Called every frame. When the error condition is false, it removes whichever error display is
    /// up. When the condition is true and nothing is shown, a screen that asks to back out is
    /// backed out of; otherwise a small modal is shown through Core, or, with no Core yet, a plain
    /// text canvas is built.
    /// </summary>
    private void UpdateNetworkModal()
    {
      var messenger = Meta.Instance.Messenger;
      // The condition holds after more than 3 connection attempts, or when Core is ready but no
      // connection is recorded. For example, 4 attempts sets it even while _connectedToServer is
      // true; 3 attempts with Core not yet ready does not.
      bool conCondition = (null != messenger && 3 < messenger.connectionAttempts)
        || (!_connectedToServer && null != Core.instance && Core.instance.ready);

			if ( !conCondition && _showingNetworkError )
			{
				_showingNetworkError = false;
        Core.instance.DismissSmallModal(ref _networkErrorModal);
			}
			else if ( !conCondition && null != earlyNetworkError )
			{
				Object.Destroy(earlyNetworkError);
				earlyNetworkError = null;
			}
			else if (conCondition
				&& false == _showingNetworkError && null == earlyNetworkError)
			{
			  var tb = TextBible.instance;

        // A BackOut screen is backed out of unless it is already dismissing. Nothing is marked as
        // shown, so the check runs again on the next frame.
        if (null != currentScreen &&
          currentScreen.OnNetworkError() == UiScreen.NetworkErrorMethod.BackOut)
        {
          if(!(currentScreen.isDismissing || currentScreen.wasDismissedWithBack))
          {
            OnClickBack();
          }

          return;
        }

				// Without Core, the fallback canvas is parented under the sibling object named UI
				// and shows its text in the built-in Arial font at a fixed 800 by 200 size.
				if (null != Core.instance)
				{
          var mp = new ModalParams()
          {
            Type = ModalType.Error,
            Title = tb.GetText("general_text", "MODAL_TITLE_PLEASE_WAIT"),
            Message = tb.GetText("general_text", "CONNECTION"),
            Features = ModalFeature.None
          };

          Core.instance.ShowSmallModal(out _networkErrorModal, mp);

          _showingNetworkError = true;
				}
				else
				{
					earlyNetworkError = new UnityEngine.GameObject("EarlyNetworkErrorMsg");
					earlyNetworkError.transform.SnapToParent(
            transform.parent.Find("UI"));

					var c = earlyNetworkError.AddComponent<Canvas>();
					c.renderMode = RenderMode.ScreenSpaceOverlay;

					var o = new GameObject();

					o.transform.SnapToParent(earlyNetworkError.transform);
					var rt = o.AddComponent<RectTransform>();
					rt.sizeDelta = new Vector2(800f, 200f);
          var t = o.AddComponent<Text>();
					t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
					t.fontSize = 14;
					t.fontStyle = FontStyle.Bold;
					t.supportRichText = false;
					t.alignment = TextAnchor.MiddleCenter;
					t.text = tb.GetText("general_text", "UNABLE_TO_CONNECT");
				}
			}
    }

    protected void Update()
    {
      // Escape also receives the hardware back key on Android, so both go through the same back
      // handling.
      if (Input.GetKeyDown(KeyCode.Escape))
      {
        OnClickBack();
      }

      TouchController.UpdateTouches(this, _touches);
      UpdateNetworkModal();

      var tutMan = Tutorial.TutorialManager.instance;

      // The periodic tuning and event check is skipped while any tutorial gate is still closed.
      if (null == tutMan || tutMan.AreAllGatesCleared())
      {
        if ((_inflightReloadTimer -= Time.deltaTime) <= 0f)
        {
          int fc = Time.frameCount;
          // Adding to the timer instead of assigning it carries any overshoot below zero into the
          // next interval. For example, a timer at -0.05 becomes 9.95 plus twice the jitter value
          // taken from the frame count.
          _inflightReloadTimer += 10f + PRandom.PlusMinusOne(ref fc, 0) * 2f;

          // force the meta sync
          if (Meta.Instance.SyncDirtyTuning())
          {
            Constants.ReloadInflight();
          }

          if (null != onNoteable)
          {
            Constants.EventDef ev;
            Constants.GetCurrentEvent(out ev);

            // Acts only when the event id changes. A valid new event raises EventActive; otherwise
            // EventInactive is raised if the old event was valid. The nav bars are switched to the
            // new event in either case.
            if (ev.id != currentEvent.id)
            {
              if (null != Core.instance)
              {
                Core.instance._navBars.SetEventMode(ev);
              }

              if (ev.valid)
              {
                onNoteable(Noteable.EventActive);
              }
              else if (currentEvent.valid)
              {
                onNoteable(Noteable.EventInactive);
              }

              currentEvent = ev;
            }
          }
        }
      }

      UpdateStandaloneCheats();
    }

    private void OnPlayerProfileUpdate(PlayerProfile pp)
    {
      if (null != currentScreen)
      {
        currentScreen.OnPlayerProfileUpdated(pp);
      }
    }

    /// <summary>
    /// Defaults to the office view when in the office, else the inside-vault pose. With no current
    /// state, the given state is replaced by the boot state. Overlay states keep the camera's
    /// current target, so opening an overlay does not move the camera.
    /// </summary>
    private CameraData FindReferenceCamera(FlowState state)
    {
      CameraData reference = (_enteredOffice)? _camDataOfficeView
        : _camDataInsideVault;

      if (null == feState)
      {
        state = SelectBootState();
      }

      if (state._overlayUI)
      {
        reference = _videoMain.Target;
      }
      else if (_feDefinition._titleScreen == state)
      {
        reference = _camDataPostTitles;
      }
      else if (_feDefinition._registeredUserBoot == state ||
        _feDefinition._postRegistration == state)
      {
        reference = _camDataOutsideVault;
      }

      return reference;
    }

    /// <summary>
    /// Only the registered-user boot state fades in here, as a late step of EnterMenuScene. Other
    /// fade-ins come from the cut coroutines.
    /// </summary>
    private void UpdateFade(FlowState state)
    {
      if (_feDefinition._registeredUserBoot == state)
      {
        FadeIn(DefaultFadeSpeed);
      }
    }

    /// <summary>
    /// Fade level 1 is fully faded out and 0 fully visible. speedScale is passed through to the
    /// camera.
    /// </summary>
    public void FadeOut(float speedScale)
    {
      if (null != _videoMain)
      {
        _videoMain.ChangeFadeLevel(1f, false, 0f, speedScale);
      }
    }

    public void FadeIn(float speedScale)
    {
      if (null != _videoMain)
      {
        _videoMain.ChangeFadeLevel(0f, false, 0f, speedScale);
      }
    }

    /// <summary>
    /// Reads the camera's shared fade and blur flag, so it is also true while a blur change is
    /// running.
    /// </summary>
    public bool IsFading
    {
      get { return _videoMain.adjustingFadeBlur; }
    }

    public bool IsFaded
    {
      get { return _videoMain.isFaded; }
    }

    private void Blur()
    {
      if (null != _videoMain)
      {
        _videoMain.ChangeBlurLevel(1f, false, 0f, 1f);
      }
    }

    private void Focus()
    {
      if (null != _videoMain)
      {
        _videoMain.ChangeBlurLevel(0f, false, 0f, 1f);
      }
    }

    /// <summary>
    /// Resets a camera's draw region and texture transform to full screen, then disables both the
    /// camera and its object.
    /// </summary>
    private void ClearCamermanState(Cameraman cameraman)
    {
      cameraman.drawRegion = new Rect(0f, 0f, 1f, 1f);
      cameraman.texOffset = Vector2.zero;
      cameraman.texScale = 1f;
      cameraman.ownedCamera.enabled = false;
      cameraman.gameObject.SetActive(false);
    }

    public void CutToGacha(System.Action onFadingUp, System.Action onCutComplete)
    {
      StartCoroutine(DoCutToGacha(onFadingUp, onCutComplete));
    }

    /// <summary>
    /// Fades out fully, snaps to the gacha origin and starts the move to the end pose while hidden,
    /// holds for _fadeHold, then fades back in. Both callbacks run when the fade-in starts, not
    /// when it ends.
    /// </summary>
    private System.Collections.IEnumerator DoCutToGacha(System.Action onFadingUp, System.Action onCutComplete)
    {
      _inGatchaCut = true;

      FadeOut(DefaultFadeSpeed);
      while (_videoMain.adjustingFadeBlur)
      {
        yield return null;
      }

      _videoMain.SnapTo(_camDataGachaOrigin);
      _videoMain.ExecuteMove(_camDataGachaEnd);

      yield return new WaitForSeconds(_feDefinition._fadeHold);

      FadeIn(DefaultFadeSpeed);

      if (null != onFadingUp) { onFadingUp(); }
      if (null != onCutComplete) { onCutComplete(); }
    }

    /// <summary>
    /// Chooses the cut poses: van start then van end for the van and end-of-round states, the
    /// sniper room at both ends for that state, otherwise the inside vault with no further move.
    /// Leaving end-of-round for the default pose fades out at once; van and sniper targets always
    /// use the timed fade.
    /// </summary>
    private void TriggerCutCameraMove(FlowState state)
    {
      CameraData cutTo = _camDataInsideVault;
      CameraData after = cutTo;

      bool instaFade = (feState == _feDefinition._endOfRound);

      if (_feDefinition._mmVan == state || _feDefinition._endOfRound == state)
      {
        cutTo = _camDataInsideVanStart;
        after = _camDataInsideVanEnd;

        instaFade = false;
      }
      else if (_feDefinition._sniperRoom == state)
      {
        cutTo = _camDataSniperRoom;
        after = _camDataSniperRoom;

        instaFade = false;
      }

      StartCoroutine(DoCutCameraMove(cutTo, after, instaFade));
    }

    /// <summary>
    /// Sets both cut endpoints to the target, so any cut coroutine still waiting sees them changed
    /// and skips its own snap and move.
    /// </summary>
    private void SnapCameraMove(CameraData to, bool raiseLights)
    {
      _moveCamFrom = _moveCamTo = to;

      _videoMain.SnapTo(to);

      if (raiseLights)
      {
        // Fade level 0 is set with the second argument true, the same form DoCutCameraMove uses
        // for its instant fade-out.
        _videoMain.ChangeFadeLevel(0f, true, 0f, 1f);
      }
    }

    private System.Collections.IEnumerator DoCutCameraMove(CameraData from, CameraData to, bool instantFade)
    {
      _moveCamFrom = from;
      _moveCamTo = to;

      if (instantFade)
      {
        _videoMain.ChangeFadeLevel(1f, true, 0f, 1f);
      }
      else
      {
        FadeOut(DefaultFadeSpeed);
      }

      while (_videoMain.adjustingFadeBlur)
      {
        yield return null;
      }

      // Skipped if a later cut or snap replaced _moveCamFrom during the fade.
      if (_moveCamFrom == from)
      {
        _videoMain.SnapTo(from);
      }

      yield return new WaitForSeconds(_feDefinition._fadeHold);

      // The camera moves only for a two-pose cut, such as van start to van end, and only if no
      // newer request has changed the target.
      if (from != to && _moveCamTo == to)
      {
        _videoMain.ExecuteMove(to);
      }

      FadeIn(DefaultFadeSpeed);
    }

    /// <summary>
    /// Same fade-out, hold and fade-in pattern as the other cuts, but the camera follows the given
    /// Camera through SlaveTo. IsInCut stays true for as long as the camera is slaved.
    /// </summary>
    private System.Collections.IEnumerator DoCutSlavedCameraMove(Camera master)
    {
      FadeOut(DefaultFadeSpeed);

      while (_videoMain.adjustingFadeBlur)
      {
        yield return null;
      }

      _videoMain.SlaveTo(master);

      yield return new WaitForSeconds(_feDefinition._fadeHold);

      FadeIn(DefaultFadeSpeed);
    }

    private bool IsInCut
    {
      get { return _inGatchaCut || _videoMain.isSlaved; }
    }

    /// <summary>
    /// Snaps back to the pose that the current state would normally use.
    /// </summary>
    private void ReturnFromCut()
    {
      _videoMain.SnapTo(FindReferenceCamera(feState));
    }

    /// <summary>
    /// With no cut active, both callbacks run at once. An instant return snaps back and calls both
    /// now; a faded return leaves them to DoReturnFromCut. In both cut cases the gacha flag is
    /// cleared right away, before any faded return has finished.
    /// </summary>
    public void ReturnFromCut(bool instant, System.Action onFadingUp,
      System.Action onReset)
    {
      if (!IsInCut)
      {
        if (null != onFadingUp) { onFadingUp(); }
        if (null != onReset) { onReset(); }

        return;
      }

      if (instant)
      {
        ReturnFromCut();

        if (null != onFadingUp) { onFadingUp(); }
        if (null != onReset) { onReset(); }
      }
      else
      {
        StartCoroutine(DoReturnFromCut(onFadingUp, onReset));
      }

      _inGatchaCut = false;
    }

    /// <summary>
    /// onFadingUp runs when the fade-in starts, while onReset waits until the fade-in has finished.
    /// </summary>
    private System.Collections.IEnumerator DoReturnFromCut(System.Action onFadingUp, System.Action onReset)
    {
      FadeOut(DefaultFadeSpeed);
      while (_videoMain.adjustingFadeBlur)
      {
        yield return null;
      }

      ReturnFromCut();

      yield return new WaitForSeconds(_feDefinition._fadeHold);

      FadeIn(DefaultFadeSpeed);

      if (null != onFadingUp)
      {
        onFadingUp();
      }

      if (null != onReset)
      {
        while (_videoMain.adjustingFadeBlur)
        {
          yield return null;
        }

        onReset();
      }
    }

    /// <summary>
    /// Goes through DoAction, so the board name after the slash reaches the leaderboard screen as
    /// currentActionParts[1].
    /// </summary>
    private void RequestLeaderboards(string board)
    {
      DoAction("dev_leaderboards/" + board);
    }

    /// <summary>
    /// Repeat requests for the state already wanted are ignored. The coroutine reads the field when
    /// it applies it, so with two quick toggles the last one wins.
    /// </summary>
    private void TransitionToPopupView(bool showing)
    {
      if (_showingPopupBlur != showing)
      {
        _showingPopupBlur = showing;

        StartCoroutine(DoTransitionToPopupView());
      }
    }

    /// <summary>
    /// Waits for any running fade or blur change to finish before changing the blur.
    /// </summary>
    private System.Collections.IEnumerator DoTransitionToPopupView()
    {
      while (_videoMain.adjustingFadeBlur)
      {
        yield return null;
      }

      if (_showingPopupBlur)
      {
        Blur();
      }
      else
      {
        Focus();
      }
    }


    /// <summary>
    /// The van, sniper room and end-of-round always go through a faded cut. With no current state
    /// (boot), or when ejected from end-of-round into the vault, the camera snaps. Otherwise it
    /// moves smoothly to the reference pose, except that leaving end-of-round uses a cut. Nothing
    /// moves if the camera already targets that pose.
    /// </summary>
    private void TriggerCameraMove(FlowState targetState)
    {
      if (_feDefinition._mmVan == targetState ||
        _feDefinition._sniperRoom == targetState ||
        _feDefinition._endOfRound == targetState)
      {
        TriggerCutCameraMove(targetState);
        return;
      }

      CameraData targetMove = FindReferenceCamera(targetState);

      bool playerEjectedIntoVault = _feDefinition._endOfRound == feState
        && _feDefinition._enterVault == targetState
        && EnterVault.isEOR;

      if (null == feState || playerEjectedIntoVault)
      {
        bool instaFade = false;

        // Coming back from a round by ejection or a network error brings the lights up at once;
        // other boots snap without doing so.
        if (null == feState)
        {
          switch (entryEvent)
          {
            case Noteable.EjectedFromRound:
            case Noteable.RoundNetworkError:
              instaFade = true;
              break;
          }
        }

        SnapCameraMove(targetMove, instaFade);
      }
      else
      {
        if (targetMove != _videoMain.Target)
        {
          if (_feDefinition._endOfRound == feState)
          {
            TriggerCutCameraMove(targetState);
          }
          else
          {
            _videoMain.ExecuteMove(targetMove);
          }
        }
      }
    }

    /// <summary>
    /// Maps the static entryEvent to the first state. A played thief or sniper round boots into
    /// end-of-round, and an ejection or round network error boots into the vault. Any other value
    /// boots into the title screen.
    /// </summary>
    private FlowState SelectBootState()
    {
      var boot = _feDefinition._titleScreen;

      switch (entryEvent)
      {
        case Noteable.PlayedThiefRound:
          boot = _feDefinition._endOfRound;
          break;

        case Noteable.PlayedSniperRound:
          goto case Noteable.PlayedThiefRound;

        case Noteable.EjectedFromRound:
          boot = _feDefinition._enterVault;
          break;

        case Noteable.RoundNetworkError:
          goto case Noteable.EjectedFromRound;
      }

      return boot;
    }

    /// <summary>
    /// The core scene is added next to the front-end scene. StandaloneUI is loaded only after that
    /// load completes.
    /// </summary>
    private System.Collections.IEnumerator LoadDependencies()
    {
      yield return SceneManagement.LoadSceneAsync(_coreScene, UnityEngine.SceneManagement.LoadSceneMode.Additive);
      StandaloneUI.Load();
    }

    /// <summary>
    /// Reuses the held ad when the tag is non-empty and matches the last one. Otherwise it stores
    /// the tag and requests an engagement; the response replaces _currentAd, and the callback
    /// reports ready only if an ad was built and its type is available. On an engagement error, the
    /// error is logged and the callback is not called.
    /// </summary>
    public void TryCreateAd(AdType adType, string adTag, System.Action<AdType, string, bool> callback)
    {
      if (!string.IsNullOrEmpty(adTag) && null != _currentAd && _currentAdTag == adTag)
      {
        callback(adType, adTag, true);
        return;
      }

      _currentAdTag = adTag;

      var engage = CreateEngagement(adTag);
      DDNA.Instance.RequestEngagement(engage, (response) =>
      {
        _currentAd = RewardedAd.Create(response);
        bool ready = (null != _currentAd && IsAdAvailable(adType, adTag));

        callback(adType, adTag, ready);
      }, (exception) =>
      {
        Debug.LogErrorf("Engage error: {0}", exception.Message);
      });
    }

    /// <summary>
    /// Interstitial always reports false here. Only rewarded ads are checked with the smart-ads
    /// instance.
    /// </summary>
    private bool IsAdAvailable(AdType type, string adTag)
    {
      bool result = false;
      var rwa = DDNASmartAds.Instance;

      switch (type)
      {
        case AdType.Interstitial:
          result = false;
  #pragma warning disable 162
          break;
  #pragma warning restore

        case AdType.Rewarded:
          result = rwa.IsRewardedAdAvailable();
          break;
      }

      return result;
    }

    /// <summary>
    /// Tags the engagement with the current state's UI scene (or "unknown" before any state), the
    /// player level, and whether any tutorial gate is still closed. PlayerProfile.instance must
    /// exist.
    /// </summary>
    private Engagement CreateEngagement(string adTag)
    {
      var engage = new Engagement(adTag);

      engage.AddParam("UILocation",
        (null != feState) ? feState._uiScreen : "unknown");

      engage.AddParam("userLevel", PlayerProfile.instance.Level);

      bool allGatesCleared = (null == Tutorial.TutorialManager.instance) ||
        Tutorial.TutorialManager.instance.AreAllGatesCleared();

      engage.AddParam("isTutorial", !allGatesCleared);

      return engage;
    }

    /// <summary>
    /// Callbacks are attached on every call, but registration for ads happens only once per process
    /// because of the static flag.
    /// </summary>
    private void InitialiseAds()
    {
      RegisterAdCallbacks();

      if (!_smartAdsInitialised)
      {
        DDNASmartAds.Instance.RegisterForAds();
        _smartAdsInitialised = true;
      }
    }

    private void RegisterAdCallbacks()
    {
      var dav = DDNASmartAds.Instance;

      dav.OnDidRegisterForRewardedAds += OnDidRegisterForRewardedAds;
      dav.OnDidFailToRegisterForRewardedAds += OnDidFailToRegisterForRewardedAds;
    }

    private void UnregisterAdCallbacks()
    {
      var dav = DDNASmartAds.Instance;

      if (null != dav)
      {
        dav.OnDidRegisterForInterstitialAds -= OnDidRegisterForInterstitialAds;
        dav.OnDidFailToRegisterForInterstitialAds -= OnDidFailToRegisterForInterstitialAds;

        dav.OnDidRegisterForRewardedAds -= OnDidRegisterForRewardedAds;
        dav.OnDidFailToRegisterForRewardedAds -= OnDidFailToRegisterForRewardedAds;
      }
    }

    /// <summary>
    /// The held ad is taken and cleared before it is shown, so each ad is shown at most once and
    /// the next TryCreateAd requests a fresh one. With no ad held, the failure handler runs
    /// directly so listeners still get a Failed state.
    /// </summary>
    public void ShowRewardedAd(string adTag)
    {
      Resources.UnloadUnusedAssets();

      var adService = DDNA.Instance;
      var rwa = _currentAd;
      if (null != rwa)
      {
        _currentAd = null;

        rwa.OnRewardedAdOpened += OnRewardedAdOpened;
        rwa.OnRewardedAdFailedToOpen += OnRewardedAdFailedToOpen;
        rwa.OnRewardedAdClosed += OnRewardedAdClosed;

        rwa.Show();
      }
      else
      {
        OnRewardedAdFailedToOpen("Could not create ad");
      }
    }

    /// <summary>
    /// Listener for rewarded-ad state. The handlers below report Show, Failed, or a reward result
    /// followed by Hide, each with _currentAdTag.
    /// </summary>
    public AdCallback OnRewardedAdState { get; set; }
    private void OnDidRegisterForInterstitialAds() { }
    private void OnDidFailToRegisterForInterstitialAds(string err) { }
    private void OnDidRegisterForRewardedAds() { }
    private void OnDidFailToRegisterForRewardedAds(string err) { }

    /// <summary>
    /// Music and sound effects fade to silence over half a second while the ad plays. The close and
    /// failure handlers bring them back to full volume over two seconds.
    /// </summary>
    private void OnRewardedAdOpened()
    {
      AudioController ac = AudioController.FindOrLoad();
      ac.SetMusicFade(0f, 0.5f);
      ac.SetSfxFade(0f, 0.5f);

      if (null != OnRewardedAdState)
      {
        OnRewardedAdState(AdState.Show, _currentAdTag);
      }
    }

    private void OnRewardedAdFailedToOpen(string err)
    {
      Debug.LogErrorf("Rewarded ad fail: {0}", err);

      AudioController ac = AudioController.FindOrLoad();
      ac.SetMusicFade(1f, 2f);
      ac.SetSfxFade(1f, 2f);

      if (null != OnRewardedAdState)
      {
        OnRewardedAdState(AdState.Failed, _currentAdTag);
      }
    }

    private void OnRewardedAdClosed(bool completed)
    {
      AudioController ac = AudioController.FindOrLoad();
      ac.SetMusicFade(1f, 2f);
      ac.SetSfxFade(1f, 2f);

      if (null != OnRewardedAdState)
      {
        // The reward result is reported before Hide, so a listener receives it while the ad still
        // counts as open.
        OnRewardedAdState(completed ? AdState.RewardResultComplete : AdState.RewardResultIncomplete, _currentAdTag);
        OnRewardedAdState(AdState.Hide, _currentAdTag);
      }
    }

    /// <summary>
    /// Central router for Noteable events from screens and from this class. Each case starts a
    /// transition or sets shared flags. After the switch, every event, handled or not, is passed on
    /// to onNoteable.
    /// </summary>
    public void OnEvent(Noteable what)
    {
      switch (what)
      {
        case Noteable.SplashVisible:
          _splashPreload = true;
          break;

        case Noteable.TitlesCompleted:
          OnTitlesCompleted();
          break;

        case Noteable.VaultDoorUnlocked:
          break;

        case Noteable.VaultDoorOpened:
          {
            // Opening the vault door leads into the vault only from the post-registration or
            // registered-boot states.
            if (_feDefinition._postRegistration == feState ||
              _feDefinition._registeredUserBoot == feState)
            {
              RequestChangeFeState(_feDefinition._enterVault, null);
            }
          }
          break;

        case Noteable.PressedPlay:
          {
            RequestChangeFeState(_feDefinition._roleSelection, null);
          }
          break;

        case Noteable.EventThiefBookie:
          EnterEventBookieScreen(true);
          break;

        case Noteable.EventSniperBookie:
          EnterEventBookieScreen(false);
          break;

        case Noteable.EnterOffice:
          OnEnterOffice();
          break;

        case Noteable.ExitOffice:
          OnExitOffice();
          break;

        case Noteable.CreatingOrJoiningParty:
          {
            // Creating or joining a party sets the thief role and clears seating with false.
            // SniperReady clears seating with true.
            Matchmaking.matchRole = GameRole.Thief;
            seating.ClearSeating(false);
          }
          break;

        case Noteable.CreateOrJoinParty:
          EnterThiefGadgetScreen();
          break;

        case Noteable.SelectedThiefRole:
          EnterThiefGadgetScreen();
          break;

        case Noteable.SelectedSniperRole:
          EnterSniperGadgetScreen();
          break;

        case Noteable.ThiefReady:
          {
            // Seating is cleared only outside a party, so party seating is kept going into
            // matchmaking.
            if (!PlayerProfile.instance.Party.inParty)
            {
              seating.ClearSeating(false);
            }

            RequestChangeFeState(_feDefinition._mmVan, null);
          }
          break;

        case Noteable.SniperReady:
          {
            bool inParty = PlayerProfile.instance.Party.inParty;

            if (!inParty)
            {
              seating.ClearSeating(true);
            }

            Matchmaking.matchRole = GameRole.Sniper;
            RequestChangeFeState(_feDefinition._sniperRoom, null);
          }
          break;

        case Noteable.SniperInPosition:
          break;

        case Noteable.SelectEasyMatch:
          SelectMatchDifficulty(Matchmaking.Difficulty.Easy);
          break;

        case Noteable.SelectMediumMatch:
          SelectMatchDifficulty(Matchmaking.Difficulty.Medium);
          break;

        case Noteable.SelectHardMatch:
          SelectMatchDifficulty(Matchmaking.Difficulty.Hard);
          break;

        case Noteable.AcceptPlayRound:
          OnAcceptPlayRound();
          break;

        case Noteable.ExitEOR:
          // Both exits empty the back stack, so the vault becomes a new root with nothing to go
          // back to.
          _flowStack.Clear();
          RequestChangeFeState(_feDefinition._enterVault, null);
          break;

        case Noteable.ExitPostEOR:
          _flowStack.Clear();
          RequestChangeFeState(_feDefinition._enterVault, null);
          break;

        case Noteable.EnterBagStore:
          // The store mode flags are set before the state change, so the store screen finds them
          // when it is entered.
          BagRifleStore.bagMode = true;
          BagRifleStore.modMode = false;
          RequestChangeFeState(_feDefinition._bagStore, null);
          break;

        case Noteable.ExaminingBagMods:
          break;

    		case Noteable.EnterRifleStore:
          BagRifleStore.bagMode = false;
          BagRifleStore.modMode = false;
          RequestChangeFeState(_feDefinition._rifleStore, null);
          break;

        case Noteable.ExaminingRifleMods:
          break;

        case Noteable.ReturnedFromExaminingMods:
          break;

        case Noteable.EnterMaskStore:
          RequestChangeFeState(_feDefinition._mask_store, null);
          break;

        case Noteable.EnterBlackMarket:
          RequestChangeFeState(_feDefinition._black_market, null);
          break;

        case Noteable.EnterGachaStore:
          RequestChangeFeState(_feDefinition._gacha_store, null);
          break;

        case Noteable.RequestLeaderboards:
          RequestLeaderboards("top");
          break;

        case Noteable.RequestEliteLeaderboards:
          RequestLeaderboards("elite");
          break;

        case Noteable.RequestCartelLeaderboards:
          RequestLeaderboards("cartel");
          break;

        case Noteable.Achievements:
          RequestChangeFeState(_feDefinition._achievements, null);
          break;

        case Noteable.DevOptions:
          RequestChangeFeState(_feDefinition._devScreen, null);
          break;

        case Noteable.DevTestEOR:
          RequestChangeFeState(_feDefinition._devTestEOR, null);
          break;

        case Noteable.PlayedThiefRound:
        case Noteable.PlayedSniperRound:
          RequestChangeFeState(_feDefinition._endOfRound, null);
          break;

        case Noteable.Inbox:
          RequestChangeFeState(_feDefinition._inbox, null);
          break;

        case Noteable.Friends:
          RequestChangeFeState(_feDefinition._friends, null);
          break;

        case Noteable.EventInfo:
          RequestChangeFeState(_feDefinition._eventInfo, null);
          break;

        case Noteable.Challenges:
          RequestChangeFeState(_feDefinition._challenges, null);
          break;

        case Noteable.PurchaseHistory:
          RequestChangeFeState(_feDefinition._purchase_history, null);
          break;

        case Noteable.RequestPlayerProfile:
          RequestChangeFeState(_feDefinition._profile, null);
          break;

        case Noteable.RequestRankSeasons:
          RequestChangeFeState(_feDefinition._rank_season, null);
          break;

        case Noteable.RequestUserOptions:
          RequestChangeFeState(_feDefinition._userOptions, null);
          break;

        case Noteable.RequestClans:
          TransitionToClans();
          break;

        case Noteable.ShowingMainScreenPopup:
          TransitionToPopupView(true);
          break;

        case Noteable.HiddenMainScreenPopup:
          TransitionToPopupView(false);
          break;
      }

      if (null != onNoteable)
      {
        onNoteable(what);
      }
    }

    /// <summary>
    /// Lets a screen force the back button on. The request lasts until the next state change, which
    /// clears it.
    /// </summary>
    public void ActivateBackButton(bool activate)
    {
      _screenRequestedBackButton = activate;
      UpdateBackButton();
    }

    /// <summary>
    /// Re-targets the camera while the state stays the same. FindReferenceCamera chooses the office
    /// or vault pose from _enteredOffice.
    /// </summary>
    private void OnEnterOffice()
    {
      _enteredOffice = true;

      TriggerCameraMove(feState);
    }

    private void OnExitOffice()
    {
      _enteredOffice = false;

      TriggerCameraMove(feState);
    }

    /// <summary>
    /// Chooses clan inspect when the player is in a clan, else clan join. The clan is marked dirty
    /// except when switching between those two screens. For example, coming from clan join while
    /// already in a clan sets no flag.
    /// </summary>
    private void TransitionToClans()
    {
      var pp = PlayerProfile.instance;
      FlowState fs = null;
      bool setClanDirty = false;

      if (pp.inClan)
      {
        fs = _feDefinition._clanInspect;
        setClanDirty = _feDefinition._clanJoin != feState;
      }
      else
      {
        fs = _feDefinition._clanJoin;
        setClanDirty = _feDefinition._clanInspect != feState;
      }

      if (setClanDirty)
      {
        pp.clanDirty = true;
      }

      RequestChangeFeState(fs, null);
    }

    private void EnterEventBookieScreen(bool asThief)
    {
      EventBookieScreen.asThief = asThief;
      RequestChangeFeState(_feDefinition._eventBookie, null);
    }

    /// <summary>
    /// If the top of the back stack is the equip screen, the request counts as going back there and
    /// GoBack pops it. Otherwise the match role and equip mode are set and the equip state is
    /// entered.
    /// </summary>
    private void EnterGadgetScreen(bool asThief)
    {
      bool isBackAction = false;

      if (0 < _flowStack.Count)
      {
        isBackAction = _flowStack.Peek() == _feDefinition._equipGadgets;
      }

      if (isBackAction)
      {
        StartCoroutine(GoBack());
      }
      else
      {
        Matchmaking.matchRole = (asThief) ? GameRole.Thief : GameRole.Sniper;

        EquipScreen.thiefMode = asThief;
        RequestChangeFeState(_feDefinition._equipGadgets, null);
      }
    }

    private void EnterThiefGadgetScreen()
    {
      EnterGadgetScreen(true);
    }

    private void EnterSniperGadgetScreen()
    {
      EnterGadgetScreen(false);
    }

    /// <summary>
    /// Waits for the profile to be initialised before announcing, so listeners find it ready.
    /// </summary>
    private System.Collections.IEnumerator AnnounceServerMaintencedEnded()
    {
      while (!PlayerProfile.initialized)
      {
        yield return null;
      }

      OnEvent(Noteable.ServerMaintenanceEnded);
    }

    /// <summary>
    /// Only the end of maintenance is acted on; a required-maintenance notice is ignored here.
    /// </summary>
    private void OnServerMaintenance(bool required)
    {
      if (!required)
      {
        StartCoroutine(AnnounceServerMaintencedEnded());
      }
    }

    private static string GetGeneralText(string key)
    {
      return TextBible.instance.GetText("general_text", key);
    }

    /// <summary>
    /// Acts only while on the title screen. The title scene is unloaded from the callback once the
    /// next state has been entered.
    /// </summary>
    private void OnTitlesCompleted()
    {
      if (_feDefinition._titleScreen == feState)
      {
        PlayerProfile pp = PlayerProfile.instance;

        if (pp.accountEnabled)
        {
          RequestChangeFeState(_feDefinition._registeredUserBoot,
            UnloadTitleScreen);
        }
        else
        {
          RequestChangeFeState(_feDefinition._userAccountDisabled,
            UnloadTitleScreen);
        }
      }
		}

    /// <summary>
    /// Unloads by the build index of the loaded title scene; does nothing if that scene is not
    /// loaded.
    /// </summary>
    private void UnloadTitleScreen(GameObject newestScreen)
    {
      var scene = SceneManagement.GetSceneByName(_feDefinition._titleScreen._uiScreen);

      if (scene.isLoaded)
      {
        SceneManagement.UnloadScene(scene.buildIndex);
      }
    }

    /// <summary>
    /// The enum value is cast to int for the request before matchmaking is started.
    /// </summary>
    private void SelectMatchDifficulty(Matchmaking.Difficulty difficulty)
    {
      var matchmaking = Core.instance._matchmaking;

      matchmaking.request.difficultyLevel = (int)difficulty;
      matchmaking.Initiate();
    }

    private void OnAcceptPlayRound()
    {
      // Set before the fade starts, so no back action can interrupt loading the level.
      pointOfNoReturn = true;

      StartCoroutine(FadeAndLoadLevel());
    }

    /// <summary>
    /// Restores normal screen sleep, retires the screen without waiting, and fades out fully. It
    /// then stops all audio, waits two frames, and polls until matchmaking has a level name before
    /// loading that level.
    /// </summary>
    private System.Collections.IEnumerator FadeAndLoadLevel()
    {
      Screen.sleepTimeout = SleepTimeout.SystemSetting;

      if (null != currentScreen)
      {
        StartCoroutine(RetireScreen());
      }

      FadeOut(DefaultFadeSpeed);
      while (_videoMain.adjustingFadeBlur)
      {
        yield return null;
      }

      var ac = AudioController.FindOrLoad();
      ac.StopAll();

      yield return null;
      yield return null;

      var matchmaking = Core.instance._matchmaking;

      while (string.IsNullOrEmpty(matchmaking.response.levelName))
      {
        yield return null;
      }

      matchmaking.LoadLevel();
    }

    public string[] currentActionParts
    {
      get; private set;
    }

    /// <summary>
    /// Splits the action on '/'. The first part names the state, and all parts stay in
    /// currentActionParts for the screen being entered. Prefixed equip names and the store names
    /// set mode flags first; for example 'thief@equip_gadgets' sets thief mode and enters
    /// equip_gadgets. Once the state is entered, CompleteAction is raised through OnEvent. An
    /// unknown name is logged by FindFrontendState and ignored.
    /// </summary>
    public void DoAction(string action)
    {
      currentActionParts = action.Split('/');
      action = currentActionParts[0];

      if ("sniper@equip_gadgets" == action)
      {
        action = "equip_gadgets";
        EquipScreen.thiefMode = false;
      }
      else if ("thief@equip_gadgets" == action)
      {
        action = "equip_gadgets";
        EquipScreen.thiefMode = true;
      }
      else if ("rifle_store" == action)
      {
        BagRifleStore.bagMode = false;
        EquipScreen.thiefMode = false;
      }
      else if ("bag_store" == action)
      {
        BagRifleStore.bagMode = true;
        EquipScreen.thiefMode = true;
      }

      FlowState fs = FindFrontendState(action);

      if (null != fs)
      {
        RequestChangeFeState(fs, root => OnEvent(Noteable.CompleteAction));
      }
    }
				

    /// <summary>
    /// Asking for the current state only runs the callback with the current screen's object. An
    /// overlay state pushes the underlying non-overlay state (unless it is already on top) and
    /// opens as an overlay. Leaving an overlay for a non-overlay state retires the overlay and
    /// returns to the screen beneath. Anything else is a full scene entry.
    /// </summary>
    private void RequestChangeFeState(FlowState state, EnterSceneCallback cb)
    {
      if (state == feState)
      {
        if (null != cb)
        {
          cb(currentScreen.gameObject);
        }

        return;
      }

      if (state._overlayUI)
      {
        if (null != currentScreen && !currentScreen.state._overlayUI)
        {
          bool savePrevious = true;

          if (0 < _flowStack.Count)
          {
            savePrevious = _flowStack.Peek() != currentScreen.state;
          }

          if (savePrevious)
          {
            _flowStack.Push(currentScreen.state);
          }
        }

        StartCoroutine(EnterOverlayMenu(state, cb));
      }
      else if (null != currentScreen && currentScreen.state._overlayUI)
      {
        var screen = currentScreen;
        screen.eventListener = _tooLate; // linux version was bombing without this
        screen.screenFader = null; // linux version was bombing without this
        screen.adService = _noAdService; // linux version was bombing without this

        StartCoroutine(RetireScreen());

        ReturnFromOverlay(state, cb);
        _wasBackAction = false;
      }
      else
      {
        StartCoroutine(EnterMenuScene(state, cb));
      }
    }

    /// <summary>
    /// Clears currentScreen first so the outgoing screen is no longer treated as current, turns off
    /// any popup blur, and waits for both the dismiss callback and the blur to finish. The screen
    /// is then deactivated and its vault and gacha links cleared, unless it became current again
    /// while waiting.
    /// </summary>
    private System.Collections.IEnumerator RetireScreen()
    {
      var screen = currentScreen;

      if (null == screen)
      {
        yield break;
      }

      currentScreen = null;

      if (_showingPopupBlur)
      {
        TransitionToPopupView(false);
      }

      bool wait = true;
      screen.Dismiss(_wasBackAction, () => wait = false);

      while (wait || _showingPopupBlur)
      {
        yield return null;
      }

      if (currentScreen != screen)
      {
        screen.vaultThief = null;
        screen.gachaContainer = null;
        screen.seating = seating;
        screen.gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// With several roots, returns the root named after the scene, or the first root if none has
    /// that name; with one root, returns it. The scene must be loaded and have at least one root,
    /// because the first index is read unconditionally.
    /// </summary>
    static public GameObject FindSceneRoot(string sceneName)
    {
      var scene = SceneManagement.GetSceneByName(sceneName);

      var rootObjects = scene.GetRootGameObjects();
      GameObject root = rootObjects[0];

      if (1 < rootObjects.Length)
      {
        for (int i = 0; i < rootObjects.Length; i++)
        {
          if (rootObjects[i].name == sceneName)
          {
            root = rootObjects[i];
            break;
          }
        }
      }

      return root;
    }

    /// <summary>
    /// Works like EnterMenuScene, with three differences: a non-overlay current screen is kept
    /// beneath in _overlaidScreen instead of being retired (only an overlay being replaced is
    /// retired), the camera is not moved, and no fade update runs. The entered screen first gets
    /// _tooEarly and no ad service, and is wired to this Director only after preload and any
    /// required camera move.
    /// </summary>
    private System.Collections.IEnumerator EnterOverlayMenu(FlowState flowState, EnterSceneCallback onLoaded)
    {
      _inScreenTransition = true;

      if (null != currentScreen)
      {
        var screen = currentScreen;
        screen.eventListener = _tooLate; // linux version was bombing without this
        screen.screenFader = null; // linux version was bombing without this
        screen.adService = _noAdService; // linux version was bombing without this

        if (!screen.state._overlayUI)
        {
          _overlaidScreen = screen;
        }

        if (screen.state._overlayUI)
        {
          StartCoroutine(RetireScreen());
        }
      }

      UpdateNavBarState(flowState);

      string scene = flowState._uiScreen;
      GameObject root = null;

      if (!string.IsNullOrEmpty(scene))
      {
        root = FindMenuRoot(scene);
        UiScreen nextScreen;

        if (null != root)
        {
          nextScreen = root.GetComponent<UiScreen>();
        }
        else
        {
          yield return SceneManagement.LoadSceneAsync(scene, UnityEngine.SceneManagement.LoadSceneMode.Additive);

          root = FindSceneRoot(scene);
          nextScreen = root.GetComponent<UiScreen>();

          nextScreen.definitions = _feDefinition;
          nextScreen.state = flowState;
          nextScreen.Preload(null);
        }

        root.SetActive(true);

        // Reused roots may already be preloaded; freshly loaded ones were sent Preload(null) above
        // and are polled here.
        while (!nextScreen.preloaded)
        {
          yield return null;
        }

        currentScreen = nextScreen;
        currentScreen.eventListener = _tooEarly;
        currentScreen.screenFader = null;
        currentScreen.adService = _noAdService;

        _tooEarly.LastEvent = Noteable.Nothing;

        // States marked _invokeUiPostMove hold the screen back until the camera has stopped
        // moving.
        if (flowState._invokeUiPostMove)
        {
          while (_videoMain.isMoving)
          {
            yield return null;
          }
        }

        currentScreen.eventListener = this;
        currentScreen.screenFader = this;
        currentScreen.adService = this;
        currentScreen.vaultThief = _vaultThief;
        currentScreen.gachaContainer = _gachaBriefcase;
        currentScreen.seating = seating;
        currentScreen.Invoke(_wasBackAction, null);
      }

      MetaAnalytics.OnEnterScreen(flowState.name, _wasBackAction);

      ChangeMusicState(flowState);
      ChangeState(flowState);
      UpdateBackButton();
      UpdateStoreButton(flowState);
      UpdateOptionsButton(flowState);
      _wasBackAction = false;

      _inScreenTransition = false;

      if (null != onLoaded)
      {
        onLoaded.Invoke(root);
      }

      // Replays the last event the screen raised while on _tooEarly, now that events come here.
      // Only the most recent one is kept.
      if (Noteable.Nothing != _tooEarly.LastEvent)
      {
        var evt = _tooEarly.LastEvent;
        _tooEarly.LastEvent = Noteable.Nothing;

        OnEvent(evt);
      }
    }

    /// <summary>
    /// Runs synchronously, so the target scene must already be loaded with a root, because the
    /// FindMenuRoot result is used without a null check. If the target is not the screen kept
    /// beneath the overlay, that kept screen is retired and the target reactivated. In either case
    /// the target is wired up and invoked.
    /// </summary>
    private void ReturnFromOverlay(FlowState flowState, EnterSceneCallback onLoaded)
    {
      UpdateNavBarState(flowState);

      var root = FindMenuRoot(flowState._uiScreen);
      var nextScreen = root.GetComponent<UiScreen>();

      if (nextScreen != _overlaidScreen)
      {
        currentScreen = _overlaidScreen;
        StartCoroutine(RetireScreen());

        _overlaidScreen = null;

        root.SetActive(true);
      }

      currentScreen = nextScreen;
      currentScreen.eventListener = this;
      currentScreen.screenFader = this;
      currentScreen.adService = this;
      currentScreen.vaultThief = _vaultThief;
      currentScreen.gachaContainer = _gachaBriefcase;
      currentScreen.seating = seating;
      currentScreen.Invoke(_wasBackAction, null);

      MetaAnalytics.OnEnterScreen(flowState.name, _wasBackAction);

      ChangeMusicState(flowState);
      ChangeState(flowState);

      UpdateBackButton();
      UpdateStoreButton(flowState);
      UpdateOptionsButton(flowState);
      _wasBackAction = false;

      if (null != onLoaded)
      {
        onLoaded.Invoke(root);
      }
    }

    private delegate void EnterSceneCallback(GameObject root);
    /// <summary>
    /// Full transition. It retires the current screen without waiting, updates the nav bars and
    /// starts the camera move, then reuses a loaded scene or loads and preloads it additively. A
    /// state with an empty _uiScreen skips all screen work but still changes music, state, buttons
    /// and fade.
    /// </summary>
    private System.Collections.IEnumerator EnterMenuScene(FlowState flowState, EnterSceneCallback onLoaded)
    {
      _inScreenTransition = true;

      if (null != currentScreen)
      {
        var screen = currentScreen;
        screen.eventListener = _tooLate; // linux version was bombing without this
        screen.adService = _noAdService; // linux version was bombing without this

        StartCoroutine(RetireScreen());
      }

      UpdateNavBarState(flowState);
      TriggerCameraMove(flowState);

      string scene = flowState._uiScreen;
      GameObject root = null;

      if (!string.IsNullOrEmpty(scene))
      {
        root = FindMenuRoot(scene);
        UiScreen nextScreen;

        if (null != root)
        {
          nextScreen = root.GetComponent<UiScreen>();
        }
        else
        {
          yield return SceneManagement.LoadSceneAsync(scene, UnityEngine.SceneManagement.LoadSceneMode.Additive);

          root = FindSceneRoot(scene);
          nextScreen = root.GetComponent<UiScreen>();

          nextScreen.definitions = _feDefinition;
          nextScreen.state = flowState;
          nextScreen.Preload(null);
        }

        root.SetActive(true);

        while (!nextScreen.preloaded)
        {
          yield return null;
        }

        currentScreen = nextScreen;
        currentScreen.eventListener = _tooEarly;
        currentScreen.screenFader = null;
        currentScreen.adService = _noAdService;

        _tooEarly.LastEvent = Noteable.Nothing;

        if (flowState._invokeUiPostMove)
        {
          while (_videoMain.isMoving)
          {
            yield return null;
          }
        }

        currentScreen.eventListener = this;
        currentScreen.screenFader = this;
        currentScreen.adService = this;
        currentScreen.vaultThief = _vaultThief;
        currentScreen.gachaContainer = _gachaBriefcase;
        currentScreen.seating = seating;
        currentScreen.Invoke(_wasBackAction, null);
      }

      MetaAnalytics.OnEnterScreen(flowState.name, _wasBackAction);

      ChangeMusicState(flowState);
      ChangeState(flowState);
      UpdateBackButton();
      UpdateStoreButton(flowState);
      UpdateOptionsButton(flowState);
      UpdateFade(flowState);
      _wasBackAction = false;

      _inScreenTransition = false;

      if (null != onLoaded)
      {
        onLoaded.Invoke(root);
      }

      if (Noteable.Nothing != _tooEarly.LastEvent)
      {
        var evt = _tooEarly.LastEvent;
        _tooEarly.LastEvent = Noteable.Nothing;

        OnEvent(evt);
      }
    }

    /// <summary>
    /// True until every listed scene has preloaded. After a title boot, which skips one scene, this
    /// stays true.
    /// </summary>
    public bool isPreloading
    {
      get { return _numPreloaded < _preloadScenes.Length; }
    }

    private void InitialisePreloading(bool isBoot)
    {
      _numPreloaded = 0;
      PreloadAll(isBoot);
    }

    /// <summary>
    /// Boot mode starts at index 1 and skips the first scene. All loads run at the same time in
    /// separate coroutines.
    /// </summary>
    private void PreloadAll(bool isBoot)
    {
      int numScenes = _preloadScenes.Length;

      for (int i = ((!isBoot)? 0 : 1); i < numScenes; ++i)
      {
        StartCoroutine(DoPreload(_preloadScenes[i]));
      }
    }

    /// <summary>
    /// Loads the scene additively, finds the flow state whose _uiScreen matches the scene name, and
    /// preloads the screen with that state; the state stays null if nothing matches. The root is
    /// deactivated when preload completes, before the counter goes up.
    /// </summary>
    private System.Collections.IEnumerator DoPreload(string sceneName)
    {
      yield return SceneManagement.LoadSceneAsync(sceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);

      GameObject root = FindSceneRoot(sceneName);
      bool wait = true;

      UiScreen screen = root.GetComponent<UiScreen>();
      FlowState flowState = null;

      foreach (var state in _feDefinition._states)
      {
        if (state._uiScreen == sceneName)
        {
          flowState = state;
          break;
        }
      }

      screen.definitions = _feDefinition;
      screen.state = flowState;
      screen.Preload(() => wait = false);

      while (wait)
      {
        yield return null;
      }

      root.SetActive(false);
      ++_numPreloaded;
    }

    /// <summary>
    /// Returns the first root only when the scene is loaded and has roots, and null otherwise.
    /// EnterMenuScene and EnterOverlayMenu take null to mean the scene must be loaded. Unlike
    /// FindSceneRoot, it does not look for a root named after the scene.
    /// </summary>
    private GameObject FindMenuRoot(string sceneName)
    {
      GameObject root = null;
      var scene = SceneManagement.GetSceneByName(sceneName);

      if (scene.isLoaded && 0 < scene.rootCount)
      {
        var rootObjects = scene.GetRootGameObjects();

        root = rootObjects[0];
      }

      return root;
		}

    /// <summary>
    /// Follows one finger. When idle, it picks the first finger that began or moved. While
    /// tracking, it follows that finger id and stops when the finger is no longer moving or
    /// stationary, or is no longer reported. Touch-down is found by raycasting through the main
    /// camera, drags use the same camera as the first contact, and a touch-up raycast is made when
    /// tracking ends.
    /// </summary>
    public void HandleTouch(TouchState state, int index)
    {
      // Holds whether a swipe was being tracked before this frame; the final block uses it to
      // detect the frame tracking stops.
      bool lastNfingers = _trackingSwipe;
      var fingerPos = Vector2.zero;

      if (!_trackingSwipe)
      {
        for (int i = 0, n = state.count; i < n; ++i)
        {
          var info = state.current[i];

          if (TouchPhase.Began == info.phase || TouchPhase.Moved == info.phase)
          {
            _fingerId = info.fingerId;
            _hitInfo = new RaycastHit();

            _trackingSwipe = true;
            fingerPos = info.position;
            break;
          }
        }
      }
      else
      {
        bool found = false;

        for (int i = 0, n = state.count; i < n; ++i)
        {
          var info = state.current[i];

          if (info.fingerId == _fingerId)
          {
            found = true;
            fingerPos = info.position;

            // Only Moved or Stationary keep tracking going; any other phase ends it.
            _trackingSwipe = TouchPhase.Moved == info.phase || TouchPhase.Stationary == info.phase;
            break;
          }
        }

        _trackingSwipe &= found;
      }

      if (_trackingSwipe)
      {
        // A touch-down is tried whenever nothing is held, so a miss is tried again on every frame
        // of the same swipe.
        if (null == _lastTouchedDown)
        {
          if (Raycast(_videoMain, fingerPos, out _hitInfo))
          {

            HandleContact(_hitInfo, false);
            _initialContactCamera = _videoMain;
            _initialContactPos = _hitInfo.point;
          }
        }
        else if (Raycast(_initialContactCamera, fingerPos, out _hitInfo))
        {
          _lastTouchedDown.OnDrag(_initialContactPos, _hitInfo.point);
        }
      }

      if (lastNfingers && !_trackingSwipe)
      {
        if (Raycast(_videoMain, _lastContactPos, out _hitInfo))
        {
          HandleContact(_hitInfo, true);
        }
      }
    }

    /// <summary>
    /// On down, only a collider with a Touchable starts a contact, and its point and object are
    /// recorded. On up, a Touchable under the point receives OnTouchUp; if there is none, the held
    /// Touchable receives it at the hit point.
    /// </summary>
    private void HandleContact(RaycastHit hitInfo, bool up)
    {
      var touchable = hitInfo.collider.GetComponent<Touchable>();

      if (null != touchable)
      {
        if (up)
        {
          _lastTouchedDown = null;
          _initialContactCamera = null;
          touchable.OnTouchUp(hitInfo.point);
        }
        else
        {
          _lastContactPos = hitInfo.point;
          _lastTouchedDown = touchable;
          touchable.OnTouchDown(hitInfo.point);
        }
      }
      else if (up && null != _lastTouchedDown)
      {
        _lastTouchedDown.OnTouchUp(hitInfo.point);
        _lastTouchedDown = null;
        _initialContactCamera = null;
      }
    }

    /// <summary>
    /// Returns false with an empty hit when the camera cannot form a ray for that screen point.
    /// </summary>
    private bool Raycast(Cameraman cam, Vector2 screenPos, out RaycastHit hitInfo)
    {
      Ray ray;
      bool result = false;

      if (cam.ScreenPointToRay(screenPos, out ray))
      {
        result = Physics.Raycast(ray, out hitInfo);
      }
      else
      {
        hitInfo = new RaycastHit();
      }

      return result;
    }

    /// <summary>
    /// Needs Core to be ready. The back handler on SouthWest is the same OnClickBack that Escape
    /// triggers.
    /// </summary>
    private void InitialiseNavBars()
    {
      var core = Core.instance;
      var navBars = core._navBars;

      navBars.InstallHandler(NavBars.ButtonDir.NorthWest, OnClickNW);
      navBars.InstallHandler(NavBars.ButtonDir.NorthWest2, OnClickNW2);
      navBars.InstallHandler(NavBars.ButtonDir.SouthWest, OnClickBack);
      navBars.InstallHandler(NavBars.ButtonDir.SouthEast, OnClickSE);
    }

    /// <summary>
    /// Ignores clicks during a transition, on disabled buttons, or for the state already shown. The
    /// button stays disabled until the requested state has been entered, which blocks double
    /// clicks.
    /// </summary>
    private void OnClickNav(NavBars.ButtonDir dir, FlowState flow)
    {
      if (_inScreenTransition)
      {
        return;
      }

      var core = Core.instance;
      var nav = core._navBars;

      if (!nav.IsButtonEnabled(dir))
      {
        return;
      }

      FlowState next = flow;
      if (flow == feState)
      {
        return;
      }

      nav.EnableButton(dir, false);

      RequestChangeFeState(next, (UnityEngine.GameObject g) =>
      {
        nav.EnableButton(dir, true);
      });
    }

    private void OnClickNW()
    {
    }

    /// <summary>
    /// Players whose level, computed from xp, is below the rank-season minimum get a modal.
    /// Otherwise any open cash or gold store is hidden before rank seasons are requested.
    /// </summary>
    private void OnClickNW2()
    {
        PlayerProfile pp = PlayerProfile.instance;
        int playerLevel = Constants.ComputePlayerLevel(pp.xp);
        if (playerLevel < Constants.GameGlobals.rankSeasonMinLevel)
        {
            Core.instance.ShowTooLowLevelModal(Constants.GameGlobals.rankSeasonMinLevel);
        }
        else
        {
            if (Core.instance.cashStore.gameObject.activeSelf)
            {
                Core.instance.cashStore.HideCashStore();
            }
            else if (Core.instance.goldStore.gameObject.activeSelf)
            {
                Core.instance.goldStore.HideGoldStore(false);
            }

            OnEvent(Noteable.RequestRankSeasons);
        }
    }

    private void OnClickSE()
    {
      if (Core.instance.cashStore.gameObject.activeSelf)
      {
        Core.instance.cashStore.HideCashStore();
      }
      else if (Core.instance.goldStore.gameObject.activeSelf)
      {
        Core.instance.goldStore.HideGoldStore(false);
      }

      OnEvent(Noteable.RequestUserOptions);
    }

    /// <summary>
    /// Back is allowed when the screen asked for it, or when the stack has entries and no back is
    /// already pending. In both cases it must be outside a transition, outside a modal unless
    /// modals are ignored, and before the point of no return.
    /// </summary>
    private bool IsBackActionPermitted(bool ignoreModals)
    {
      return (_screenRequestedBackButton ||
        (0 < _flowStack.Count && !_wasBackAction))
        && (!_inScreenTransition
        && (ignoreModals || !Core.instance.isShowingModal)
        && !pointOfNoReturn);
    }

    public void OnClickBack()
    {
      // A running tutorial takes the press and offers its skip.
      if (Tutorial.TutorialScreen.OnBack())
      {
        return;
      }

      // A screen not yet wired to this Director (still on _tooEarly or _tooLate) also absorbs the
      // press, as does a screen whose own handler takes it.
      if (null != currentScreen)
      {
        if (this != currentScreen.eventListener ||
          currentScreen.OnBackButtonPressed())
        {
          return;
        }
      }

      PerformTrackedBackAction();
    }

    private void PerformTrackedBackAction()
    {
      if(IsBackActionPermitted(false))
      {
        StartCoroutine(GoBack());

        if (null != onNoteable)
        {
          onNoteable(Noteable.PressedBack);
        }
      }
    }

    /// <summary>
    /// A count above 1 pops several states in one step. Unlike the tracked back action, this does
    /// not raise PressedBack.
    /// </summary>
    public void PerformBackAction(bool ignoreModals, int count = 1)
    {
      if(IsBackActionPermitted(ignoreModals))
      {
        StartCoroutine(GoBack(count));
      }
    }

    public StateChange OnStateChange { get; set; }
    public System.Action onResetFrontend { get; set; }

    /// <summary>
    /// Needs a non-empty stack. Pops the top entry, then more while the loop index stays below both
    /// count and the remaining entries. For example, count 3 with five entries pops three and
    /// enters the third; with two entries only one is popped.
    /// </summary>
    private System.Collections.IEnumerator GoBack(int count = 1)
    {
      _wasBackAction = true;

      var previous = _flowStack.Pop();

      for (int i = 1; i < _flowStack.Count && i < count; ++i)
      {
        previous = _flowStack.Pop();
      }

      RequestChangeFeState(previous, null);
      yield break;
    }

    /// <summary>
    /// Pushes the outgoing state only on forward moves that CanSaveToStack allows. It then clears
    /// the back-button request and the back flag and notifies OnStateChange with the old and new
    /// states.
    /// </summary>
    private void ChangeState(FlowState newState)
    {
      var oldState = feState;

      if (newState != oldState)
      {
        if (!(_wasBackAction) && CanSaveToStack(feState))
        {
          _flowStack.Push(feState);
        }

        feState = newState;
        _screenRequestedBackButton = false;
        _wasBackAction = false;

        if (null != OnStateChange)
        {
          OnStateChange(oldState, newState);
        }
      }
    }

    /// <summary>
    /// Only the vault, role selection, equip, event bookie and clan screens are remembered.
    /// currentScreen is already the incoming screen here, so clan inspect is not saved when clan
    /// join is being entered, and the reverse. A state already on top is never pushed twice.
    /// </summary>
    private bool CanSaveToStack(FlowState state)
    {
      var definitions = _feDefinition;

      bool canSave = (definitions._enterVault == state)
        || (definitions._roleSelection == state)
        || (definitions._equipGadgets == state)
        || (definitions._eventBookie == state);

        canSave = canSave
          || (definitions._clanInspect == state
            && currentScreen.state != definitions._clanJoin)
          || (definitions._clanJoin == state
            && currentScreen.state != definitions._clanInspect);

      if (0 < _flowStack.Count)
      {
        canSave &= (_flowStack.Peek() != state);
      }

      return canSave;
    }

    /// <summary>
    /// Linear search of the definition's states by name. An empty name returns null quietly, and an
    /// unknown name is logged.
    /// </summary>
    private FlowState FindFrontendState(string stateName)
    {
      FlowState foundState = null;

      if (!string.IsNullOrEmpty(stateName))
      {
        foreach (var fes in _feDefinition._states)
        {
          if (fes.name == stateName)
          {
            foundState = fes;
            break;
          }
        }

        if (null == foundState)
        {
          Debug.LogErrorf("Could not find FE state '{0}'", stateName);
        }
      }

      return foundState;
		}

    /// <summary>
    /// The Highscore tag becomes GameOver when the local player exists and did not escape. Before
    /// the splash has been seen, Menus is swapped for Menus2.
    /// </summary>
    private void ChangeMusicState(FlowState enter)
    {
      var tag = enter._musicTag;

      if (MusicTag.Highscore == tag)
      {
        var player = GamePlayer.FindLocalPlayer();

        if (null != player)
        {
          if (player.endState != GamePlayerEndState.Escaped)
          {
            tag = MusicTag.GameOver;
          }
        }
      }

      if (!_splashPreload)
      {
        if (tag == MusicTag.Menus)
        {
          tag = MusicTag.Menus2;
        }
      }

      var ac = AudioController.FindOrLoad();
      ac.PlayMusic(tag, MusicCue.Intro, false);
    }

    /// <summary>
    /// Acts only when nav visibility would actually change. Move-start actions wait
    /// _navBarActionDelay into the camera move; move-end actions fire that long before
    /// movementEndTime, so a 3-second move with a 0.5 delay fires at 2.5. An immediate show passes
    /// true when leaving end-of-round.
    /// </summary>
    private void UpdateNavBarState(FlowState state)
    {
      if (null == Core.instance)
      {
        return;
      }

      var navBars = Core.instance._navBars;
      var showingNav = navBars.showing;

      switch (state._navBarAction)
      {
        case FlowState.NavBarAction.Hide:
          {
            if (showingNav)
            {
              navBars.Hide(null, false);
            }
          }
          break;

        case FlowState.NavBarAction.Show:
          {
            if (!showingNav)
            {
              bool easyCartel = (feState == _feDefinition._endOfRound);
              navBars.Show(null,easyCartel);
            }
          }
          break;

        case FlowState.NavBarAction.ShowMoveStart:
          {
            if (!showingNav)
            {
              StartCoroutine(ShowNavBarMoveDelay(state._navBarActionDelay,
                true));
            }
          }
          break;

        case FlowState.NavBarAction.ShowMoveEnd:
          {
            if (!showingNav)
            {
              var time = _videoMain.movementEndTime - state._navBarActionDelay;
              StartCoroutine(ShowNavBarMoveDelay(time, true));
            }
          }
          break;

        case FlowState.NavBarAction.HideMoveStart:
          {
            if (showingNav)
            {
              StartCoroutine(ShowNavBarMoveDelay(state._navBarActionDelay,
                false));
            }
          }
          break;

        case FlowState.NavBarAction.HideMoveEnd:
          {
            if (showingNav)
            {
              var time = _videoMain.movementEndTime - state._navBarActionDelay;
              StartCoroutine(ShowNavBarMoveDelay(time, false));
            }
          }
          break;
      }
    }

    private void UpdateBackButton()
    {
      if (null == Core.instance)
      {
        return;
      }

      var navBars = Core.instance._navBars;

      // Enabled whenever the screen asked for it, the office view is in use, or there is anything
      // to go back to.
      bool show = _screenRequestedBackButton || _enteredOffice || 0 < _flowStack.Count;
      navBars.EnableButton(NavBars.ButtonDir.SouthWest, show);
    }

    private void UpdateStoreButton(FlowState state)
    {
      if (null == Core.instance)
      {
        return;
      }

      var navBars = Core.instance._navBars;

      navBars.EnableButton(NavBars.ButtonDir.NorthEast, NarrativePanel.PanelType.Store != state._panelType);
    }

    private void UpdateOptionsButton(FlowState state)
    {
      if (null == Core.instance)
      {
        return;
      }

      var navBars = Core.instance._navBars;
      navBars.EnableButton(NavBars.ButtonDir.SouthEast, _feDefinition._userOptions != state);
    }

    /// <summary>
    /// A time of zero or less acts at once. Otherwise the time is capped at movementEndTime, and
    /// the coroutine waits while the camera moves and has not reached it; if the move ends early,
    /// it acts then.
    /// </summary>
    private System.Collections.IEnumerator ShowNavBarMoveDelay(float when, bool show)
    {
      if (null == Core.instance)
      {
        yield break;
      }

      if (0f < when)
      {
        var cam = _videoMain;
        when = Mathf.Min(when, cam.movementEndTime);

        while (cam.isMoving && when > cam.currentMoveTime)
        {
          yield return null;
        }
      }

      var navBars = Core.instance._navBars;

      if (show)
      {
        navBars.Show(null, false);
      }
      else
      {
        navBars.Hide(null, false);
      }
    }

    protected void UpdateEditor()
    {
    }

    private void UpdateStandaloneCheats()
    {
    }

    /// <summary>
    /// Reports every ad request as not ready and ignores requests to show. Assigning
    /// OnRewardedAdState only logs an error.
    /// </summary>
    class NoAds : IAdService
    {
      public void TryCreateAd(AdType adType, string adTag, System.Action<AdType, string, bool> callback)
      {
        callback(adType, adTag, false);
      }

      public void ShowRewardedAd(string tag) { }

      public AdCallback OnRewardedAdState
      {
        get { return null; }
        set { Debug.LogError("Woe betide you - you're registerd with NoAds"); }
      }
    }

    /// <summary>
    /// Records events instead of acting on them, so the transition code can replay the last one
    /// once the screen is fully wired.
    /// </summary>
    class EventTooEarly : IEventListener
    {
      public Noteable LastEvent { get; set; }
      public void OnEvent(Noteable what) { LastEvent = what; }

      public string[] currentActionParts
      {
        get; private set;
      }

      public void DoAction(string action) { }
      public void ActivateBackButton(bool no) {}
    }

    /// <summary>
    /// Drops every event and action from screens that are being retired.
    /// </summary>
    class EventTooLate : IEventListener
    {
      public void OnEvent(Noteable what) { }

      public string[] currentActionParts
      {
        get; private set;
      }

      public void DoAction(string action) { }
      public void ActivateBackButton(bool no) {}
    }

  }
}
