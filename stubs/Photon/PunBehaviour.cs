// Stand-in for Photon PUN's Photon.PunBehaviour: a Photon.MonoBehaviour with the PUN callbacks that
// the project's scripts override, as empty virtual methods. PhotonNetwork calls them by name, like
// any component's.
namespace Photon
{
	public class PunBehaviour : Photon.MonoBehaviour
	{
		public virtual void OnConnectedToPhoton() { }

		public virtual void OnLeftRoom() { }

		public virtual void OnMasterClientSwitched(PhotonPlayer newMasterClient) { }

		public virtual void OnPhotonCreateRoomFailed(object[] codeAndMsg) { }

		public virtual void OnPhotonJoinRoomFailed(object[] codeAndMsg) { }

		public virtual void OnCreatedRoom() { }

		public virtual void OnJoinedLobby() { }

		public virtual void OnLeftLobby() { }

		public virtual void OnFailedToConnectToPhoton(DisconnectCause cause) { }

		public virtual void OnConnectionFail(DisconnectCause cause) { }

		public virtual void OnDisconnectedFromPhoton() { }

		public virtual void OnReceivedRoomListUpdate() { }

		public virtual void OnJoinedRoom() { }

		public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }

		public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer) { }

		public virtual void OnPhotonRandomJoinFailed(object[] codeAndMsg) { }

		public virtual void OnConnectedToMaster() { }
	}
}
