/*
 * Drives one client's matchmaking as a state machine held in status. Initiate resets it, Update
 * sends the request once the meta server messenger is connected, and OnResponse decodes the match.
 * An all-bot match goes straight to an offline one-seat room. Any other match goes online, joins
 * or creates a room named by the match ID, and waits for the human players or ten seconds. Finish
 * then locks the room on a chosen map, and the room-locked callback records the level name that
 * LoadLevel needs. DoleOutPlayers announces the other personas with staggered delays and finally
 * reports all players ready.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Brameren;
using Tutorial;
using ExitGames.Client.Photon;

public class Matchmaking : MonoBehaviour, NetworkHandler
{
  /// <summary>
  /// Callback type for CreateBotMatch: on error it gets the error text and a fresh MatchResponse,
  /// otherwise the decoded reply.
  /// </summary>
  public delegate void BotMatchResponse(string err, MatchResponse response);

  /// <summary>
  /// The difficulty the front end asks for; its value goes into request.difficultyLevel.
  /// </summary>
  public enum Difficulty { Easy, Medium, Hard }

  /// <summary>
  /// The front end's names for the span of status in which a match is being sought or has been
  /// found: from InitiatingMatch to Ready.
  /// </summary>
  public static class Status
  {
    public const MatchmakingStatus Matched = MatchmakingStatus.InitiatingMatch;
    public const MatchmakingStatus Matched2 = MatchmakingStatus.Ready;
  }

  #region Globals

  /// <summary>
  /// Role of the local player; it picks the local persona in Initiate, the HUD scene in LoadLevel
  /// and the final ready delay in DoleOutPlayers.
  /// </summary>
  public static GameRole matchRole;
  /// <summary>
  /// Scene name from the most recent room lock, stored by OnRoomLocked.
  /// </summary>
  public static string matchScene;
  #endregion

  /// <summary>
  /// Only difficultyLevel is read from it here, when GamePlayer.AssemblePlayerList builds the
  /// player list.
  /// </summary>
  public MatchRequest request;
  /// <summary>
  /// Replaced by a fresh MatchResponse whenever matching restarts, filled by DecodeResponse, and
  /// given its levelName when the room is locked.
  /// </summary>
  public MatchResponse response;

  /// <summary>
  /// Called at the start of DoleOutPlayers with the full persona list, before the staggered
  /// announcements.
  /// </summary>
  public Action<MatchPersona[]> OnMMFinalPersonaListReceived { get; set; }

  /// <summary>
  /// Adds a persona to the match when another player joins
  /// </summary>
  public  Action<MatchPersona> OnPersonaAdded { get; set; }
  /// <summary>
  /// Informs when all players are ready to start the match
  /// </summary>
  public  Action<MatchResponse> OnAllPlayersReady { get; set; }

  /// <summary>
  /// Local persona; OnInitiate stamps its cookie, and its publicID is used to skip it when the
  /// other personas are announced.
  /// </summary>
  protected internal MatchPersona persona;
  /// <summary>
  /// Current stage; the connection callbacks compare it with &gt;=, so they depend on the enum's
  /// declared order.
  /// </summary>
  protected internal MatchmakingStatus status;
  protected internal NetworkController network;

  public string partyID;

  /// <summary>
  /// Seconds spent in WaitingForPlayers; reset to zero whenever matching restarts.
  /// </summary>
  protected float timeout;
  /// <summary>
  /// Holds the time Initiate ran, then in DoleOutPlayers the elapsed time, then the offset for
  /// later announcements.
  /// </summary>
  protected float pausation;
  public float latency = 1.0f;

  protected static readonly string[] idKeys = new string[]{ "p0", "p1", "p2", "p3", "p4" };

  //----------------------------------------------------------------------------

  // hooks to Unity callbacks.
  //

  protected void Awake()
  {
    // Registering as a handler is what routes the Photon callbacks below to this object.
    network = NetworkController.FindOrCreate();
    network.handlers.Add (this);
  }

  protected void OnDestroy()
  {
    // Unregisters so the controller no longer calls back into a destroyed object.
    network.handlers.Remove (this);
  }

  protected void Update()
  {
    // The request is sent only once the messenger is connected and the profile has user data;
    // OnInitiate moves status on, so it is sent once per entry.
    if (status == MatchmakingStatus.InitiatingMatch) {
      Brameren.ServerMessenger msgr = Meta.Instance.Messenger;
      PlayerProfile profile = PlayerProfile.instance;
      if (msgr != null && msgr.connected && profile != null && profile.userData != null) {
        OnInitiate (msgr);
      }
    }

    else if (status == MatchmakingStatus.WaitingForMatch) {
      // If the messenger drops while the reply is pending, matching restarts and the request is
      // sent again after reconnection.
      Brameren.ServerMessenger msgr = Meta.Instance.Messenger;
      if (msgr == null || !msgr.connected) {
        response = new MatchResponse();
        status = MatchmakingStatus.InitiatingMatch;
        timeout = 0;
      }
    }

    else if (status == MatchmakingStatus.Joining) {
      // WaitingForJoin is set before joining so the join is issued only once; OnJoinedRoom or
      // OnCreatedRoom then moves on.
      if (network.connectionState == NetworkConnectionState.ConnectedAndReady) {
        status = MatchmakingStatus.WaitingForJoin;
        // Clients given the same persona list build the same matchID, so they share this game ID
        // and room name.
        GameController.gameID = response.matchID.GetHashCode ();
        network.JoinOrCreateRoom (response.matchID, 5);
      }
    }

    else if (status == MatchmakingStatus.WaitingForPlayers) {
      // Counts non-AI personas; with three humans and two bots, this waits until Photon lists at
      // least three players.
      int numHumanPlayers = 0;
      for (int i = 0; i < response.personas.Length; i++) {
        if (response.personas[i].ai == false) { numHumanPlayers++; }
      }
      bool done = PhotonNetwork.playerList.Length >= numHumanPlayers;
      // The timer only runs while players are missing; after 10 seconds the match proceeds with
      // whoever has joined.
      if (!done && (timeout += Time.deltaTime) >= 10) { 
        done = true; 
      }
      // If the list cannot be assembled, status stays WaitingForPlayers and the check repeats next
      // frame.
      if (done && GamePlayer.AssemblePlayerList(response, request.difficultyLevel)) {
        status = MatchmakingStatus.Ready;
        Finish();
      }
    }
  }

  /// <summary>
  /// Called once status is Ready: starts announcing personas and locks the room on a map, which
  /// leads to OnRoomLocked.
  /// </summary>
  void Finish()
  {
    StartCoroutine( DoleOutPlayers() );

    TutorialManager tutorial = TutorialManager.instance;
    Constants.MapInfo map;
    // Until the tutorial is completed the tutorial level is used; otherwise a custom map on the
    // profile wins over a random one.
    if (tutorial != null && !tutorial.IsGateCleared(TutorialGate.TutorialCompleted)) {
      map = Constants.GetMapInfo(Constants.GameGlobals.tutorialLevel);
    }
    else {
      map = PlayerProfile.customMap ?? Constants.ChooseRandomMap();
    }
    network.LockRoom (map.SceneFile);
  }

  /// <summary>
  /// Starts or restarts matchmaking; the room from any earlier attempt is left first.
  /// </summary>
  public void Initiate()
  {
    if (status != MatchmakingStatus.Inactive) {
      network.LeaveRoom ();
    }

    persona = MatchPersona.GetLocalPersona( matchRole );

    // The local persona is announced at once; the others follow in DoleOutPlayers.
    OnPersonaAdded( persona );

    StartCoroutine( GameController.PreloadGadgets( persona ) );

    response = new MatchResponse();
    status = MatchmakingStatus.InitiatingMatch;
    timeout = 0;
    // Start time that DoleOutPlayers subtracts to find how long matching and loading already took.
    pausation = Time.timeSinceLevelLoad;
  }

  /// <summary>
  /// Cancel
  /// </summary>
  public void Cancel()
  {
    Cancel( false );
  }
  /// <summary>
  /// Cancel
  /// </summary>
  /// <param name="force">Whether to force the cancellation or not</param>
  public void Cancel( bool force )
  {
    // A server-side cancel is sent only while the request is outstanding, or when forced by an
    // EAGAIN retry; its answer goes to OnCancelResponse.
    if  (force || status == MatchmakingStatus.WaitingForMatch) {
      status = MatchmakingStatus.CancellingMatch;

      Json json = new Json();
      // The server matches the cancel to the request by the persona's cookie.
      Json object1 = json.BeginObject().Name("kuki").Value(persona.cookie).EndObject();

      Brameren.ServerMessenger msgr = Meta.Instance.Messenger;
      int seq = msgr.Send("cm", object1, OnCancelResponse);
      msgr.SetMessagePriority(seq, 100);
    }

    else if (status != MatchmakingStatus.Inactive) {
      // Any other active stage is dropped locally and the network goes offline; an Inactive
      // matcher is left as is.
      status = MatchmakingStatus.Inactive;
      network.SetOfflineMode( true );
    }
  }

  /// <summary>
  /// Ignored unless a cancel is still pending. EAGAIN resends the cancel; any other answer,
  /// including one with fewer than two nodes, ends matching.
  /// </summary>
  private void OnCancelResponse( string error, List<ParseNode> recv )
  {
    if (status == MatchmakingStatus.CancellingMatch) {
      string ecode = "";
      if (recv.Count >= 2) {
        ParseNode e2 = recv[1];
        recv = (List<ParseNode>)e2.value;

        // The payload is a flat list of key, value, comma; each pass skips a leading comma, reads
        // a key and leaves i on its value, and the loop increment steps past the value.
        for (int i = 0, top = recv.Count; i < top; i++) {
          ParseNode e = recv[i];
          if (e.token == ParseToken.Comma)
            i++;
          ParseNode e3 = recv[i++];
          
          string str = (string)e3.value;
          switch (str) {
          case "errCode":
            ecode = (string)recv[i].value;
            break;
          }
        }
      }

      if (ecode == "EAGAIN") {
        Cancel( true );
      } else {
        status = MatchmakingStatus.Inactive;
        network.SetOfflineMode( true );
      }
    }
  }

  /// <summary>
  /// Entered from Update; status changes first so Update does not send again while the reply is
  /// pending.
  /// </summary>
  protected void OnInitiate( Brameren.ServerMessenger msgr )
  {
    status = MatchmakingStatus.WaitingForMatch;

    // Before the Match Request Round Trip
    //
    persona.cookie = Process.GetCurrentProcess().Id;
    if (string.IsNullOrEmpty(persona.publicID))
      persona.publicID = PlayerProfile.instance.publicID; 

    // Custom Properties for the current photon player which will 
    // pass to the rest of the players
    ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
    // uid and kuki are published as Photon player properties so other players in the room can read
    // them.
    props.Add("uid", persona.publicID);
    props.Add("kuki", persona.cookie);
    PhotonNetwork.SetPlayerCustomProperties(props);

    //
    // Build & Send the Request
    Json json = new Json();
    Json object1 = json.BeginObject().Name("ver").Value("3614");
    if (!string.IsNullOrEmpty(partyID))
      object1.Name("op").Value(partyID);

    persona.Write( object1 );
    object1.EndObject();

    TutorialManager tutorial = TutorialManager.instance;
    // Players who have not completed the tutorial use the bmm request instead of mm; both replies
    // go to OnResponse.
    if (tutorial != null && !tutorial.IsGateCleared(TutorialGate.TutorialCompleted)) {
      msgr.Send("bmm", object1, 35000, OnResponse);
    }
    else {
      msgr.Send("mm", object1, 35000, OnResponse);
    }
  }

  /// <summary>
  /// Static bot-match request at dlv 0 that leaves this object's state untouched.
  /// </summary>
  public static void CreateBotMatch( MatchPersona persona, BotMatchResponse cb )
  {
    Json json = new Json();
    Json object1 = json.BeginObject().Name("ver").Value("3614").Name("dlv").Value(0);
    persona.Write( object1 );
    object1.EndObject();

    Meta.Instance.Messenger.Send("bmm", object1, 35000, delegate( string error, List<ParseNode> recv ) {
      if (!string.IsNullOrEmpty(error)) {
        Brameren.Debug.LogErrorf(LogMode.LogError, "☯ CreateBotMatch: {0}", error);
        cb( error, new MatchResponse() );
      } else {
        cb( error, DecodeResponse( recv ) );
      }
    } );
  }

  /// <summary>
  /// Reads the reply's second node as key, value, comma entries. An errCode other than OK stops the
  /// scan, as does res. EAGAIN yields a response with only again set. Otherwise the bookie escrow
  /// is cleared, and valid is set only when res was present.
  /// </summary>
  static MatchResponse DecodeResponse(List<ParseNode> recv)
  {
    List<ParseNode> cmrData = null;
    string ecode = string.Empty;
    
    recv = (List<ParseNode>) recv[1].value;
    
    for(int i = 0, top = recv.Count ; i < top ; i++) {
      ParseNode e = recv[i];
      if (e.token == ParseToken.Comma)
        i++;
      ParseNode e7 = recv[i++];
      
      string str = (string)e7.value;
      switch(str) {
      case "errCode":
        ParseNode e4 = recv[i];
        ecode = (string)e4.value;
        if (ecode != "OK") {
          i = top;
          break;
        }
        break;
      case "res":
        ParseNode e2 = recv[i];
        cmrData = (List<ParseNode>)e2.value;
        i = top;
        break;
      }
    }
    
    MatchResponse response = new MatchResponse();
    if (ecode == "EAGAIN") {
      response.again = true;
      return response;
    }

    if (cmrData != null) {
      // Personas alternate with commas, so n nodes hold n - n/2 personas: 7 nodes give 7 - 3 = 4.
      response.personas = new MatchPersona[(cmrData.Count-cmrData.Count/2)];
      // Commas separate the personas
      for (int i = 0, j = 0, top = cmrData.Count; i < top; i++) {
        ParseNode e = cmrData[i];
        if (e.token == ParseToken.Comma)
          i++;
        response.personas[j].Read((List<ParseNode>)cmrData[i].value, ref response.log);
        j++;
      }
      
      // Built from the first persona's public ID and cookie, so every client given the same list
      // derives the same ID.
      response.matchID = string.Format("{0}:{1}", response.personas[0].publicID, response.personas[0].cookie);
      response.valid = true;
        }

    PlayerProfile.instance.ClearBookieEscrow();

    return response;
  }

  /// <summary>
  /// Response handler should have two possible
  /// Time Out.
  /// Cancel.
  /// </summary>
  /// <param name="recv">Recv.</param>
  private void OnResponse( string error, List<ParseNode> recv )
  {
    // Replies arriving after the stage has moved on, such as after a cancel, are ignored.
    if (status == MatchmakingStatus.WaitingForMatch) {
      if (!string.IsNullOrEmpty(error)) {
        if (error != "EAGAIN")
          Brameren.Debug.LogErrorf(this, LogMode.LogError, "☯ OnResponse: {0}", error);
        // Reset back to 'InitiatingMatch' request back to meta server
        status = MatchmakingStatus.InitiatingMatch;
        return;
      }

      response = DecodeResponse(recv);

      // An EAGAIN or invalid reply restarts the request in the same way as an error.
      if (response.again || !response.valid) {
        status = MatchmakingStatus.InitiatingMatch;
        return;
      }

      int botCount = 0;
      for (int i = 0, n = response.personas.Length; i < n; i++) {
        if (response.personas[i].ai) {
          botCount++;
        }
      }
      
      ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
      // The decoded log is shared with the room as a Photon player property.
      props.Add( "log", response.log );
      PhotonNetwork.SetPlayerCustomProperties( props );
      
      // Four bots are played offline in a one-seat room with no wait; any other match goes online
      // and continues in Update's Joining branch.
      if (botCount == 4 && GamePlayer.AssemblePlayerList(response, request.difficultyLevel)) {
        GameController.gameID = response.matchID.GetHashCode ();
        network.SetOfflineMode( true );
        network.CreateRoom (response.matchID, 1);
        status = MatchmakingStatus.Ready;
        Finish();
      }
      else {
        status = MatchmakingStatus.Joining;
        network.SetOfflineMode (false);
      }
    }
  }

  // Photon callbacks handlers
  //

  public void OnConnected()
  {
  }
  public void OnConnectionFail()
  {
    // Losing the connection during a room stage returns to Joining, so Update rejoins once the
    // connection is ready again.
    if (status >= MatchmakingStatus.CreatingOrJoiningRoom)
      status = MatchmakingStatus.Joining;
  }
  public void OnFailedToConnect()
  {
    if (status >= MatchmakingStatus.CreatingOrJoiningRoom)
      status = MatchmakingStatus.Joining;
  }
  public void OnDisconnected()
  {
    if (status >= MatchmakingStatus.CreatingOrJoiningRoom)
      status = MatchmakingStatus.Joining;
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
    status = MatchmakingStatus.WaitingForPlayers;
  }
  public void OnCreateRoomFailed()
  {
    // A failed create retries from Joining, while a failed join below restarts matchmaking from
    // the request.
    status = MatchmakingStatus.Joining;
  }
  public void OnJoinedRoom()
  {
    status = MatchmakingStatus.WaitingForPlayers;
  }
  public void OnJoinRoomFailed()
  {
    response = new MatchResponse();
    status = MatchmakingStatus.InitiatingMatch;
    timeout = 0;
  }
  public void OnLeftRoom()
  {
  }
  public void OnPlayerJoined( PhotonPlayer player )
  {
  }
  public void OnPlayerLeft( PhotonPlayer player )
  {
  }
  public void OnMasterClientSwitched( PhotonPlayer newMasterClient )
  {
  }
  public void OnRoomLocked( string map )
  {
    // The coroutine stores the level name and finishes setup on clients that have not reached
    // Ready themselves.
    StartCoroutine (coLockAndLoad (map));
    matchScene = map;
  }
  public void OnRoomUnlocked()
  {
  }
  public bool OnRoomEvent( NetworkEvent e )
  {
    return false;
  }

  /// <summary>
  /// For a client that did not call Finish, waits for a valid response and an assembled player
  /// list, then marks Ready and starts the announcements.
  /// </summary>
  protected IEnumerator coLockAndLoad(string name)
  {
    response.levelName = name;
    if (status != MatchmakingStatus.Ready) {
      while (!response.valid || !GamePlayer.AssemblePlayerList( response, request.difficultyLevel )) {
        yield return null; 
      }
      status = MatchmakingStatus.Ready;
      StartCoroutine(DoleOutPlayers());
    }
  }
  
  /// <summary>
  /// Returns false until a room lock has supplied the level name, so callers can poll it.
  /// </summary>
  public bool LoadLevel()
  {
    // Wait until we have a valid level name
    if (string.IsNullOrEmpty (response.levelName))
      return false;

    MetaAnalytics.OnLevelBeginLoad( response );

    network.LoadAdditiveScenes(
      new SceneDesc("load_splash", SceneType.Splash),
      new SceneDesc(matchRole == GameRole.Sniper ? "hud_sniper" : "hud_thief", SceneType.HUD),
      new SceneDesc(response.levelName, SceneType.Main)
    );
    return true;
  }

  // Doles out players to the respespective game.
  private IEnumerator DoleOutPlayers()
  {
    // Finish and coLockAndLoad can both start this; the flag is set before the first yield, so a
    // second run stops here.
    if (_dolingOutPlayers)
      yield break;

    if (OnMMFinalPersonaListReceived != null)
      OnMMFinalPersonaListReceived( response.personas );

    _dolingOutPlayers = true;

    // Outside the tutorial this is the seconds since Initiate: 2.5 s gives a first wait of 5 - 2.5
    // = 2.5 s. In the tutorial, 4.4 gives 0.6 s.
    if (TutorialManager.instance == null || TutorialManager.instance.AreAllGatesCleared()) {
      // Account for level load time.
      pausation = Time.timeSinceLevelLoad - pausation;
    }
    else {
      pausation = 4.4f;
    }

    // Dole out all other players we didn't know about.
    if (OnPersonaAdded != null) {
      int numPlayers = response.personas.Length;
      for (int i = 0; i < numPlayers; i++) {
        // Skip personas that are ours
        if (response.personas[i].publicID != persona.publicID) {
          //HACK We don't know when is a good time to add "Joining..." notices, so instead just do it automatically based on assumed delay
          yield return new WaitForSeconds(Mathf.Max(5.0f - pausation, 0));
          // Each later announcement waits 5 - 4 = 1 second.
          pausation = 4.0f;
          OnPersonaAdded( response.personas[i] );
          StartCoroutine(GameController.PreloadGadgets(response.personas[i]));
        }
      }
    }

    _dolingOutPlayers = false;

    // Finish loading before the match starts.
    //
    // There are work to do. We can't know when the game is actually ready for
    // start especially for the other remote players. So we just want to make
    // sure to wait them to be ready.
    if (OnAllPlayersReady != null) {
      // Sniper players wait 1 second before the ready callback, others 3 seconds.
      yield return new WaitForSeconds( matchRole == GameRole.Sniper ? 1 : 3 );
      OnAllPlayersReady( response );
    }
  }

  #region Privates

  private bool _dolingOutPlayers = false;
  #endregion
}
