/*
 * Plays a short pop animation on a visible child each time it is enabled, growing then shrinking
 * its scale. It also keeps the child turned to face along the camera's horizontal view direction.
 * Update drives a three-state sequence in which 0 expands, 1 contracts and 2 holds the last scale.
 */
using UnityEngine;

public class DestinationMarker : MonoBehaviour
{
    public Transform _visibleElement;
    public float _initialScale = 0.1f;
    public float _maxScale = 1.8f;
    public float _expandSpeed = 4f;
    public float _contractSpeed = 4f;

    private Vector3 _baseVisibleScale;

    private float _progress;
    /// <summary>
    /// 0 expanding, 1 contracting, 2 finished; no case handles 2, so the scale stays where state 1
    /// left it.
    /// </summary>
    private int _presentationState;

    protected void Awake()
    {
        // Captured once so all later scaling multiplies the authored scale rather than
        // compounding.
        _baseVisibleScale = _visibleElement.localScale;
    }

    protected void OnEnable()
    {
        // Resetting here makes each re-enable replay the pop from _initialScale.
        _presentationState = 0;
        _progress = 0f;
        _visibleElement.localScale = _baseVisibleScale * _initialScale;
    }

    protected void Update()
    {
        float scale;
        switch (_presentationState)
        {
            case 0:
                // Progress advances at _expandSpeed per second, so the default 4 finishes the
                // phase in 0.25 s regardless of frame rate; the contract phase works the same way
                // with _contractSpeed.
                _progress = Mathf.Min(1f, _progress + _expandSpeed * Time.deltaTime);
                scale = DALBEVEL.Easing.CubicEaseOut(_progress, 1f, _initialScale, _maxScale);
                if (1f <= _progress)
                {
                    _presentationState = 1;
                    _progress = 0f;
                }
                _visibleElement.localScale = _baseVisibleScale * scale;
                break;
            case 1:
                _progress = Mathf.Min(1f, _progress + _contractSpeed * Time.deltaTime);
                scale = DALBEVEL.Easing.CubicEaseIn(_progress, 1f, _maxScale, 1f);
                if (1f <= _progress)
                {
                    _presentationState = 2;
                    _progress = 0f;
                }
                _visibleElement.localScale = _baseVisibleScale * scale;
                break;
        }
    }

    protected void LateUpdate()
    {
        GameController gc = GameController.instance;
        if (null == gc)
        {
            return;
        }

        Transform camera = gc.gameCamera.transform;
        Transform marker = _visibleElement.transform;

        // align to camera on same ground plane

        Vector3 targetPosition = marker.position - camera.position;
        // Zeroing the height difference turns the marker only about the vertical axis, with its
        // forward pointing away from the camera.
        targetPosition.y = 0f;
        marker.rotation = Quaternion.LookRotation(targetPosition);        
    }
}
