using UnityEngine;

/// <summary>
/// Defines an interface for PUN serializable components.
/// </summary>
public interface IPunObservable
{
    /// <summary>
    /// Writing and reading must use the same order and types.
    /// </summary>
    void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
}
