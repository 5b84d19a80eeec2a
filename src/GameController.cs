/*
 * Runs one networked match on every client. Update drives a state machine through Ready, Wait,
 * Intro, Play, Over and Raze, and room events and RPCs keep the peers in step. Two barriers gate
 * the Wait and Intro phases. The master client spawns AI and thief pawns, pings the other players,
 * and decides when time or thieves run out. GameOver then fans the ending out to every client.
 * Shared state includes the static instance, the thief list, the cover-lease table and the escape
 * and death counters behind inGameThiefCount. Raze finally leaves the match and loads the "bank"
 * level.
 */
using UnityEngine;
using ExitGames.Client.Photon;
using Brameren;
using ExitGames.Client.Photon;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Facebook.Unity;
using Tutorial;

public class GameController : Photon.MonoBehaviour, NetworkHandler, Brameren.ObjectPool
{
	/// <summary>
	/// The match is sized for four thieves. inGameThiefCount subtracts the escaped and dead counts
	/// from this number, so the round ends when those two counts together reach four, however many
	/// thieves actually spawned.
	/// </summary>
	internal const byte
		kNominalThiefCount = 4;

	/// <summary>
	/// Set in Awake. OnDestroy clears it only while it still points at the object being destroyed.
	/// </summary>
	public static GameController
		instance;

	public static int
		gameID;

	public static GameParameters
		parameters;

	public int
		totalStolenMoney;

    private static GameAssets
        _assets;

    /// <summary>
    /// Loads the asset bundle synchronously on first access unless PreloadGameAssets has already
    /// filled it. A failed load leaves null, so the load is tried again on the next access.
    /// </summary>
    public static GameAssets assets { get {
            if (null == _assets) _assets = Resources.Load("GameAssets", typeof(GameAssets)) as GameAssets;
            return _assets;
        } }

    /// <summary>
    /// Coroutine that loads the same GameAssets resource asynchronously at low background priority,
    /// then restores the priority that was set before. Running it before anything reads assets
    /// avoids the synchronous load in the getter.
    /// </summary>
    public static IEnumerator PreloadGameAssets()
    {
        var pri = Application.backgroundLoadingPriority;
        Application.backgroundLoadingPriority = ThreadPriority.Low;
        var rr = Resources.LoadAsync("GameAssets", typeof(GameAssets));
        yield return rr;
        _assets = rr.asset as GameAssets;
        Application.backgroundLoadingPriority = pri;
    }

    /// <summary>
    /// For each of the persona's three gadget slots, finds the gadget and loads its prefab into
    /// assets.gadgets, keyed by asset name. A name already present is not loaded again, so two
    /// slots that share a prefab cost one load. Awake later moves these prefabs into assetCache and
    /// empties the dictionary. Reading assets here may trigger the synchronous load if the bundle
    /// is not loaded yet.
    /// </summary>
    public static IEnumerator PreloadGadgets(MatchPersona p)
    {
        var pri = Application.backgroundLoadingPriority;
        Application.backgroundLoadingPriority = ThreadPriority.Low;

        if (null == assets.gadgets) assets.gadgets = new Dictionary<string, GameObject>(12);

        if (!string.IsNullOrEmpty(p.gadgetID0))
        {
            GadgetData gadget = Constants.FindGadget(p.gadgetID0);
            if (gadget != null && !string.IsNullOrEmpty(gadget.assetName))
            {
                if (!assets.gadgets.ContainsKey(gadget.assetName))
                {
                    var rr = Resources.LoadAsync(gadget.assetName, typeof(GameObject));
                    yield return rr;
                    assets.gadgets[gadget.assetName] = rr.asset as GameObject;
                }
            }
        }
        if (!string.IsNullOrEmpty(p.gadgetID1))
        {
            GadgetData gadget = Constants.FindGadget(p.gadgetID1)as GadgetData;
            if (gadget != null && !string.IsNullOrEmpty(gadget.assetName))
            {
                if (!assets.gadgets.ContainsKey(gadget.assetName))
                {
                    var rr = Resources.LoadAsync(gadget.assetName, typeof(GameObject));
                    yield return rr;
                    assets.gadgets[gadget.assetName] = rr.asset as GameObject;
                }
            }
        }
        if (!string.IsNullOrEmpty(p.gadgetID2))
        {
            GadgetData gadget = Constants.FindGadget(p.gadgetID2) as GadgetData;
            if (gadget != null && !string.IsNullOrEmpty(gadget.assetName))
            {
                if (!assets.gadgets.ContainsKey(gadget.assetName))
                {
                    var rr = Resources.LoadAsync(gadget.assetName, typeof(GameObject));
                    yield return rr;
                    assets.gadgets[gadget.assetName] = rr.asset as GameObject;
                }
            }
        }
        Application.backgroundLoadingPriority = pri;
    }

    /// <summary>
    /// These three properties satisfy the ObjectPool interface. This object is what gets passed to
    /// ObjectPoolAux's StartPool, UpdatePool, ClearPool and InstantiatePooled.
    /// </summary>
    public Dictionary<UnityEngine.Object, UnityEngine.Object> lively { get; set; }
    public Dictionary<UnityEngine.Object, Stack<WeakReference>> sleepers { get; set; }
    public List<ObjectReaper> reapers { get; set; }

    /// <summary>
    /// Listeners receive the previous state first and the new state second.
    /// </summary>
    public delegate void GameStateDelegate(GameState was, GameState current);
    internal GameStateDelegate gameStateListeners
    { get; set; }

    internal GameState
		state
    {
        get { return _state; }
        // Listeners run only when the value actually changes, and they run after _state is
        // updated, so reading state inside a listener gives the new value.
        set
        {
            var was = _state;
            _state = value;
            if (was != _state && gameStateListeners != null)
            {
                gameStateListeners(was, _state);
            }
        }
    }

    /// <summary>
    /// True while a tutorial screen is running. The intro timer and the play clock stop advancing
    /// then, but gameTimer keeps running.
    /// </summary>
    internal bool
		pauseTimers { get { return Tutorial.TutorialScreen.IsRunningScreen(); } }

	internal int
		gameSeed;

	/// <summary>
	/// Per-client sequence counter that AllocNetID advances. It starts at 0 and only its low 12
	/// bits ever become non-zero, so the first ID handed out uses sequence 1.
	/// </summary>
	internal short netIDCookie;

    #region CONVERTED TO PRODUCT
    /// <summary>
    /// All IDs have this shape : sssseeee where "ssss" is the sequence and "eeee" is the sessions
    /// </summary>
    public static short NextNetID(short netID)
    {
        // Addition binds tighter than & and ^, so this increments the low 12 bits with wraparound
        // and keeps the top 4 bits. For example, 0x2005 gives 0x2006, and 0x0fff wraps to 0x0000.
        return (short)(netID + 1 & 0x0fff ^ (netID & 0xf000));
    }
    /// <summary>
    /// Allocated the next ID for the current session
    /// </summary>
    public short AllocNetID()
    {
        netIDCookie = NextNetID(netIDCookie);
        // Puts the player ID in the top bits above the 12-bit sequence. With player ID 3 and a
        // cookie of 4, the cookie becomes 5 and the result is 0x3005.
        var nid = (short)((PhotonNetwork.player.ID << 12) | netIDCookie);
        return nid;
    }
    /// <summary>
    /// Allocated the next N IDs for the current session
    /// </summary>
    public short AllocNetID(int n)
    {
        // Returns the first ID of a run of n consecutive sequence numbers and moves the cookie
        // past the rest of the run. For n of 1 or less it acts like AllocNetID(). The run can wrap
        // from 0xfff back to 0 inside the low bits.
        var netID = AllocNetID();
        for (var i = 1; i < n; ++i)
        {
            netIDCookie = NextNetID(netIDCookie);
        }
        return netID;
    }
    #endregion

    internal AudioController
		audio;

	internal NetworkController
		network;

	public Transform
		sniperSpawnPoint;

	public Transform[]
		thiefSpawnPoints;

	public Transform[]
		thiefGoalPoints;

	public GameObject
		ambience;

	public Scriptable[]
		scriptedObjects;

	public ShaderVariantCollection
		shaderVariants;

	/// <summary>
	/// A value of ~0 selects every layer until the field is set in the inspector.
	/// </summary>
	public LayerMask
		floorLayers = ~0,
		bulletLayers = ~0,
		pawnLayers = ~0,
		scriptedLayers = ~0,
		vehicleLayers = ~0,
		coverMarkerLayers = ~0,
		assistedShootingLayers = ~0;

	public GameObject
		footballTemplate;

	public Color
		nightvisionLuminance = new Color(19f / 255, 19f / 255, 19f / 255, 1f);

	/// <summary>
	/// Maps a physic material to its index in assets.physicProperties. Entry 0 is never added, so a
	/// material found only at index 0 is missing from the map.
	/// </summary>
	internal Dictionary<PhysicMaterial, byte> 
		physicMap;

	/// <summary>
	/// Prefab cache keyed by resource name. It is filled from preloaded gadgets in Awake and by
	/// GetCachedAsset on demand.
	/// </summary>
	internal Dictionary<string, GameObject>
		assetCache;

	/// <summary>
	/// A pawn holds at most one lease, because acquiring a lease evicts any lease the pawn already
	/// had. New grants are decided only by the master client.
	/// </summary>
	internal Dictionary<byte, int>
		leases; // {coverID => pawnID}

	private GameState
		_state;

	/// <summary>
	/// gameTimer is the local match clock. gameCorrTimer holds the master's time from the last
	/// Ping, advanced every frame, and gameTimer is eased toward it. gamePingTimer counts down to
	/// the master's next ping round.
	/// </summary>
	internal float
		gameTimer,
		gameCorrTimer,
		gamePingTimer;

	internal float
		gameIntroTimer;

	/// <summary>
	/// Starts at -1 so the first intro frame, index 0, counts as a change and fires INTRO_TIME.
	/// </summary>
	internal int
		gameIntroTimerIndex = -1;

	internal float
		gamePlayTimer,
		gameOverTimer,
		gameRazeTimer;

	/// <summary>
	/// Number of jammers currently active. While it is above zero the play clock stops and the
	/// game-over signal is frozen.
	/// </summary>
	internal int
		gameJamCount;

	/// <summary>
	/// Ping records kept by the master, keyed by Photon player ID. They are cleared when the master
	/// client changes.
	/// </summary>
	internal Dictionary<int, GamePing>
		pings;

	/// <summary>
	/// Round-robin cursor into PhotonNetwork.otherPlayers. Each frame pings at most one player.
	/// </summary>
	internal int
		pingIndex;

	internal SniperPlayer
		localSniper;

	internal ThiefPlayer
		localThief;

	internal Shooter
		sniper;

	internal List<Thief>
		thieves;

	internal bool
		isShooterLaserActive;

	/// <summary>
	/// Incremented on every client by rpcThiefEscaped. Together with thievesDied it drives
	/// inGameThiefCount.
	/// </summary>
	internal byte
		thievesEscaped;

	internal byte
		thievesDied;

	internal bool
		isVibrateOn;

	/// <summary>
	/// Created when 15 seconds of play remain. Its timeScale is set to 0 while the clock is jammed
	/// and back to 1 otherwise.
	/// </summary>
	internal Scriptable
		gameOverSignal;

	/// <summary>
	/// Set by QuitGame, or by a background pause of three seconds or more. It marks a voluntary
	/// exit as opposed to being ejected.
	/// </summary>
	public bool
		userQuit { get; private set; }

	/// <summary>
	/// True when the room was lost during play without the user quitting. Raze then goes to the
	/// network-error entry, and tutorial gates are not cleared.
	/// </summary>
	private bool
		_userEjectedFromRoom;

    internal int inGameThiefCount { get { return kNominalThiefCount - (thievesEscaped + thievesDied); } }
    /// <summary>
    /// Depends on the order of the GameState enum: every state declared before Over counts as in
    /// play.
    /// </summary>
    internal bool inPlay { get { return state < GameState.Over; } }
    /// <summary>
    /// A human sniper's own client holds script authority. With no sniper, or an AI sniper, the
    /// master client holds it.
    /// </summary>
    internal bool isScriptAuthority { get { return ((null != sniper) && (GamePlayerWho.You == sniper.gamePlayer.who)) || ((null == sniper || (GamePlayerWho.AI == sniper.gamePlayer.who)) && PhotonNetwork.isMasterClient); } }
	#region MonoBehaviour API

	public DamagePopups damagePopups;

	public Camera introCam;
	public Transform introExplosionOrigin;

	/// <summary>
	/// waitBarrier counts Wait events and gates the move from Ready to Wait. introBarrier counts
	/// IntroOver events and gates the move from Intro to Play.
	/// </summary>
	internal GameBarrier waitBarrier, introBarrier;
	internal int introCount;
	internal int outroState;
	internal float introExplosionTimer;
	internal byte introExplosionState;
    internal bool introMusicCoda;
    /// <summary>
    /// Set when the Intro event arrives. StartIntro waits for this flag and for 1.5 seconds spent
    /// in Wait.
    /// </summary>
    internal bool cueIntro;
    internal float introStartDelay;

    internal bool gameOverFadeOut;
	/// <summary>
	/// Real time at which the app was paused during play. A value of 0 means no pause is pending.
	/// </summary>
	internal float
        pauseTime;

	protected void Awake()
	{
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		Application.targetFrameRate = 60;
		Input.multiTouchEnabled = true;

        SharedShake.amplitude = 0;

        // Registration has to happen before any network variables are created, so it runs right
        // after the static instance is published.
        instance = this;
		PhotonExtension.Register(); // ensure registration happens before vars are instantiated

		UpdateVibrateOn();

		audio = AudioController.FindOrLoad();
		network = NetworkController.FindOrCreate();
		network.handlers.Add(this);

		gameCamera.gameObject.SetActive(false);

		// The loop starts at 1, so the material at index 0 is never entered in the map.
		physicMap = new Dictionary<PhysicMaterial, byte>(assets.physicProperties.Length);
		for (int i = 1, n = assets.physicProperties.Length; i < n; ++i)
		{
			physicMap.Add(assets.physicProperties[i].material, (byte)i);
		}

		assetCache = new Dictionary<string, GameObject>(50);
		// Moves prefabs loaded by PreloadGadgets into assetCache, then empties the shared
		// dictionary so the next preload starts clean.
		if(assets.gadgets != null)
		{
			foreach (var b in assets.gadgets)
			{
				assetCache[b.Key] = b.Value;
			}
			assets.gadgets.Clear();
		}

		for (int i = 0, n = scriptedObjects.Length; i < n; ++i)
		{
			var o = scriptedObjects[i];

			// Calls the PhotonView's non-public Awake through reflection before the object is
			// switched off. StartIntro switches autoActivate objects back on later.
			var t = o.GetComponent<PhotonView>();
			if (t != null)
				t.GetType().InvokeMember("Awake", BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Instance, null, t, null);

			o.gameObject.SetActive(false);
		}

		leases = new Dictionary<byte, int>();
		pings = new Dictionary<int, GamePing>();

		thieves = new List<Thief>();

		// The pool is started only after the collections it may touch have been created.
		ObjectPoolAux.StartPool(this);
	}

	protected IEnumerator Start()
	{
        // The journal stays open during play. OnApplicationPause, rpcGameOver and UpdateGameRaze
        // close and reopen it at their transitions.
        journal = DeviceHelper.OpenJournal();
        gameCamera.screenFader.InstantFade(0);
		HideDestinationMarker();

		if (shaderVariants != null) { shaderVariants.WarmUp(); }
		if (assets.globalShaderVariants != null) { assets.globalShaderVariants.WarmUp(); }

        DALBEVEL.StandaloneUI.Load();

        // The parameters are static and shared. Init runs first, then the round length is taken
        // from the loaded map.
        parameters.Init();
		parameters.duration = Constants.GetDurationForMap(NetworkController.loadedLevelName);

		// Arms waitBarrier before this client announces itself. Each Wait event received then
		// increments the barrier, and UpdateGameReady advances once it synchronizes.
		waitBarrier.SetFence();
		if (GamePlayer.players.Count != 0)
		{
			RaiseEvent(GameEvent.Wait, null, true, NetworkController.BROADCAST);
		}

		var fps = Meta.Instance.GetComponent<MeasureFPS>();
		fps.Clear();

        yield break;
    }

    protected void OnDestroy()
	{
		network.handlers.Remove(this); // handling in OnDestroy because major roundtrips occur (Suicide)

		if (instance == this) instance = null;
	}

	protected void OnApplicationFocus(bool focus)
	{
		if (focus)
		{
			// Vibration is read again on regaining focus, because the setting may have changed
			// elsewhere.
			UpdateVibrateOn(); // might have been changed by user while in settings
		}
		else
		{
			// On losing focus, drops the local player's touches so no input stays held; only one
			// of thief or sniper is handled.
			if (localThief != null)
			{
				localThief.CancelTouches();
			}
			else if (localSniper != null)
			{
				localSniper.CancelTouches();
			}
		}
	}

	protected void OnApplicationPause(bool pause)
    {
        // The journal is closed on every pause change and reopened only when resuming during play.
        DeviceHelper.CloseJournal(ref journal);
        journal = (inPlay && !pause) ? DeviceHelper.OpenJournal() : null;

		if (inPlay)
		{
            if (pause)
            {
                pauseTime = Time.realtimeSinceStartup;
            }
            else if (pauseTime > 0)
			{
                if (Tutorial.TutorialManager.instance == null || Tutorial.TutorialManager.instance.AreAllGatesCleared())
                {
                    // If the app was in the background for three seconds or more during play, the
                    // match ends immediately as a quit. For example, a pause at 100.0 s and a
                    // resume at 104.2 s gives 4.2 s and calls GameOver(0). This is skipped while
                    // tutorial gates remain uncleared.
                    if (Time.realtimeSinceStartup - pauseTime >= 3.0f)
                    {
                        userQuit = true;
                        _userEjectedFromRoom = false;
                        GameOver(0);
                    }
                }

                pauseTime = 0f;
            }
		}
	}

	protected void OnApplicationQuit()
	{
		// Setting the state notifies listeners, and inPlay becomes false.
		state = GameState.Quit;
        DeviceHelper.CloseJournal(ref journal);
    }

	#endregion

	private void UpdateVibrateOn()
	{
		// Vibration needs both the device setting and the profile option. With no profile, only
		// the device setting counts.
		isVibrateOn = DeviceHelper.IsVibrateOn();
		var prof = PlayerProfile.instance;
		if (null != prof)
		{
			isVibrateOn &= prof.vibrationEnabled;
		}
	}

    internal StreamWriter
        journal;

    public void Vibrate(int msec)
    {
        if (isVibrateOn)
        {
            DeviceHelper.Vibrate(msec);
        }
    }

    /// <summary>
    /// Loads by name on a cache miss and stores the result even when it is null, so a missing
    /// resource is not looked up again.
    /// </summary>
    public GameObject GetCachedAsset(string name)
	{
		GameObject go;
		if (!assetCache.TryGetValue(name, out go))
		{
			go = Resources.Load<GameObject>(name);
			assetCache[name] = go;
		}
		return go;
	}

	#region Photon Network overrides

	public void OnConnected()
	{
	}

	public void OnConnectionFail()
	{
	}

	public void OnFailedToConnect()
	{
	}

	public void OnDisconnected()
	{
	}

	public void OnConnectedToMaster()
	{
    }

	public void OnJoinedLobby()
	{
	}

	public void OnLeftLobby()
	{
	}

	public void OnCreatedRoom()
	{
    }

	public void OnCreateRoomFailed()
	{
	}

    public void OnJoinedRoom()
    {
    }

	public void OnJoinRoomFailed()
	{
	}

	public void OnLeftRoom()
	{
		// Leaving the room during play counts as ejection unless the user had already quit, and it
		// ends the game with no delay.
		if (inPlay)
		{
            _userEjectedFromRoom = !userQuit;
            GameOver(0);
		}
	}

	public void OnPlayerJoined(PhotonPlayer player)
	{
	}

	public void OnPlayerLeft(PhotonPlayer player)
	{
		// An unknown player ID is ignored. A known player turns into an AI-controlled player and
		// gets its drop time and disconnect flag recorded.
		var p = GamePlayer.FindPlayerWithPlayerID(player.ID);
		if (p == null) return;

		p.who = GamePlayerWho.AI;
		p.dropTime = gameTimer;
        p.didDisconnect = true;
	}

	public void OnMasterClientSwitched(PhotonPlayer newMasterClient)
	{
		// Old round-trip records are dropped so that the new master starts pinging from scratch.
		pings.Clear();
	}

	public void OnRoomLocked(string map)
	{
	}

	public void OnRoomUnlocked()
	{
	}

    public GameObject Spawn(string name, Vector3 p, Quaternion r)
    {
        var go = PhotonNetwork.Instantiate(name, p, r, 0);
        return go;
    }

    public GameObject SpawnWithData(string name, Vector3 p, Quaternion r, params object[] data)
	{
		var go = PhotonNetwork.Instantiate(name, p, r, 0, data);
		return go;
	}

	public GameObject SpawnInScene(string name, Vector3 p, Quaternion r, params object[] data)
	{
		var go = PhotonNetwork.InstantiateSceneObject(name, p, r, 0, data);
		return go;
	}

	public void Despawn(GameObject o)
	{
		PhotonNetwork.Destroy(o);
	}

	/// <summary>
	/// Game events travel as their byte code through NetworkController.
	/// </summary>
	public void RaiseEvent(GameEvent e, object data, bool reliable, RaiseEventOptions options)
	{
		network.RaiseEvent((byte)e, data, reliable, options);
	}

	public void Signal(GameSignal sig, int data)
	{
		// Packs the signal code into the low 8 bits and the payload above them. Signal 2 with data
		// 5 is sent as 0x502. Signals outside Intro through Play are dropped.
		if(state >= GameState.Intro && state <= GameState.Play)
			RaiseEvent(GameEvent.Signal, (byte)sig | (data << 8), true, NetworkController.BROADCAST);
	}

	public bool OnRoomEvent(NetworkEvent e)
	{
		// Returns true for every game event handled here and false for any other code.
		switch ((GameEvent)e.what)
		{
			case GameEvent.Wait:
				waitBarrier.Increment();
				return true;

			case GameEvent.Intro:
                cueIntro = true;
                return true;

			case GameEvent.IntroOver:
                introBarrier.Increment();
				return true;

			case GameEvent.Play:
				if (state == GameState.Intro) PlayGame();
				return true;

			case GameEvent.Ping:
				// Only pings from the master are accepted. The received value becomes the
				// corrected clock and is echoed back to the master as a Pong.
				if (e.sender == PhotonNetwork.masterClient.ID)
				{
					gameCorrTimer = (float)e.data;
					RaiseEvent(GameEvent.Pong, e.data, false, NetworkController.MASTERCLIENT);
				}
				return true;

			case GameEvent.Pong:
				GamePing ping;
				if (pings.TryGetValue(e.sender, out ping))
				{
					ping.send = gameTimer;
					// The ping is stamped with the current time, then the estimate moves halfway
					// toward half the round trip. With time 0.1 and a round trip of 0.2 s, it
					// becomes (0.1 + 0.2 × 0.5) × 0.5 = 0.1, which is a fixed point.
					ping.time += ((ping.send + ping.time * 0.5f) - (float)e.data) * 0.5f;
                    ping.time *= 0.5f;
                }
				return true;

			case GameEvent.Signal:
				// Both the sender and the receiver apply the Intro-through-Play window, so late
				// signals are ignored.
				if(state >= GameState.Intro && state <= GameState.Play)
				{
					var data = (int)e.data;
					switch ((GameSignal)(byte)(data & 0xff))
					{
						case GameSignal.Sniper:
							sniper.OnSignal(data >> 8);
							break;

						case GameSignal.SniperTrap:
							SignalGrid.Route<SniperTrap>(data >> 8);
							break;

						case GameSignal.ThiefTrap:
							SignalGrid.Route<ThiefTrap>(data >> 8);
							break;

						case GameSignal.Disguise:
							SignalGrid.Route<DisguiseGadget>(data >> 8);
							break;

						case GameSignal.Chute:
							SignalGrid.Route<GadgetChute>(data >> 8);
							break;

						case GameSignal.Pickup:
							SignalGrid.Route<Pickup>(data >> 8);
							break;

						case GameSignal.Scripted:
							SignalGrid.Route<Scriptable>(data >> 8);
							break;

						case GameSignal.Emote:
							SignalGrid.RouteToAll<Emote>(data >> 8);
							break;

						case GameSignal.Thief:
							SignalGrid.Route<Thief>(data >> 8);
							break;

						case GameSignal.GamePlayState:
							// For this signal, bits 8 to 23 hold the action and bits 24 to 31 hold
							// an on/off flag. For example, 0x01xxxx08 with a Jammer action turns a
							// jammer on.
							var action = (GamePlayState)(short)((data >> 8) & 0xffff);

							// the following can operate off authority only!

							switch (action)
							{
								case GamePlayState.Jammer:
									JamTimer(((data >> 24) & 0xff) != 0);
									break;

								case GamePlayState.Laser:
									isShooterLaserActive = ((data >> 24) & 0xff) != 0;
									break;
							}
							break;
					}
				}
				return true;

			default:
				break;
		}

		return false;
	}

	private void StartIntro()
	{
        MetaAnalytics.OnIntroStart();

		// Moves the audio object under the main camera so that positional sound follows the view.
		network.ClearLoadingSplash();

		gameCamera.gameObject.SetActive(true);
		var t = audio.transform;
		t.parent = gameCamera.mainCamera.transform;
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;

		if (ambience != null) { audio.PlayAmbience(ambience); }

		// The alarm is placed 20 units above the first thief spawn point.
		Instantiate(assets.burglarAlarmPrefab, thiefSpawnPoints[0].position + new Vector3(0, 20f, 0), Quaternion.identity);

		for(int i = 0, n = scriptedObjects.Length; i < n; ++i)
		{
			var o = scriptedObjects[i];
			if (o.autoActivate) o.gameObject.SetActive(true);
		}

		// Intro begins and introBarrier is armed to count the IntroOver events.
		state = GameState.Intro;
		introBarrier.SetFence();

		// Only the branch without an intro camera sends the thieves off and calls IntroDone right
		// away.
		if (introCam != null)
		{
			introCam.gameObject.SetActive(true);
		}
		else
		{
			StartThiefIntro();
			IntroDone();
		}
    }

	/// <summary>
	/// Arms a 1/80 s delay. UpdateIntroExplosion then spawns the effect once: state 0 is idle, 1 is
	/// armed, 2 is done.
	/// </summary>
	public void CreateIntroExplosion()
	{
		introExplosionTimer = 1f/80f;
		introExplosionState = 1;
	}

	private void UpdateIntroExplosion()
	{
		if (introExplosionState == 1 && (introExplosionTimer -= Time.deltaTime) <= 0f)
		{
			introExplosionState = 2;

			var pos = Vector3.zero;
			var rot = Quaternion.identity;
			// With no explicit origin, the effect goes at the average of the thief spawn points
			// with no rotation. Spawns at x = 0 and x = 4 place it at x = 2.
			if(null == introExplosionOrigin)
			{
				for (int i = 0, n = thiefSpawnPoints.Length; i < n; ++i)
				{
					pos += thiefSpawnPoints[i].position;
				}
				pos /= thiefSpawnPoints.Length;
			}
			else
			{
				pos = introExplosionOrigin.position;
				rot = introExplosionOrigin.rotation;
			}

			ObjectPoolAux.InstantiatePooled(this, assets.introExplosionPrefab, pos, rot);
		}
	}

	public void IntroDone()
	{
        MetaAnalytics.OnIntroEnd();

        // Every client counts this event into introBarrier. The master moves the match to Play
        // once the barrier synchronizes.
        RaiseEvent(GameEvent.IntroOver, null, true, NetworkController.BROADCAST);
	}    

	public void StartThiefIntro()
	{
		// Walks the static Thief.thieves list, not this.thieves. Thieves without a controller are
		// skipped, and the rest travel to the first destination of their cover point.
		for (int i = 0; i < Thief.thieves.Count; i++)
		{
			if (Thief.thieves[i].controller != null)
			{
				Thief.thieves[i].controller.TravelTo(Thief.thieves[i].controller.coverPoint.destinations[0]);
			}
		}
	}


    private void PlayGame()
	{
		// The coda plays only once, however often PlayGame runs.
		if (!introMusicCoda)
		{
			introMusicCoda = true;
            audio.PlayMusic(audio.currentRequest.tag, MusicCue.Outro, false);
            audio.UpdateMusic();
        }

		state = GameState.Play;

		// The football is spawned only when the parameters enable it.
		if (parameters.playBall) SpawnFootBall();

        MetaAnalytics.OnRoundStarted(GamePlayer.players);

        // Tutoria step
        if (TutorialManager.instance != null)
        {
            TutorialManager.instance.OnTutorialEvent(TutorialEvent.START_PLAYING);
        }
    }

	[PunRPC]
	protected void rpcGameOver(float time)
	{
        // Unity's overloaded null check returns early when the component has been destroyed but
        // the RPC still arrives.
        if (this == null)
            return;

		if (inPlay)
		{
			// The megaphone sounds only for a timed ending with thieves still unresolved. Quits
			// and ejections pass 0 and skip it.
			if (time > 0 && (thievesDied + thievesEscaped) < thieves.Count)
			{
				audio.PlayAt(audio.dubBus, assets.megaphoneFoley, audio.transform.position, 128, 1);
			}

			audio.StopAmbience();
			audio.transform.parent = null;

			if (PhotonNetwork.inRoom)
            {
                for (int i = 0, n = scriptedObjects.Length; i < n; ++i)
                {
                    var o = scriptedObjects[i];
                    if (o.isLocal) o.ScriptEvent("OnGameOver");
                }
            }

            for (int i = 0, n = GamePlayer.players.Count; i < n; ++i)
            {
                var p = GamePlayer.players[i];
                // Thieves with no end state get one now: fled if the user quit (by sniper on a
                // sniper client, by self otherwise), arrested otherwise. Those thieves,
                // disconnected thieves and every non-thief get their play time stamped.
                if (p.isThief)
                {
                    if (p.endState == GamePlayerEndState.None)
                    {
                        if (userQuit)
                        {
		                    p.endState = localSniper != null ? GamePlayerEndState.FledBySniper:GamePlayerEndState.FledBySelf;
                        }
                        else
                        {
                            p.endState = GamePlayerEndState.Arrested;
                        }
                        p.playTime = gameTimer;
                    }
                    else
                        if(p.didDisconnect)
                    {
                        p.playTime = gameTimer;
                    }
                }
                else
                {
                    p.playTime = gameTimer;
                }
            }

            for (int i = 0, n = thieves.Count; i < n; ++i)
            {
                var thief = thieves[i];

                if (thief.isLocal && thief.inGame)
                {
                    var thiefController = thief.controller;

                    if (thiefController.gamePlayer != null)
                    {
                        thiefController.gamePlayer.cashGiftsMade = thief.cashGiftsMade;
                    }

                    thiefController.OnGameOver(PhotonNetwork.inRoom);
                }

                // When a sniper client quits, each escaped thief's cash is raised to at least its
                // stolen amount.
                if (null != localSniper && userQuit)
                {
                    var p = thief.gamePlayer;
                    if (p.endState == GamePlayerEndState.Escaped)
                    {
                        p.cash = Mathf.Max(p.cash, (int)thief.stolenMoney);
                    }
                }
            }

            foreach (var p in Pawn.all)
            {
                p.pawnFlags |= PawnFlags.Stasis;
            }

            // gameOverTimer becomes the delay before the end-of-round flow that UpdateGameOver
            // counts down.
            state = GameState.Over;
			gameOverTimer = time;

			// On a thief client, the screen fades to black, cuts to the exit-round camera, fades
			// back and then starts the final fade. Without an exit camera, only the final fade
			// runs. Sniper clients do not fade here.
			if (null != localThief && null != ExitRoundCam.Instance)
			{
				gameCamera.screenFader.Fade(1, 0, 0, 0.1f, SwitchToExitRoundCamera);
			}
			else if (null != localThief)
			{
				FinalFadeOut();
			}


			// The journal is closed so the profile can check it, then reopened after the analytics
			// and inventory submissions.
			DeviceHelper.CloseJournal(ref journal);
			PlayerProfile.instance.CheckJournal();

			//analytics

			MetaAnalytics.OnRoundEnd(GamePlayer.players, gameTimer);
			// reload journal because of analytics
			PlayerProfile.instance.SubmitConsumedInventory();

            journal = DeviceHelper.OpenJournal();

            // check tutorial gates

            if (TutorialManager.instance != null && !_userEjectedFromRoom)
            {
                if (localSniper != null)
                {
                    if (!TutorialManager.instance.IsGateCleared(TutorialGate.FirstSniperMatchComplete))
                    {
                        TutorialManager.instance.ClearGate(TutorialGate.FirstSniperMatchComplete);
                    }
                    else if (!TutorialManager.instance.IsGateCleared(TutorialGate.SecondSniperMatchComplete))
                    {
                        TutorialManager.instance.ClearGate(TutorialGate.SecondSniperMatchComplete);
                    }
                }
                else
                {
                    if (!TutorialManager.instance.IsGateCleared(TutorialGate.FirstThiefMatchComplete))
                    {
                        TutorialManager.instance.ClearGate(TutorialGate.FirstThiefMatchComplete);
                    }
                }
            }
        }
	}

	private void SwitchToExitRoundCamera()
	{
		var exitRoundCam = ExitRoundCam.Instance;
		gameCamera.transform.position = exitRoundCam.transform.position;
		gameCamera.transform.rotation = exitRoundCam.transform.rotation;
		gameCamera.SetFieldOfView(exitRoundCam.ExitCam.fieldOfView);
		gameCamera.screenFader.Fade(0, 1, 0, 0.1f, FinalFadeOut);
	}

	private void FinalFadeOut()
	{
		// Reads gameOverTimer as it stands at the call. With 4 s left, the fade to black starts
		// after 3.6 s and lasts 0.2 s.
		float fadeDelay = gameOverTimer * 0.9f;
		float fadeDuration = gameOverTimer * 0.05f;
		gameCamera.screenFader.Fade(1, 0, fadeDelay, fadeDuration, null);
    }
    #endregion

    public void GameOver(float time)
    {
		// Only the master in a room broadcasts the ending. Any other caller, including a
		// non-master client still in the room, ends the game on its own side only.
		if (PhotonNetwork.inRoom && PhotonNetwork.isMasterClient)
        {
            photonView.RPC("rpcGameOver", PhotonTargets.All, time);
        }
        else
        {
            rpcGameOver(time);
        }
    }

    public void QuitGame()
    {
        var nfoMusic = AudioController.FindOrLoad();
        nfoMusic.PlayMusic(MusicTag.Start, MusicCue.Outro, false);
        nfoMusic.UpdateMusic();

        // The flag is set before leaving, so OnLeftRoom treats the exit as a quit rather than an
        // ejection.
        userQuit = true;
        gameCamera.screenFader.InstantFade(0f);
        network.LeaveRoom();
    }

	/// <summary>
	/// Runs every frame in Wait, Intro and Play, and hasPawn keeps pawns from being spawned twice.
	/// A human sniper spawns on its own client, while AI snipers and all thieves spawn on the
	/// master.
	/// </summary>
	private void SpawnPlayers()
	{
		var players = GamePlayer.players;

        for (var i = 0; i < players.Count; i++)
		{
			var player = players[i];
			if (player.isSniper && !player.hasPawn && (player.isYou || (player.isAI && PhotonNetwork.isMasterClient)))
			{
				SpawnSniper(player);
			}
			else if (player.isThief && !player.hasPawn && PhotonNetwork.isMasterClient)
			{
				SpawnThief(player);
			} // subtly SKIP network players
		}
	}

	private void SpawnSniper(GamePlayer player)
	{
		var tp = sniperSpawnPoint;

		if (player.isAI)
		{
			// The player ID is passed as instantiation data to the spawned sniper.
			var go = SpawnWithData(assets.sniperBot, tp.position, tp.rotation, player.playerID);
			var sniper = go.GetComponent<SniperBot>();
			sniper.SetSniperDef(player.persona.botDef as SniperBotDef);
		}
		else
		{
			var go = SpawnWithData(assets.sniper, tp.position, tp.rotation, player.playerID);
			localSniper = go.GetComponent<SniperPlayer>();

			var s = sniperSpawnPoint.GetComponent<SniperPlayerData>();
			// The spawn point may carry SniperPlayerData. The local sniper is initialised from it
			// only when it is present.
			if (null != s) localSniper.Initialise(s);
		}
	}

	private void SpawnThief(GamePlayer player)
	{
		var av = Constants.FindAvatar(player.persona.avatarID);

		// The spawn point is chosen by the persona index. The thief is created as a scene object
		// and then handed to its player when the ID is not negative.
		var tp = thiefSpawnPoints[player.persona.index];
		var go = SpawnInScene(av.prefab, tp.position, tp.rotation, player.playerID);

		// transfer ownership
		if (player.playerID >= 0)
		{
			var photonView = go.GetComponent<PhotonView>();
			photonView.TransferOwnership(player.playerID);
		}
	}

	public GamePlayer AddSniper(Shooter s, int playerID)
	{
		// The sniper reference is replaced even when no matching player is found.
		sniper = s;

		var gp = GamePlayer.FindPlayerWithPlayerID(playerID);
		if (gp == null) return null;

		// subtly, Sniper player may replace AI player
		if (gp.persona.role == GameRole.Sniper && gp.pawnID == 0)
		{
			gp.pawnID = s.photonView.viewID;
		}
		return gp;
	}

	public void RemoveSniper(Shooter s)
	{
		if (sniper == s) sniper = null;

		var gp = GamePlayer.FindPlayerWithPlayerID(s.gamePlayer.playerID);
		if (gp == null) return;

		// The player's pawn is cleared only if it is still this sniper's view.
		if (gp.pawnID == s.photonView.viewID) gp.pawnID = 0;
	}

	public GamePlayer AddThief(Thief t, int playerID)
	{
		thieves.Add(t);

        var gp = GamePlayer.FindPlayerWithPlayerID(playerID);
        // It may happen that we try to add an offline player so not finding him/her is legit. 
        // However, we should be adding GamePlayer at run time.
		if (gp == null) return null;

		// subtly, Thief player may replace AI player
		if (gp.persona.role == GameRole.Thief && gp.pawnID == 0)
		{
			gp.pawnID = t.pawnID;
		}
		return gp;
	}

	public void RemoveThief(Thief t)
	{
        // here t.pawnID returns the value it had before we changed it to 0 :S
		EvictThief(t.pawnID);

		thieves.Remove(t);
	}

	// cover lease
	public int FindLease(int pawnID)
	{
		foreach (var kv in leases)
		{
			if (kv.Value == pawnID) return kv.Key;
		}
		return -1;
	}

	private void EvictThief(int pawnID)
	{
		var n = FindLease(pawnID);
		if (n >= 0) leases.Remove((byte)n);
	}

	public bool GetLease( int coverID, out int lease)
	{
		// The cover ID is cut to a byte, so 300 looks up cover 44.
		return leases.TryGetValue((byte)coverID, out lease);
	}

	[PunRPC]
	protected void rpcLeaseResponse(byte coverID, int pawnID)
	{
		if (this == null) return;
		leases[coverID] = pawnID;
	}

	[PunRPC]
	protected void rpcAcquireLease(byte coverID, int pawnID)
	{
		if (this == null) return;

        // Kind of making sure that a pawn is not tied to a lease.
		EvictThief(pawnID);

		int lease;
		// Only the master grants a lease, and only for a free cover. A taken cover gets no
		// response, and the requester ends up without a lease.
		if (PhotonNetwork.isMasterClient && !leases.TryGetValue(coverID, out lease))
		{
			photonView.RPC("rpcLeaseResponse", PhotonTargets.All, coverID, pawnID);
		}
	}

	public void AcquireLease(int coverID, int pawnID)
	{
		// Requests are sent only while the game is in play.
		if (inPlay) photonView.RPC("rpcAcquireLease", PhotonTargets.All, (byte)coverID, pawnID);
	}

	[PunRPC]
	protected void rpcReleaseLease(byte coverID, int pawnID)
	{
		if (this == null) return;

		int lease;
		// Removes the lease only if this pawn holds it, so a stale release cannot drop another
		// pawn's lease.
		if (leases.TryGetValue(coverID, out lease) && lease == pawnID)
		{
			leases.Remove(coverID);
		}
	}

	public void ReleaseLease(int coverID, int pawnID)
	{
		if (inPlay)
		{
			photonView.RPC("rpcReleaseLease", PhotonTargets.All, (byte)coverID, pawnID);
		}
	}

	[PunRPC]
	protected void rpcThiefEscaped(byte coverID, int pawnID, int stolenMoney)
	{
		if (this == null) return;

		// The counter rises before the thief lookup. The loop matches by pawnID in the static
		// Thief.thieves list.
		++thievesEscaped;
		//
		// find the thief who "thiefID" represents
		//
		Thief thief = null;
		for(int i = 0; i < Thief.thieves.Count; ++i)
		{
			if(Thief.thieves[i].pawnID == pawnID)
			{
				thief = Thief.thieves[i];
				break;
			}
		}

		totalStolenMoney += stolenMoney;

		var p = thief.gamePlayer;
		p.cash = stolenMoney;
		p.cashGiftsReceived = thief.cashGiftsReceived;
		p.cashGiftsMade = thief.cashGiftsMade;
		p.hadFootball = thief.hasFootball;
		p.playTime = gameTimer;
		// The stats are copied every time, but an end state that is already set is kept.
		if (p.endState == GamePlayerEndState.None)
        {
		    p.endState = GamePlayerEndState.Escaped;
		    p.endHealth = thief.health;
		    p.maxHealth = thief.maxHealth;
        }

		for (int i = 0, n = scriptedObjects.Length; i < n; ++i)
		{
			var o = scriptedObjects[i];
			// Local scripted objects receive the updated count of thieves still in play.
			if (o.isLocal) o.ScriptEventInt("OnThiefCount", inGameThiefCount);
		}

		// The local sniper's chatter is scheduled 0.333 s later.
		if(localSniper!=null)
			localSniper.Invoke("FailureChatter", 0.333f);

        MetaAnalytics.OnThiefEscaped(thief, gameTimer);
    }

    private static string GetText(string key)
    {
        return TextBible.instance.GetText("core_game_text", key);
    }

	public void ThiefEscaped(int coverID, int pawnID, int stolenMoney)
	{
		if (inPlay) photonView.RPC("rpcThiefEscaped", PhotonTargets.All, (byte)coverID, pawnID, stolenMoney);
    }

	[PunRPC]
	protected void rpcThiefDied(int playerID, int pawnID, bool headshot)
	{
		if (this == null) return;

		++thievesDied;
		//
		// find the thief who "thiefID" represents (find the gameplayer corresponding to the thief)
		//
		Thief thief = null;
		for (int i = 0; i < Thief.thieves.Count; ++i)
		{
			if (Thief.thieves[i].pawnID == pawnID)
			{
				thief = Thief.thieves[i];
				break;
			}
		}

		var p = thief.gamePlayer;
		p.playTime = gameTimer;
		// An end state that is already set is kept. Otherwise the death is recorded as a headshot
		// or a plain kill.
		if (p.endState == GamePlayerEndState.None)
        {
            if (headshot)
            {
                p.endState = GamePlayerEndState.Headshot;
            }
            else
            {
		        p.endState = GamePlayerEndState.Killed;
            }
        }

		for (int i = 0, n = scriptedObjects.Length; i < n; ++i)
		{
			var o = scriptedObjects[i];
			if (o.isLocal) o.ScriptEventInt("OnThiefCount", inGameThiefCount);
		}

        MetaAnalytics.OnThiefDeath(thief, gameTimer);
    }

	public void ThiefDied(Thief thief, bool headshot)
	{
		if (inPlay) photonView.RPC("rpcThiefDied", PhotonTargets.All, thief.gamePlayer.playerID, thief.pawnID, headshot);
	}

    protected void Update()
	{
		// Quit and any state without a case do nothing here.
		switch (state)
		{
			case GameState.Ready:
				UpdateGameReady();
				break;

			case GameState.Wait:
				UpdateGameWait();
				break;

			case GameState.Intro:
				UpdateGameIntro();
				break;

			case GameState.Play:
				UpdateGamePlay();
				break;

			case GameState.Over:
				UpdateGameOver();
				break;

			case GameState.Raze:
				UpdateGameRaze();
				break;
		}
	}

	// raise the players down to await instantiation of sniper and thiefs

	private void UpdateGameReady()
	{
		// Every client waits on the barrier and moves to Wait once it synchronizes.
		if (waitBarrier.SynchronizeIf(true))
            state = GameState.Wait;
	}

    private void UpdateGameWait()
	{
		// this check may be useful from time to time

		if (!network.inRoom)
	    {
			OnLeftRoom();
		    return;
	    }

		SpawnPlayers();

        // Intro is requested once a HUD exists, loading no longer runs at high priority, and the
        // pawn count equals the player count. For example, one sniper and four thieves make 5 out
        // of 5. The local pawn must also be ready. Only the master activates introBarrier and
        // broadcasts Intro.
        if (null != DALBEVEL.ThiefHUD.instance || null != SniperUI.instance)
		{
            // Let the loading splash work until it is done
            if (Application.backgroundLoadingPriority != ThreadPriority.High)
            {
                // not being able to find the local react
                int localViews = ((null == sniper) ? 0 : 1);
                if(localViews + thieves.Count==GamePlayer.players.Count)
				{
					if (null != localSniper || (null != localThief && !localThief.isLoading))
					{
						if (introBarrier.ActivateIf(PhotonNetwork.isMasterClient))
						{
							RaiseEvent(GameEvent.Intro, null, true, NetworkController.BROADCAST);
						}
					}
				}
			}
		}

		// this is an experiment in reducing hitch
		introStartDelay += Time.deltaTime;
		// introStartDelay builds up from the first Wait frame. StartIntro sets the state to Intro,
		// so it runs once.
		if (introStartDelay >= 1.5f && cueIntro )
			StartIntro();
	}

    private void UpdateGameIntro()
	{
		if (!pauseTimers)
		{
			gameIntroTimer += Time.deltaTime;
		}

		// Tutorial step
		int intIndex = Mathf.FloorToInt(gameIntroTimer);
		var introTimeUpdated = intIndex != gameIntroTimerIndex;
		gameIntroTimerIndex = intIndex;
        if (TutorialManager.instance != null && introTimeUpdated)
		{
			TutorialManager.instance.OnTutorialEvent(TutorialEvent.INTRO_TIME);
        }

		SpawnPlayers();
		UpdateIntroExplosion();

        // The master broadcasts Play when the IntroOver count synchronizes.
        if (introBarrier.SynchronizeIf(PhotonNetwork.isMasterClient))
        {
            RaiseEvent(GameEvent.Play, null, true, NetworkController.BROADCAST);
        }
	}

	private void UpdateGamePlay()
	{
		var dT = Time.deltaTime;

		gameCorrTimer += dT;
		gameTimer += dT;
		// Both clocks advance, then gameTimer closes 2·dT of the gap. With dT 0.02, gameTimer at
		// 10.02 and the corrected clock at 10.52, gameTimer moves to 10.04.
		gameTimer = Mathf.Lerp(gameTimer, gameCorrTimer, 2f * dT);

		SpawnPlayers();

		ObjectPoolAux.UpdatePool(this);

		// check play-clock

		if (gameJamCount <= 0)
		{
			if (!pauseTimers)
			{
				// The play clock stops at the round duration, and it does not advance while jammed
				// or while a tutorial screen runs.
				gamePlayTimer = Mathf.Min(gamePlayTimer + dT, parameters.duration);
			}

			if(null != gameOverSignal)
			{
				gameOverSignal.timeScale = 1;
			}
		}
		else
		{
			if (null != gameOverSignal)
			{
				gameOverSignal.timeScale = 0;
			}
		}

		var remainingTime = parameters.duration - gamePlayTimer;

		if (gameOverSignal == null && remainingTime <= 15f)
		{
			gameOverSignal = Instantiate(assets.gameOverSignalPrefab).GetComponent<Scriptable>();
		}

		// outroState makes the epilogue music start only once, at 21.5 s remaining.
		if (outroState == 0)
		{
			if (remainingTime <= 21.5f)
			{
				outroState = 1;
                audio.PlayMusic(MusicTag.Epilogue, MusicCue.Intro, false);
            }
		}

		// TUTORIAL STUFF
		gameIntroTimerIndex = Mathf.FloorToInt(gamePlayTimer);

		// ping players
		if (PhotonNetwork.isMasterClient)
		{
			// Every 3 s the master drops silent players and starts a new round of pings. Later
			// frames continue the round one player at a time until pingIndex wraps back to 0.
			if ((gamePingTimer -= dT) <= 0)
			{
				gamePingTimer += 3; /* seconds */
				CheckPings();
				SendPing();
			}
			else if (pingIndex > 0) // still pinging the remaining players
			{
				SendPing();
			}

            var hurryUp = (gamePlayTimer >= parameters.duration);

            // The master ends the round with a 4 s delay once no thieves remain or the clock is
            // full.
            if(inGameThiefCount <= 0 || hurryUp)
            {
                GameOver(4);
            }
		}
	}

	private void CheckPings()
	{
		for (int i = 0; i < PhotonNetwork.otherPlayers.Length; ++i)
		{
			var p = PhotonNetwork.otherPlayers[i];
			GamePing ping;
			if (pings.TryGetValue(p.ID, out ping))
			{
				// A player whose ping record is 5 s or more behind gameTimer is disconnected, with
				// any exception ignored. Its entry is removed so later pings start fresh.
				if (gameTimer - ping.send >= 5.0f)
				{
					try
					{
						PhotonNetwork.CloseConnection(p);
					}
					catch (Exception)
					{
					}
					pings.Remove(p.ID);
				}
			}
		}
	}

	private void SendPing()
	{
		// The index is reset if the player list has shrunk.
		if (pingIndex >= PhotonNetwork.otherPlayers.Length)
			pingIndex = 0;

		if (pingIndex < PhotonNetwork.otherPlayers.Length)
		{
			var playerId = PhotonNetwork.otherPlayers[pingIndex].ID;
			var ping = default(GamePing);
			if (!pings.TryGetValue(playerId, out ping))
			{
				// A new entry is created the first time, with event options that target only this
				// player.
				pings[playerId] = ping = new GamePing { options = new RaiseEventOptions { TargetActors = new int[] { playerId } } };
			}

			ping.send = gameTimer;
			// Sends the local time plus half the current estimate. With three other players, index
			// 2 pings the third player and then wraps to 0, which ends the round.
			RaiseEvent(GameEvent.Ping, ping.send + ping.time * 0.5f, false, ping.options);

			if (++pingIndex == PhotonNetwork.otherPlayers.Length)
				pingIndex = 0;
		}
	}

	private void UpdateGameOver()
	{
		// Each frame of Over clears the pool and keeps the play clock pinned at full.
		ObjectPoolAux.ClearPool(this);

		gamePlayTimer = parameters.duration;

		// gameOverFadeOut makes this step run only once. Quits and ejections finish at once, and
		// otherwise the HUD's end-of-round sequence runs first.
		if (!gameOverFadeOut && (gameOverTimer -= Time.deltaTime) <= 0f)
		{
			gameOverFadeOut = true;

			if (_userEjectedFromRoom || userQuit)
			{
				GameActuallyOver();
			}
			else if (localThief)
			{
				if (null != DALBEVEL.ThiefHUD.instance)
					DALBEVEL.ThiefHUD.instance.PerformEOR(() => GameActuallyOver());
				else
					GameActuallyOver();
			}
			else if (null != SniperUI.instance)
			{
				SniperUI.instance.PerformEOR(() => GameActuallyOver());
			}
			else
			{
				GameActuallyOver();
			}
		}
	}

	private void GameActuallyOver()
	{
		// In offline mode, the room is left if one is open. Otherwise the network is switched to
		// offline mode. Either way the match enters Raze for 0.333 s.
		if (PhotonNetwork.offlineMode)
		{
			if (PhotonNetwork.inRoom)
			{
				network.LeaveRoom();
			}
		}
		else
		{
			network.SetOfflineMode(true);
		}

		state = GameState.Raze;
		gameRazeTimer = 0.333f;
	}

	private void UpdateGameRaze()
	{
		if ((gameRazeTimer -= Time.deltaTime) <= 0)
		{
			// common                
			audio.StopAll();
            DeviceHelper.CloseJournal(ref journal);       

            // After an ejection, the bank opens on the network-error entry. Otherwise it opens on
            // the sniper recap or the thief match end, based on the local player's role. If no
            // local player is found, the thief end is used.
            if (_userEjectedFromRoom)
            {
                DALBEVEL.Director.entryEvent = DALBEVEL.Noteable.RoundNetworkError;
            }
            else
            {
                var players = GamePlayer.players;
                var n = players.Count;
                var s = false;
                for (int i = 0; i < n; ++i)
                {
                    var p = players[i];

                    if (p.isYou)
                    {
                        s = p.isSniper;
                        p.didQuit = userQuit;
                        break;
                    }
                }
                DALBEVEL.Director.entryEvent = (s ? DALBEVEL.Noteable.SnipingRecapMenu : DALBEVEL.Noteable.ThiefMatchEnd);
            }

            network.LoadSingleLevel("bank");
		}
	}

	private void SpawnFootBall()
	{
		// Every client picks a random thief, but only the master's choice is sent.
		int thiefID = Thief.thieves[UnityEngine.Random.Range(0, Thief.thieves.Count)].pawnID;
		if (PhotonNetwork.isMasterClient)
		{
			photonView.RPC("rpcSpawnFootball", PhotonTargets.All, thiefID);
		}
	}

	[PunRPC]
	protected void rpcSpawnFootball(int id)
	{
		if (this == null) return;

		Thief thief = null;

        for (int i = 0; i < Thief.thieves.Count; ++i)
		{
			if (Thief.thieves[i].pawnID == id)
			{
				thief = Thief.thieves[i];
				break;
			}
		}
        
		// An unknown pawn ID spawns nothing. Otherwise every client creates its own local football
		// for that thief.
		if (thief == null) return;

		var go = Instantiate(footballTemplate);
		var football = go.GetComponent<Football>();
		football.Setup(thief);
	}

	private void JamTimer(bool on)
	{
		if (this == null) return;
		// Counts active jammers and clamps the count at zero, logging an error when it would go
		// below.
		gameJamCount += (on) ? (+1) : (-1);

		if (gameJamCount < 0) // oops?
		{
			Brameren.Debug.LogError("TOO MUCH JAMMIN!");
			gameJamCount = 0;
		}
	}

	private Dictionary<string, GameObject> _bagPrefabs = new Dictionary<string, GameObject>();
	public GameObject FetchBagPrefab(string name)
	{
		GameObject res;
		// The loaded result is cached even when it is null.
		if (!_bagPrefabs.TryGetValue(name, out res))
		{
			res = Resources.Load(name) as GameObject;
			_bagPrefabs.Add(name, res);
		}
		return res;
	}

	private Dictionary<string, MaskAsset> _maskAssets = new Dictionary<string, MaskAsset>();
	public MaskAsset FetchMaskAsset(string name)
	{
		MaskAsset res;
		if (!_maskAssets.TryGetValue(name, out res))
		{
			res = Resources.Load(name) as MaskAsset;
			_maskAssets.Add(name, res);
		}
		return res;
	}

	public void RecordSniperDestruction(Constants.CommodityQuality quality)
	{
		for (int i = 0; i < GamePlayer.players.Count; i++)
		{
			// Only the first player with the sniper role records the destruction.
			if (GamePlayer.players[i].persona.role == GameRole.Sniper)
			{
				GamePlayer.players[i].RecordDestruction(quality);
				break;
			}
		}
    }

    public GameCamera gameCamera;

    private GameObject _gameCameraOwner;

	public GameCamera TakeGameCamera(GameObject who)
	{
		_gameCameraOwner = who;
		// The camera is snapped under the given object. ReleaseGameCamera puts it back under this
		// controller.
		TransformAux.SnapToParent(gameCamera.transform, who.transform);
		return gameCamera;
	}

	public void ReleaseGameCamera()
	{
		_gameCameraOwner = null;
		gameCamera.transform.parent = transform;
	}

	public GameObject destinationMarker;

	public void ShowDestinationMarker(Vector3 pos)
	{
		// The marker is detached while shown so it stays fixed at the given world position. Hiding
		// it reparents it.
		destinationMarker.transform.parent = null;
		destinationMarker.transform.position = pos;
		destinationMarker.SetActive (true);
	}

	public void HideDestinationMarker()
	{
		destinationMarker.transform.parent = transform;
		destinationMarker.SetActive (false);
	}

	private readonly Dictionary<Material, IList<Material>> 
		_materialCache = new Dictionary<Material, IList<Material>>();

	/// <summary>
	/// Keeps one clone per pair of shared material and shader. HideAndDontSave keeps the clones out
	/// of the hierarchy and out of saved scenes.
	/// </summary>
	public Material FetchMaterialVariant(Material sharedMaterial, Shader variant)
	{
        // Since we only do this on the local player, then the cache prevents us from
        //  repeatedly creating new Material and switching shaders.
        Material clone = null;
		IList<Material> list;
        if (_materialCache.TryGetValue(sharedMaterial, out list))
        {
            foreach (var mat in list)
            {
                if (mat.shader == variant)
                {
                    clone = mat;
                    break;
                }
            }
        }
        else
        {
            list = new List<Material>();
            _materialCache.Add(sharedMaterial, list);
        }

        if (null == clone)
        {
            clone = new Material(sharedMaterial) { hideFlags = HideFlags.HideAndDontSave, shader = variant };
            list.Add(clone);
        }
        return clone;
    }

    private readonly Dictionary<Texture, Material>
        _frozenMaterialCache = new Dictionary<Texture, Material>();

    public Material FetchFrozenMaterial(Texture mainTexture)
    {
        Material frozenMat;
        // Creates one frozen material per texture and reuses it on later calls.
        if (!_frozenMaterialCache.TryGetValue(mainTexture, out frozenMat))
        {
            frozenMat = new Material(assets.frozenThiefMaterial) { hideFlags = HideFlags.HideAndDontSave, mainTexture = mainTexture };
            _frozenMaterialCache.Add(mainTexture, frozenMat);
        }
        return frozenMat;
    }
}
