/// <summary>
/// Defines which values are serialized by a PhotonTransformView.
/// </summary>
/// <remarks>
/// This is also used in PhotonTransformViewPositionControl, PhotonTransformViewRotationControl  and PhotonTransformViewScaleControl - take a look at those classes for further information about their workflow.
/// </remarks>
public enum OnSerializeTransform
{
    /// <summary>Serialize only the Position.</summary>
    OnlyPosition = 0,

    /// <summary>Serialize only the Orientation.</summary>
    OnlyRotation = 1,

    /// <summary>Serialize only the Scale.</summary>
    OnlyScale = 2,

    /// <summary>Serialize Position and Orientation.</summary>
    PositionAndRotation = 3,

    /// <summary>Serialize Position, Orientation and Scale.</summary>
    All = 4
}
