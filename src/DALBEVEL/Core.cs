/*
 * Acts as the front end's singleton hub. It queues and shows modal dialogs, switches between the
 * cash and gold stores, and loads sprites. It also drives a full-screen fade and reacts to server
 * maintenance and forced-upgrade signals. Awake registers the instance. The Start coroutine sets
 * up the fader, modal hooks, sprite banks and messenger events, waits for Constants and
 * PlayerProfile, initialises the promo banners and then sets ready. Modals share one list of
 * pending requests keyed by integer handles. Update keeps showing the newest request whenever its
 * dialog is free.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brameren;
using UnityEngine;
using UnityEngine.Rendering;
using Tutorial;

using GUI= UnityEngine.GUI;
using Debug = Brameren.Debug;

namespace DALBEVEL {
    public class Core : MonoBehaviour {
        //========================================//
        public static Core instance {
            get; private set;
        }

        internal const bool PermitDebug = false;
        private const string UnknownSpriteName = "tg_unknown";
        private const string TextBibleName = "general_text";

        public bool ready {
            get;
            private set;
        }

        public NavBars _navBars;
        public ModalDialog _modal, _modalSmall, _pax10Modal;
        public Spinner _spinner;

        public Camera _foregroundCamera;
        public Canvas _foregroundCanvas;
        
        public Notifications _notifications;
        public Matchmaking _matchmaking;               
        
        public GameObject _debugUI;
        public DevMessages _devMessages;

        public CashStore cashStore;
        public GoldStore goldStore;

        /// <summary>
        /// True while either queued dialog or the spinner is showing, or while either store is
        /// active.
        /// </summary>
        public bool isShowingModal {
            get {
                return _modal.isShowing || _modalSmall.isShowing || _spinner.isShowing || cashStore.isActiveAndEnabled || goldStore.isActiveAndEnabled;
            }
        }

        public ChatSwitchboard Switchboard { get; private set; }

        public Ads.IAdService AdService {
            get;
            set;
        }

        public Camera _feFader;
        public Material _fadeMaterial;
        private int _idFadeLevel;

        public PromoBannerData promoBannerData;
        public PromoBannerData lootBannerData;

        /// <summary>
        /// Sprites loaded from Resources, keyed by name; failed loads are not stored.
        /// </summary>
        private readonly Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>(100);
        /// <summary>
        /// Names with a Resources load in flight, so concurrent requests for one name wait instead
        /// of loading again.
        /// </summary>
        private readonly HashSet<string> _pendingSprites = new HashSet<string>();
        private int _lastModalHandle;
        /// <summary>
        /// Pending modal requests in order of arrival. The last entry is the one Update tries to
        /// show.
        /// </summary>
        private List<ModalInfo> _activeModals = new List<ModalInfo>();
        private enum ModalSize { Normal, Small };
        struct ModalInfo {
            public int handle;
            public ModalSize size;
            public ModalParams parms;
        }

        public SpriteBank[] _banks;

        //========================================//
        protected void Awake() {
            // A second instance logs an error but still runs the rest of Awake. Profile events are
            // hooked only if a profile exists at this point.
            if (null == instance) {
                instance = this;

                if (PlayerProfile.instance) {
                    PlayerProfile.instance.OnErrorCodeReceived += ErrorCodeReceived;
                    PlayerProfile.profileChangeCallback += OnPlayerProfileUpdated;
                }
            } else {
                Debug.LogError(this, "Too many FE.Core instances");
            }

            Switchboard = GetComponent<ChatSwitchboard>();

            // Debug UI must be off
            _debugUI.SetActive(false);
        }

        protected IEnumerator Start() {
          // Turns off immediate-mode GUI input.
          GUI.enabled = false;
            InitialiseFader();

            _modal.onDeactivate += OnDeactivateModal;
            _modalSmall.onDeactivate += OnDeactivateModal;

            PreloadSprites();

            var messenger = Meta.Instance.Messenger;
            messenger.onMaintenance += OnServerMaintenance;
            messenger.onUpgradeClient += OnForceUpgradeClient;
            // Runs until ready, checking the messenger's flags each frame alongside the event
            // handlers hooked above.
            StartCoroutine(UpgradeSentinel());

            while (!Constants.loaded) {
                yield return null;
            }
            while (!PlayerProfile.initialized) {
                yield return null;
            }
            // The banners need both the constants and the player profile, hence the two waits
            // above.
            promoBannerData.Init("MainScreenPromos/", false);
            lootBannerData.Init("LootPromos/", true);

            ready = true;
            yield return new WaitForSeconds(5);

#pragma warning disable 168
            bool showDebugUI= PlayerProfile.instance.showDebugUI;
#pragma warning restore 168
            debugUiVisible = showDebugUI;
        }

        private IEnumerator UpgradeSentinel() {
            while (!ready) {
                var messenger = Meta.Instance.Messenger;
                // _showingUpgradeMessage stops the upgrade modal being queued every frame.
                // Repeated maintenance calls are ignored inside OnServerMaintenance.
                if (null != messenger && !_showingUpgradeMessage) {
                    if (messenger.upgradeClient) {
                        OnForceUpgradeClient();
                    } else if (messenger.maintenance) {
                        OnServerMaintenance(true);
                    }
                }

                yield return null;
            }
        }

        private void ErrorCodeReceived(string errorCode) {
            int modalHandle;
            // The server's error code is used directly as the text key.
            ModalParams parms = new ModalParams()
                                    {
                                        Message = TextBible.instance.GetText("error_codes_text", errorCode),
                                        Features = ModalFeature.Ok | ModalFeature.TitleError,
                                        Type = ModalType.Status
                                    };
            ShowSmallModal(out modalHandle, parms);
        }

        private void OnPlayerProfileUpdated(PlayerProfile pp) {
            if(pp.kickedFromClan) {
                _navBars.UpdateLabels(pp);
            }
        }

        protected void OnDestroy() {
            if (this == instance) {
                instance = null;

                if (PlayerProfile.instance) {
                    PlayerProfile.instance.OnErrorCodeReceived -= ErrorCodeReceived;
                    PlayerProfile.profileChangeCallback -= OnPlayerProfileUpdated;
                }
            }

            // Meta.Instance is checked because it may already be gone during teardown.
            var messenger = (null == Meta.Instance) ? null : Meta.Instance.Messenger;
            if (null != messenger) {
                messenger.onMaintenance -= OnServerMaintenance;
                messenger.onUpgradeClient -= OnForceUpgradeClient;
            }
        }

        protected void Update() {
            // Only the newest request is considered. Requests queued while a dialog is busy wait
            // until it deactivates and OnDeactivateModal removes its entry.
            if (_activeModals.Count > 0) {
                var modalInfo = _activeModals[_activeModals.Count - 1];
                if (ModalSize.Normal == modalInfo.size) {
                    if (!_modal.isShowing) {
                        ImmediateShow(_modal, modalInfo.handle, modalInfo.parms);
                    }
                } else if (!_modalSmall.isShowing) {
                    ImmediateShow(_modalSmall, modalInfo.handle, modalInfo.parms);
                }
            }
            promoBannerData.Update();
        }

        //========================================//
        public bool debugUiVisible {
            get {
                bool value= false;
                PlayerProfile pp = PlayerProfile.instance;
                if (PlayerProfile.initialized && null != pp) {
                    value = pp.showDebugUI;
                }
                return false;
            }
            set {
                bool state= false;
                if (null != _debugUI) {
                    _debugUI.SetActive(state);
                    PlayerProfile.instance.SetShowDebugUI(state);
                }
            }
        }

        //========================================//
        public void ShowNavBars(System.Action onShown) {
            _navBars.Show( onShown, false );
        }

        public void HideNavBars(System.Action onHidden) {
            _navBars.Hide( onHidden, false );
        }

        //========================================//
        public void OnFirstSceneFrame() {
        }

        //========================================//
        public void ShowCashStore(string contextMessage, CashStore.OnLeaveStore onLeaveStore) {
            // Does nothing if the cash store is already open, and closes the gold store first so
            // only one store is visible.
            if (!cashStore.gameObject.activeSelf) {
                if (goldStore.gameObject.activeSelf) {
                    goldStore.HideGoldStore(false);
                }
                cashStore.ShowCashStore(contextMessage, onLeaveStore);
            }
        }

        public void ShowCashStore() {
          // This parameterless entry point opens the store only when no tutorial manager exists or
          // all its gates are cleared.
          if (TutorialManager.instance == null || TutorialManager.instance.AreAllGatesCleared()) {
            ShowCashStore(null, null);
          }
        }

        public void ShowInbox() {
            if (TutorialManager.instance == null || TutorialManager.instance.AreAllGatesCleared()) {
                // At most one store is closed, and the gold store is checked first.
                if (goldStore.gameObject.activeSelf) {
                    goldStore.HideGoldStore(false);
                } else if (cashStore.gameObject.activeSelf) {
                    cashStore.HideCashStore();
                }

                var dir = Director.instance;
                if(null != dir) {
                    dir.OnEvent(Noteable.Inbox);
                }
            }
        }

        public void ShowGoldStore(string contextMessage, GoldStore.OnLeaveStore onLeaveStore) {
            // When gold selling is not ready, an error modal replaces the store, and its OK button
            // still runs onLeaveStore if one was given.
            if (!goldStore.gameObject.activeSelf) {
                if (Constants.Currencies.GoldSellingReady) {
                    if (cashStore.gameObject.activeSelf) {
                        cashStore.HideCashStore();
                    }

                    goldStore.ShowGoldStore(contextMessage, AdService, onLeaveStore);
                } else {
                    ModalParams parms = new ModalParams() {
                        Type = ModalType.Error,
                        Features = ModalFeature.Ok,
                        Title = TextBible.instance.GetText("store_text", "GOLD_STORE_UNAVAILABLE_TITLE"),
                        Message = TextBible.instance.GetText("store_text", "GOLD_STORE_UNAVAILABLE_MSG"),
                        OnPositveAction = () => {
                            if (onLeaveStore != null) {
                                onLeaveStore();
                            }
                        }
                    };
                    int handle;
                    ShowModal(out handle, parms);                    
                }                
            }
        }

        private int NextModalHandle() {
            // Pre-increments, so the first handle is 1 and 0 stays free to mean "no modal" in the
            // dismiss methods.
            return _lastModalHandle = _lastModalHandle + 1;
        }

        public void ShowGoldStore() {
          if (TutorialManager.instance == null || TutorialManager.instance.AreAllGatesCleared()) {
            ShowGoldStore(null, null);
          }
        }

        /// <summary>
        /// The request is queued even when the dialog is busy. For example, if A (handle 1) is
        /// showing and B (handle 2) is requested, B waits until A deactivates, then Update shows
        /// it.
        /// </summary>
        public void ShowModal(out int handle, ModalParams showParams) {
            handle = NextModalHandle();
            _activeModals.Add(new ModalInfo { handle = handle, size = ModalSize.Normal, parms = showParams });
            _modal.tryToDismiss = false;
            if (!_modal.isShowing) {
                ImmediateShow(_modal, handle, showParams);
            }
        }

        /// <summary>
        /// A handle of 0 is ignored. The dialog is closed only if it currently holds this handle;
        /// otherwise the queued request is just dropped. The caller's handle is reset to 0.
        /// </summary>
        public void DismissModal(ref int handle) {
            if (0 != handle) {
                if (handle == _modal.handle) {
                    if (_modal.isShowing) {
                        _modal.Dismiss();
                    }
                    _modal.tryToDismiss = true;
                }
                RemoveActiveModal(handle);
                handle = default(int);
            }
        }

        public void ShowSmallModal(out int handle, ModalParams showParams) {
            handle = NextModalHandle();
            _activeModals.Add(new ModalInfo { handle = handle, size = ModalSize.Small, parms = showParams });
            _modalSmall.tryToDismiss = false;
            if (!_modalSmall.isShowing) {
                ImmediateShow(_modalSmall, handle, showParams);
            }
        }

        public void DismissSmallModal(ref int handle) {
            if (0 != handle) {
                if (handle == _modalSmall.handle) {
                    if (_modalSmall.isShowing) {
                        _modalSmall.Dismiss();
                    }
                    _modalSmall.tryToDismiss = true;
                }
                RemoveActiveModal(handle);
                handle = default(int);
            }
        }

        /// <summary>
        /// Bypasses the queue entirely and uses handle 0, so it has no list entry to remove.
        /// </summary>
        public void ShowPAX10Modal(ModalParams showParams) {
            _pax10Modal.tryToDismiss = false;
            if (!_pax10Modal.isShowing) {
                ImmediateShow(_pax10Modal, 0, showParams);
            }
        }

        public void DismissPAX10Modal() {
            if (_pax10Modal.isShowing) {
                _pax10Modal.Dismiss();
            }
            _pax10Modal.tryToDismiss = true;
        }

        public void ShowTooLowLevelModal(int requiredLevel) {
            ModalParams showParams = new ModalParams() {
                Type = ModalType.Message,
                Title = TextBible.instance.GetText(TextBibleName, "TOO_LOW_LEVEL_TITLE"),
                Message = TextBible.instance.GetText(TextBibleName, "TOO_LOW_LEVEL_MESSAGE"),
                Features = ModalFeature.Ok | ModalFeature.LevelValue,
                Value = requiredLevel
            };
            int handle;
            Core.instance.ShowSmallModal(out handle, showParams);
        }

        /// <summary>
        /// Removes whichever request the closing dialog held and hides the spinner that
        /// ImmediateShow started for it.
        /// </summary>
        private void OnDeactivateModal(ModalDialog modal) {
            if (modal.requiresSpinner && null != _spinner) {
                _spinner.Hide();
            }
            RemoveActiveModal(modal.handle);
        }

        /// <summary>
        /// Removes only the first entry with this handle.
        /// </summary>
        private void RemoveActiveModal(int handle) {
            for (int i = 0; i < _activeModals.Count; ++i) {
                if (_activeModals[i].handle == handle) {
                    _activeModals.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// The handle is set before Show so later dismiss calls and OnDeactivateModal can match the
        /// dialog to its request.
        /// </summary>
        private void ImmediateShow(ModalDialog modal, int handle, ModalParams showParams) {
            modal.handle = handle;
            modal.Show(showParams);
            if (modal.requiresSpinner && null != _spinner) {
                _spinner.Show();
            }
        }

        //----
        public void ResolveAchievements(IDictionary<string, ParseNode> response, out ParseNode node) {
            // node receives the achievement entry, or the default when it is missing. Each listed
            // ID becomes a three-second notification whose message text is keyed by that ID.
            if (response.TryGetValue("newAchievements", out node)) {
                var list = node.value as List<ParseNode>;
                if (list == null)
                    return;

                for (var i = 0; i < list.Count; i++) {
                    var id = list[i].value.ToString();
                    _notifications.AddNotificationToQueue(new NotificationData() {
                        ID = id,
                        Message = TextBible.instance.GetText("achievements_completed_text", id),
                        Title = "Achievement Unlocked",
                        Type = NotificationTypes.AchievementUnlocked,
                        TimeToShowSeconds = 3f
                    });
                }
            }
        }

        //========================================//
        public bool IsSpriteInBanks(string spriteName) {
            // Only initialised banks are searched, so a sprite in a bank still initialising is
            // reported as absent.
            Sprite sprite = default(Sprite);
            int numBanks = _banks == null ? 0 : _banks.Length;
            for (int i = 0; i < numBanks; ++i) {
                var bank = _banks[i];
                if (bank.initialised) {
                    sprite = bank.FindSprite(spriteName);
                    if (null != sprite) {
                        break;
                    }
                }
            }

            return null != sprite;
        }

        public void LoadSprite(string spriteName, Action<string, Sprite> onLoaded) {
            // A null or empty name loads the fallback sprite instead.
            spriteName = string.IsNullOrEmpty(spriteName)
                ? UnknownSpriteName
                : spriteName;

            // Initialised banks are checked first, then the cache; a hit runs onLoaded before this
            // method returns. Otherwise the callback runs later from the coroutine.
            Sprite sprite;
            int numBanks = _banks == null ? 0 : _banks.Length;
            for (int i = 0; i < numBanks; ++i) {
                SpriteBank bank = _banks[i];
                if (bank.initialised) {
                    sprite = bank.FindSprite(spriteName);
                    if (null != sprite) {
                        onLoaded(spriteName, sprite);
                        return;
                    }
                }
            }

            if (_spriteCache.TryGetValue(spriteName, out sprite)) {
                onLoaded(spriteName, sprite);
            } else {
                StartCoroutine(DoLoadSprite(spriteName, onLoaded));
            }
        }

        IEnumerator DoLoadSprite(string spriteName, Action<string, Sprite> onLoaded) {
            int numBanks = _banks == null ? 0 : _banks.Length;
            // Yields one frame for each bank not initialised at that moment. The search below then
            // checks every bank, whether or not it is initialised.
            for (int i = 0; i < numBanks; ++i) {
                SpriteBank bank = _banks[i];
                if (!bank.initialised) {
                    yield return null;
                }
            }

            for (int i = 0; i < numBanks; ++i) {
                SpriteBank bank = _banks[i];
                var result = bank.FindSprite(spriteName);
                if (null != result) {
                    onLoaded(spriteName, result);
                    yield break;
                }
            }

            // Another load of this name is in flight, so this waits for it to finish and then
            // reads the cache. onLoaded can receive null when that load failed.
            if (_pendingSprites.Contains(spriteName)) {
                while (_pendingSprites.Contains(spriteName)) {
                    yield return null;
                }
                Sprite sprite;
                if (!_spriteCache.TryGetValue(spriteName, out sprite)) {

                }
                onLoaded(spriteName, sprite);
            } else {
                // Marks the name as pending before the first yield so later requests wait rather
                // than start a second load. It is removed even on failure so waiters resume.
                _pendingSprites.Add(spriteName);
                ResourceRequest resReq = Resources.LoadAsync(spriteName, typeof(Sprite));
                yield return resReq;
                Sprite sprite = resReq.asset as Sprite;
                if (null != sprite) {
                    _spriteCache[spriteName] = sprite;
                }
                _pendingSprites.Remove(spriteName);
                onLoaded(spriteName, sprite);
            }

            yield break;
        }

        private void PreloadSprites() {
            int numBanks = _banks == null ? 0 : _banks.Length;
            // these can be enumerated out separately, but it doesn't seem worth it.
            for (int i = 0; i < numBanks; ++i) {
                _banks[i].Initialise();
            }
        }

        private void InitialiseFader() {
            // The fader is a blit of a black texture through the fade material after everything
            // else on _feFader. The fade level comes from the material's _FadeLevel.
            _idFadeLevel = Shader.PropertyToID("_FadeLevel");
            CommandBuffer fader = new CommandBuffer();
            fader.Blit(Texture2D.blackTexture, BuiltinRenderTextureType.CameraTarget, _fadeMaterial);
            _feFader.AddCommandBuffer(CameraEvent.AfterEverything, fader);
            SetFade(0f);
        }

        public void SetFade(float level) {
            // The level is clamped to 0..1, and the fader camera runs only above zero. For
            // example, 1.5 becomes 1, while -0.2 becomes 0 and disables it.
            level = Mathf.Clamp01(level);
            _fadeMaterial.SetFloat(_idFadeLevel, level);
            _feFader.enabled = 0f < level;
        }

        //========================================//
        private static string GetText(string key) {
            return TextBible.instance.GetText(TextBibleName, key);
        }

        private bool _showingMaintenance;
        private int _maintenanceModal;
        /// <summary>
        /// true queues the maintenance modal once; false dismisses it, which also resets
        /// _maintenanceModal to 0 through DismissModal.
        /// </summary>
        private void OnServerMaintenance(bool required) {
            if (required) {
                if (!_showingMaintenance) {
                    _showingMaintenance = true;
                    ModalParams parms= new ModalParams {
                        Type = ModalType.Message,
                        Title = GetText("SERVER_MAINTENANCE_TITLE"),
                        Message = GetText("SERVER_MAINTENANCE_MSG")
                    };
                    ShowModal(out _maintenanceModal, parms);
                }
            } else if (_showingMaintenance) {
                _showingMaintenance = false;
                DismissModal(ref _maintenanceModal);
            }
        }

        private bool _showingUpgradeMessage;
        private void OnForceUpgradeClient() {
            string key = string.Empty;
            key= "CLIENT_UPGRADE_URL_ANDROID";
            string UpgradeURL = TextBible.instance.GetText(TextBibleName, key);

            // A sticky modal whose OK button records the link in analytics, opens it and clears
            // _showingUpgradeMessage, so the sentinel can raise it again.
            ModalParams parms = new ModalParams {
                Type = ModalType.Sticky,
                Title = GetText("CLIENT_FORCE_UPGRADE_TITLE"),
                Message = GetText("CLIENT_FORCE_UPGRADE_MSG"),
                Features = ModalFeature.Ok,
                OnPositveAction = () =>
                {
                    MetaAnalytics.OnOpenURL(UpgradeURL);
                    Application.OpenURL(UpgradeURL);
                    _showingUpgradeMessage = false;
                }
            };
            int handle;
            ShowModal(out handle, parms);
            _showingUpgradeMessage = true;
        }

        /// <summary>
        /// Calls the upgrade path when requested, otherwise flips the maintenance modal between
        /// shown and dismissed.
        /// </summary>
        public void DevServerModal(bool forceUpgrade) {
            if (forceUpgrade) {
                OnForceUpgradeClient();
            } else {
                OnServerMaintenance(!_showingMaintenance);
            }
        }
    }
}
