// Stand-in for Photon PUN's Photon.MonoBehaviour: an engine MonoBehaviour that knows its PhotonView.
namespace Photon
{
	public class MonoBehaviour : UnityEngine.MonoBehaviour
	{
		/// <summary>The PhotonView on this GameObject, or null.</summary>
		public PhotonView photonView
		{
			get { return GetComponent<PhotonView>(); }
		}
	}
}
