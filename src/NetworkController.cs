/*
 * Lazily created, scene-persistent wrapper around PhotonNetwork that tracks a connection state,
 * retries connecting while online, and forwards each Photon callback to every non-null entry of
 * handlers. Custom events below code 190 reach handlers through a FIFO queue, so an event no
 * handler accepts holds back the ones after it. Codes 190 and 191 announce that a room was locked
 * or unlocked. Scene loads pause Photon's message dispatch and are timed. It starts in offline
 * mode, where RaiseEvent delivers locally instead of sending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using ExitGames.Client.Photon;
using Brameren;
using UnityEngine;
using UnityEngine.SceneManagement;

public struct SceneDesc
{
    public string name;
    public SceneType type;

    public SceneDesc(string n, SceneType t)
    {
        name = n;
        type = t;
    }
}

public class NetworkController : Photon.PunBehaviour
{
    /// <summary>
    /// Set only by FindOrCreate; a controller added any other way leaves it null.
    /// </summary>
    static NetworkController instance;
    /// <summary>
    /// Notified in list order; null entries are skipped rather than removed.
    /// </summary>
    public List<NetworkHandler> handlers;
    /// <summary>
    /// Holds room events that are waiting for some handler to accept them, oldest first; it is
    /// cleared on every offline/online switch.
    /// </summary>
    public Queue<NetworkEvent> eventQueue;
    public NetworkConnectionState connectionState;

    /// <summary>
    /// Raised after most state changes; the failure and disconnect callbacks raise it only on every
    /// third occurrence.
    /// </summary>
    public event NetworkConnectionStateChange connectionStateChange;

    /// <summary>
    /// Null from the start of an additive load until its main scene has loaded.
    /// </summary>
    public string thisLevel;
    public string nextLevel;
    public Scene splash;
    protected Stopwatch stopwatch;
    protected GameObject loadGraphic;
    /// <summary>
    /// Seconds left before Update retries a connection; set to 2–4 s after a failure.
    /// </summary>
    protected float connectTimer;
    /// <summary>
    /// Failure count modulo 3, reset on a successful connect.
    /// </summary>
    protected int connectionFailures;

    public static readonly RaiseEventOptions BROADCAST = new RaiseEventOptions() { Receivers = ReceiverGroup.All };
    public static readonly RaiseEventOptions MASTERCLIENT = new RaiseEventOptions() { Receivers = ReceiverGroup.MasterClient };
    /// <summary>
    /// Also adds the event to the room cache, so players who join later receive it too.
    /// </summary>
    public static readonly RaiseEventOptions STICKY = new RaiseEventOptions() { Receivers = ReceiverGroup.All, CachingOption = EventCaching.AddToRoomCache };

    public static NetworkController FindOrCreate()
    {
        if (instance == null)
        {
            instance = new GameObject("@@ NetworkController").AddComponent<NetworkController>();
            DontDestroyOnLoad(instance.gameObject);
        }
        return instance;
    }

    public static string loadedLevelName
    {
        get
        {
            // Without a controller, falls back to the first loaded scene.
            if (instance!=null)
                return instance.thisLevel;
            return SceneManager.GetSceneAt(0).name;
        }
    }

    public bool inRoom
    {
        get { return PhotonNetwork.inRoom; }
    }

    protected void Awake()
    {
        handlers = new List<NetworkHandler>();
        eventQueue = new Queue<NetworkEvent>(8);
        stopwatch = new Stopwatch();
        thisLevel = SceneManager.GetSceneAt(0).name;

        // When this set is non-null, PUN sends its callbacks to the objects in it, so the set is
        // created if needed and this object is added to keep receiving them.
        if (PhotonNetwork.SendMonoMessageTargets == null)
            PhotonNetwork.SendMonoMessageTargets = new HashSet<GameObject>();

        PhotonNetwork.SendMonoMessageTargets.Add(gameObject);
        PhotonNetwork.OnEventCall += OnEvent;

        // connection controlled by lobby stuff

        PhotonNetwork.autoJoinLobby = false;

        // PUN keeps the connection for 3 s after the app is paused, and disconnects after 3
        // resends of a reliable command.
        PhotonNetwork.BackgroundTimeout=3f;
        PhotonNetwork.MaxResendsBeforeDisconnect=3;

        // start in offline mode

        SetOfflineMode( true );
    }

    protected void OnDestroy()
    {
        PhotonNetwork.OnEventCall -= OnEvent;
        PhotonNetwork.SendMonoMessageTargets.Remove(gameObject);
    }

    #region load levels


    public void LoadAdditiveScenes(params SceneDesc[] requested)
    {
        StartCoroutine(DoLoadAdditiveScenes(requested));
    }

    IEnumerator DoLoadAdditiveScenes(SceneDesc[] requested)
    {
        AudioController.FindOrLoad().SetSfxFade(0f,0.1f);

        // Pauses PUN's dispatch of incoming messages so none reach half-loaded scenes; both exit
        // paths of this coroutine turn it back on.
        PhotonNetwork.isMessageQueueRunning = false;

        stopwatch.Reset();
        stopwatch.Start();

        int mainIndex = -1;

        // Finds the first Main entry; its name becomes nextLevel until that scene finishes
        // loading.
        for (int i=0, n=requested.Length; i<n; i++)
        {
            if (requested[i].type == SceneType.Main)
            {
                mainIndex = i;
                nextLevel = requested[i].name;
                break;
            }
        }

        // Without a Main scene nothing is loaded, and the sound fade and message queue are
        // restored.
        if (mainIndex==-1)
        {
            Brameren.Debug.LogError("Could not locate main scene in load request");
            stopwatch.Stop();
            AudioController.FindOrLoad().SetSfxFade(1f,1f);
            PhotonNetwork.isMessageQueueRunning = true;
            yield break;
        }

        thisLevel = null;

        for (int i=0, n=requested.Length; i<n; i++)
        {
            string sceneName = requested[i].name;
            // Only the first entry loads as Single, replacing every loaded scene except objects
            // kept by DontDestroyOnLoad; the rest load additively, each awaited in turn. For
            // [Splash, Main, HUD], the splash shows first, the main scene becomes active, and the
            // HUD arrives with its roots switched off.
            yield return SceneManager.LoadSceneAsync(sceneName, i==0 ? LoadSceneMode.Single : LoadSceneMode.Additive);
            switch (requested[i].type)
            {
                case SceneType.Splash:
                    splash = SceneManager.GetSceneByName(sceneName);
                    break;
                    
                 case SceneType.Main:
                    Scene main = SceneManager.GetSceneByName(sceneName);
                    // New objects are instantiated into the active scene, so the main scene is
                    // made active.
                    SceneManager.SetActiveScene(main);
                    nextLevel = null;
                    thisLevel = sceneName;
                    break;

                 case SceneType.HUD:
                    Scene hud = SceneManager.GetSceneByName(sceneName);
                    GameObject[] roots = hud.GetRootGameObjects();
                    for (int j=0, m=roots.Length; j<m; j++)
                        roots[j].SetActive(false);
                    break;
            }
        }

        stopwatch.Stop();

        // The load time in seconds, measured from the start of the coroutine, goes to analytics.
        float lapse = (float)stopwatch.Elapsed.TotalSeconds;
        MetaAnalytics.OnLevelLoaded( lapse );

        PhotonNetwork.isMessageQueueRunning = true;
    }

    public void LoadSingleLevel(string name)
    {
        // Pauses PUN's message dispatch and restarts the load stopwatch, then requests the scene,
        // which Unity loads at the next frame; thisLevel changes at once.
        PhotonNetwork.isMessageQueueRunning = false;

        stopwatch.Reset();
        stopwatch.Start();

        SceneManager.LoadScene( name, LoadSceneMode.Single );
        thisLevel = name;
    }

    public bool HasLoadingSplash()
    {
        return splash.IsValid();
    }

    public void ClearLoadingSplash()
    {
        // Hides the splash by deactivating its roots rather than unloading it. It then resets
        // splash to a default, invalid Scene so this runs once per splash, and restores the sound
        // fade.
        if (splash.IsValid())
        {
            GameObject[] roots = splash.GetRootGameObjects();
            for (int i=0, n=roots.Length; i<n; i++)
                roots[i].SetActive(false);
            splash = new Scene();

            AudioController.FindOrLoad().SetSfxFade(1f,1f);
        }
    }

    #endregion

    #region connection events

    protected void Update()
    {
        // probably a connection hiccup. try to connect again.

        if (! PhotonNetwork.offlineMode )
        if (connectionState==NetworkConnectionState.Disconnected)
            if ((connectTimer-=Time.deltaTime)<=0f)
            {
                // Runs only while online and Disconnected, once connectTimer runs out. The state
                // goes to Connecting and listeners hear of it before the connect request is made.
                // The timer starts at 0, so the first online frame connects at once.
                string gameVersion = "3614";
                connectionState = NetworkConnectionState.Connecting;
                if (connectionStateChange!=null)
                    connectionStateChange();
                PhotonNetwork.ConnectUsingSettings( gameVersion );
            }

        // Runs every frame so queued room events are delivered as soon as a handler accepts them.
        PumpEvents();
    }

    public void SetOfflineMode(bool offline)
    {
        if (offline != PhotonNetwork.offlineMode)
        {
            if( offline )
            {
                if( connectionState != NetworkConnectionState.Disconnected )
                    Disconnect();
            }
            else
            {
                // Going online first leaves any offline room.
                LeaveRoom();
            }

            PhotonNetwork.offlineMode = offline;
            // Events queued under the old mode are dropped. The state is reset to Disconnected,
            // which in online mode lets Update start connecting.
            eventQueue.Clear();

            connectionState = NetworkConnectionState.Disconnected;
            if( connectionStateChange != null ) 
                connectionStateChange();
        }
    }

    public void Disconnect()
    {
        if( connectionState != NetworkConnectionState.Disconnected )
            PhotonNetwork.Disconnect();
    }

    public override void OnConnectedToPhoton()
    {
        connectionState = NetworkConnectionState.Connected;
        connectionFailures = 0; // clear

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnConnected();

        if( connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnConnectionFail( DisconnectCause excuse )
    {
        Brameren.Debug.LogErrorf(Brameren.LogMode.Network, "⇉ OnConnectionFail: {0}", excuse);

        connectionState = NetworkConnectionState.Disconnected;
        // Retries after a random delay of 2–4 s.
        connectTimer = 2f + UnityEngine.Random.value*2f;
        // The counter cycles 1, 2, 0, so handlers hear of every failure but connectionStateChange
        // fires only on every third: failures one and two stay silent, and the third notifies.
        connectionFailures = (connectionFailures+1) % 3;

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnConnectionFail();

        if( connectionFailures==0 && connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnFailedToConnectToPhoton( DisconnectCause excuse )
    {
        Brameren.Debug.LogErrorf(Brameren.LogMode.Network, "⇉ OnFailedToConnectToPhoton: {0}", excuse);

        connectionState = NetworkConnectionState.Disconnected;
        connectTimer = 2f + UnityEngine.Random.value*2f;
        connectionFailures = (connectionFailures+1) % 3;

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnFailedToConnect();

        if( connectionFailures==0 && connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnDisconnectedFromPhoton()
    {
        connectionState = NetworkConnectionState.Disconnected;
        // Shares the failure counter but leaves connectTimer unchanged, so if the timer has
        // already run out, Update reconnects on the next frame.
        connectionFailures = (connectionFailures+1) % 3;

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnDisconnected();

        if( connectionFailures==0 && connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnConnectedToMaster()
    {
        // Reaching the master server counts as ready; joining a lobby reports the same state.
        connectionState = NetworkConnectionState.ConnectedAndReady;

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnConnectedToMaster();

        if( connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnJoinedLobby()
    {
        connectionState = NetworkConnectionState.ConnectedAndReady;

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnJoinedLobby();

        if( connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnLeftLobby()
    {
        if (connectionState==NetworkConnectionState.ConnectedAndReady)
            connectionState = NetworkConnectionState.Connected;

        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnLeftLobby();

        if( connectionStateChange != null ) 
            connectionStateChange();
    }

    public override void OnReceivedRoomListUpdate()
    {
    }

    #endregion

    #region room lifecycle

    public void CreateRoom( string name, byte maxPlayers, bool visible=true, ExitGames.Client.Photon.Hashtable properties=null )
    {
        // In offline mode, a current room is left first; the same step precedes JoinOrCreateRoom
        // and JoinRoom.
        if (PhotonNetwork.offlineMode && PhotonNetwork.inRoom)
            LeaveRoom();

        var options = new RoomOptions()
        {
            IsVisible = visible,
            MaxPlayers = maxPlayers,
            CustomRoomProperties = properties,
        };

        PhotonNetwork.CreateRoom( name, options, null );
    }

    public void JoinOrCreateRoom( string name, byte maxPlayers, bool visible=true, ExitGames.Client.Photon.Hashtable properties=null )
    {
        if (PhotonNetwork.offlineMode && PhotonNetwork.inRoom)
            LeaveRoom();

        var options = new RoomOptions()
        {
            IsVisible = visible,
            MaxPlayers = maxPlayers,
            CustomRoomProperties = properties,
        };

        PhotonNetwork.JoinOrCreateRoom( name, options, null );
    }

    public override void OnCreatedRoom()
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnCreatedRoom();
    }

    public override void OnPhotonCreateRoomFailed(object[] excuse )
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnCreateRoomFailed();
    }

    public void JoinRoom( string name ) 
    {
        if (PhotonNetwork.offlineMode && PhotonNetwork.inRoom)
            LeaveRoom();
        PhotonNetwork.JoinRoom( name );
    }

    public override void OnJoinedRoom()
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnJoinedRoom();
    }

    public override void OnPhotonJoinRoomFailed(object[] excuse )
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnJoinRoomFailed();
    }

    /// <summary>
    /// Unlike the named joins, this does not leave an offline room first.
    /// </summary>
    public void JoinRandomRoom() 
    {
        PhotonNetwork.JoinRandomRoom();
    }

    public override void OnPhotonRandomJoinFailed(object[] excuse)
    {
        // A failed random join is reported as an ordinary join failure.
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnJoinRoomFailed();
    }

    public override void OnPhotonPlayerConnected(PhotonPlayer player)
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnPlayerJoined( player );
    }

    public override void OnPhotonPlayerDisconnected(PhotonPlayer player)
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnPlayerLeft( player );
    }

    public override void OnMasterClientSwitched(PhotonPlayer newMasterClient)
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnMasterClientSwitched(newMasterClient);
    }

    public void LeaveRoom()
    {
        if( PhotonNetwork.inRoom )
            PhotonNetwork.LeaveRoom();
    }

    public override void OnLeftRoom()
    {
        for (int i=0, n=handlers.Count; i<n; i++)
            if (handlers[i]!=null)
                handlers[i].OnLeftRoom();
    }

    public void LockRoom(string map)
    {
        // Only the master client can lock the room. Closing it stops new joins, and code 190
        // carries the map name to everyone reliably.
        if (PhotonNetwork.isMasterClient)
        {
            PhotonNetwork.room.open = false;
            RaiseEvent(190, map, true, BROADCAST);
        }
    }

    public void UnlockRoom()
    {
        if (PhotonNetwork.isMasterClient)
        {
            PhotonNetwork.room.open = true;
            RaiseEvent(191, null, true, BROADCAST);
        }
    }

    #endregion

    #region events

    public void RaiseEvent( byte what, object data, bool reliable, RaiseEventOptions options )
    {
        // Offline, the event skips the network and goes straight to OnEvent, with the local
        // player's ID as sender.
        if (!PhotonNetwork.offlineMode)
            PhotonNetwork.RaiseEvent( what, data, reliable, options );
        else
            OnEvent( what, data, PhotonNetwork.player.ID );
    }

    protected void OnEvent( byte what, object data, int sender )
    {
        // Codes below 190 are room events, 190 and 191 are the lock and unlock notices, and higher
        // codes are ignored.
        if( what < 190 )
        {
            NetworkEvent e = new NetworkEvent(){ 
                what=what, data=data, sender=sender 
            };

            bool pumpDispatched = false;

            // A new event is offered to handlers only once the queue has fully drained, so it
            // never overtakes an older waiting event; for example, with A still unaccepted, B is
            // queued behind A. Every handler is offered the event, even after one accepts it.
            if (PumpEvents())
                for (int i=0, n=handlers.Count; i<n; i++)
                    if (handlers[i]!=null && handlers[i].OnRoomEvent(e)) 
                        pumpDispatched = true;

            if (!pumpDispatched)
                eventQueue.Enqueue( e );
        }
        else if (what==190)
        {
            // The payload is cast to string, since LockRoom sends the map name.
            for (int i=0, n=handlers.Count; i<n; i++)
                if (handlers[i]!=null)
                    handlers[i].OnRoomLocked((string)data);
        }
        else if(what==191)
        {
            for (int i=0, n=handlers.Count; i<n; i++)
                if (handlers[i]!=null)
                    handlers[i].OnRoomUnlocked();
        }
    }

    bool PumpEvents()
    {
        // Offers the oldest event to every handler. If none accepts it, it stays at the head and
        // false is returned; otherwise it is removed and the next one is tried. Returns true once
        // the queue is empty, including when it started empty.
        while( eventQueue.Count>0 )
        {
            var next = eventQueue.Peek();
            bool dispatched = false;
            for (int i=0, n=handlers.Count; i<n; i++)
                if (handlers[i]!=null && handlers[i].OnRoomEvent(next))
                    dispatched = true;
            if (!dispatched)
                return false;
            eventQueue.Dequeue();
        }
        return true;
    }

    #endregion

}
