/// <summary>
/// Implemented by classes that are interested in major networking events and need to react accordingly.
/// </summary>
public interface NetworkHandler {

    /// <summary>
    /// Called when our device is connected (and not yet authenticated?).
    /// </summary>
    void OnConnected();

    /// <summary>
    /// Called when we're disconnected from the Game env.
    /// </summary>
    void OnConnectionFail();

    /// <summary>
    /// Called if the initial connection is requested but fails.
    /// </summary>
    void OnFailedToConnect();

    /// <summary>
    /// Called if the network is interrupted, including resign()
    /// </summary>
    void OnDisconnected();

    /// <summary>
    /// Called when the node completes its authentication with the master server. Typically
    /// happens before any interaction with lobbies or rooms is possible.
    /// </summary>
    void OnConnectedToMaster();

    /// <summary>
    /// Called when we have joined a lobby. Typically the lobby and rooms are ready to go afterwards.
    /// </summary>
    void OnJoinedLobby();

    /// <summary>
    /// Called when we leave the currently joined lobby. State reverts to being a master client.
    /// </summary>
    void OnLeftLobby();

    /// <summary>
    /// Called when a new room has been created by our device and is ready for use.
    /// </summary>
    void OnCreatedRoom();

    /// <summary>
    /// Called when creating a new room outright fails. Typically back to title state.
    /// </summary>
    void OnCreateRoomFailed();

    /// <summary>
    /// Called when this device has joined a list of rooms, indicating the match is beginning.
    /// Typically happens after matchmaking has identified a proper match for the player.
    /// </summary>
    void OnJoinedRoom();

    /// <summary>
    /// Counterpart to OnJoinedRoom, for when joining a room fails.
    /// </summary>
    void OnJoinRoomFailed();

    void OnLeftRoom();

    /// <summary>
    /// Receives the PhotonPlayer that entered the room.
    /// </summary>
    void OnPlayerJoined(PhotonPlayer player);

    /// <summary>
    /// Receives the PhotonPlayer that left the room.
    /// </summary>
    void OnPlayerLeft(PhotonPlayer player);

    /// <summary>
    /// Receives the player who is now the master client.
    /// </summary>
    void OnMasterClientSwitched(PhotonPlayer newMasterClient);

    /// <summary>
    /// The only room callback that carries a string, the map; OnRoomUnlocked carries nothing.
    /// </summary>
    void OnRoomLocked(string map);

    void OnRoomUnlocked();
    
  /// <summary>
  /// Handles an incoming network event.
  /// </summary>
  /// <returns><c>true</c>, if room event was received, <c>false</c> otherwise.</returns>
  /// <param name="e">The Network Event object.</param>
  bool OnRoomEvent(NetworkEvent e);
}
