/// <summary>
/// Defines which values are serialized by a PhotonRigidbodyView.
/// </summary>
public enum OnSerializeRigidBody
{
    /// <summary>Serialize only velocity.</summary>
  OnlyVelocity = 0,
    /// <summary>Serialize only angularVelocity.</summary>
  OnlyAngularVelocity = 1,
  /// <summary>
  /// Serializes both velocity and angularVelocity.
  /// </summary>
  All = 2
}
