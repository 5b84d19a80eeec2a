/*
 * A floating icon that follows the pointer while an item is dragged, then is hidden or eased back
 * to where the drag began. Show sets the sprite and raises the animator's "pickup" flag.
 * OnBeginDrag records the starting pose, and OnDrag keeps the icon on the plane of _origin.
 * ReturnAndVanish eases the icon from its current pose back to the recorded start over 0.1
 * seconds, then calls Drop to clear "pickup".
 */
namespace DALBEVEL {
  using UnityEngine;
  using UnityEngine.EventSystems;
  using UnityEngine.UI;

  public class DragIcon : MonoBehaviour, IEventSystemHandler, IBeginDragHandler, IDragHandler {
    public Image _image;
    public Animator _animator;
     internal RectTransform _origin;

    /// <summary>
    /// Set while the return coroutine runs; it is the loop condition and stops a second coroutine
    /// from starting. Show clears it.
    /// </summary>
    private bool _returning;
    private int _animIdPickup = Animator.StringToHash("pickup");
    private Vector3 _initialPosition;
    private Quaternion _initialRotation;
    private Vector3 _endPosition;
    private Quaternion _endRotation;

    public System.Action onDragBegin { get; set; }
    public System.Action onDragEnd { get; set; }

    public void Show(Sprite sprite) {
      _returning = false;
      _image.sprite = sprite;
      this.gameObject.SetActive(true);
      _animator.SetBool(_animIdPickup, true);
    }

    public void Hide() {
      this.gameObject.SetActive(false);
      if (onDragEnd != null)
        onDragEnd();
    }

    public void OnBeginDrag(PointerEventData evtData) {
      SetPosition(evtData);
      _initialPosition = this.transform.position;
      _initialRotation = this.transform.rotation;
      if (onDragBegin != null)
        onDragBegin();
    }

    public void OnDrag(PointerEventData evtData) {
      SetPosition(evtData);
    }

    public void Drop() {
      _animator.SetBool(_animIdPickup, false);
    }

    /// <summary>
    /// Unity cannot start a coroutine on an inactive object, so an inactive icon only gets the end
    /// pose that was stored earlier.
    /// </summary>
    public void ReturnAndVanish() {
      if (this.isActiveAndEnabled) {
        _endPosition = this.transform.position;
        _endRotation = this.transform.rotation;
        if (!_returning)
          StartCoroutine(ResetPosition());
      } else {
        this.transform.position = _endPosition;
        this.transform.rotation = _endRotation;
      }
    }

    void SetPosition(PointerEventData evtData) {
      Vector3 position;
      // If the screen point cannot be projected onto _origin's plane, the icon keeps its last
      // pose.
      if (RectTransformUtility.ScreenPointToWorldPointInRectangle(_origin, evtData.position, evtData.pressEventCamera, out position)) {
        this.transform.position = position;
        this.transform.rotation = _origin.rotation;
      }
    }

    System.Collections.IEnumerator ResetPosition() {
      _returning = true;
      var fn = Easing.GetFunction(Easing.Func.Cubic, Easing.Ease.In);

      var time = 0f;
      while (_returning) {
        // Clamping makes the last frame land exactly on 0.1. At 0.016 s per frame this takes seven
        // frames: 0.096, then 0.112 clamped to 0.1.
        time = Mathf.Min(0.1f, time + Time.deltaTime);
        var s = fn(time, 0.1f, 0, 1);
        this.transform.position = Vector3.Lerp(_endPosition, _initialPosition, s);
        this.transform.rotation = Quaternion.Slerp(_endRotation, _initialRotation, s);
        // The frame that reaches 0.1 is still applied and yielded, and the loop exits on the next
        // check.
        _returning &= time < 0.1f;
        yield return null;
      }

      Drop();
    }

    public void OnDropped() {
      Hide();
    }
  }
}
