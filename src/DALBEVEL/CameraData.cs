/*
 * Per-shot camera settings read by Cameraman. When _useStandardValues is true, the shot's own
 * easing and move time are replaced by the camera's configured defaults, while field of view and
 * clip distances still apply.
 */
using UnityEngine;

namespace DALBEVEL {
  public class CameraData : MonoBehaviour {
    public float _fieldOfView = 60.0f;
    public float _nearClipDistance = 0.3f;
    public float _farClipDistance = 200.0f;

    public Easing.Func _moveEasing = Easing.Func.Cubic;
    public Easing.Ease _moveEasingType = Easing.Ease.InOut;
    public Easing.Func _rotateEasing = Easing.Func.Cubic;
    public Easing.Ease _rotateEasingType = Easing.Ease.InOut;
    public Easing.Func _foVEasing = Easing.Func.Cubic;
    public Easing.Ease _foVEasingType = Easing.Ease.InOut;

    public float _moveTime = 0.7f;

    public bool _useStandardValues = true;
  }
}
