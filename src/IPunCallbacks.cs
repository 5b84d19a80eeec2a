/*
 * Declares the PUN callbacks a component can implement to hear about connection, lobby, room,
 * player, property, authentication, friend list, web RPC, ownership and lobby statistics events.
 * An implementer gets no compile-time choice of members, so each one must be written, even if it
 * is empty.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

/// <summary>
/// This interface is used as definition of all callback methods of PUN, except:
/// OnPhotonSerializeView.
/// Preferably, each PUN component should implement only the callbacks it really needs.
/// </summary>
public interface IPunCallbacks
{
    void OnConnectedToPhoton();

    void OnLeftRoom();

    void OnMasterClientSwitched(PhotonPlayer newMasterClient);

    void OnPhotonCreateRoomFailed(object[] codeAndMsg);

    void OnPhotonJoinRoomFailed(object[] codeAndMsg);

    void OnCreatedRoom();

    void OnJoinedLobby();

    void OnLeftLobby();

    /// <summary>
    /// Receives a DisconnectCause, such as ExceptionOnConnect (1023) or MaxCcuReached (32757).
    /// </summary>
    void OnFailedToConnectToPhoton(DisconnectCause cause);

    /// <summary>
    /// Takes the same DisconnectCause values as OnFailedToConnectToPhoton, but as a separate
    /// callback from it.
    /// </summary>
    void OnConnectionFail(DisconnectCause cause);

    void OnDisconnectedFromPhoton();

    void OnPhotonInstantiate(PhotonMessageInfo info);

    void OnReceivedRoomListUpdate();

    void OnJoinedRoom();

    void OnPhotonPlayerConnected(PhotonPlayer newPlayer);

    void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer);

    void OnPhotonRandomJoinFailed(object[] codeAndMsg);

    void OnConnectedToMaster();

    /// <summary>
    /// Takes no arguments, unlike the failure callbacks that receive a DisconnectCause such as
    /// MaxCcuReached.
    /// </summary>
    void OnPhotonMaxCccuReached();

    void OnPhotonCustomRoomPropertiesChanged(ExitGames.Client.Photon.Hashtable propertiesThatChanged);

    void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps);

    void OnUpdatedFriendList();

    void OnCustomAuthenticationFailed(string debugMessage);

    void OnCustomAuthenticationResponse(Dictionary<string, object> data);
    
    void OnWebRpcResponse(OperationResponse response);

    void OnOwnershipRequest(object[] viewAndPlayer);

    void OnLobbyStatisticsUpdate();
}
