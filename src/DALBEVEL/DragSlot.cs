/*
 * An abstract drop target that passes press, release and click events from its ClickableDuration
 * to delegate properties, and reports products dropped onto it. OnDrop asks OnDropReceived whether
 * to accept a DragableProduct. The answer is stored in the product's consumed flag, which the
 * product reads when its drag ends. Subclasses decide what they accept through CanAccept.
 */
namespace DALBEVEL {
  using UnityEngine;
  using UnityEngine.EventSystems;
  using UnityEngine.UI;

  [RequireComponent(typeof(Animator))]
  [RequireComponent(typeof(ClickableDuration))]
  public abstract class DragSlot : MonoBehaviour, IEventSystemHandler, IDropHandler {
    public delegate bool DropEvent(DragSlot slot, DragableProduct dp);

    public int _slotIndex;
    protected ClickableDuration _clickable;

    private Animator _animator;
    private int _animIdDrop;

    public System.Action<float, DragSlot> OnSlotDown { get; set; }
    public System.Action<float, DragSlot> OnSlotUp { get; set; }
    public System.Action<float, DragSlot> OnSlotClicked { get; set; }
    public DropEvent OnDropReceived { get; set; }

    /// <summary>
    /// This wires the ClickableDuration callbacks and caches the animator. A subclass that
    /// overrides it must call base.Start, or events and drops will find these unset.
    /// </summary>
    protected virtual void Start() {
      _clickable = GetComponent<ClickableDuration>();
      _clickable.OnDown = OnDown;
      _clickable.OnUp = OnUp;
      _clickable.OnClick = OnClick;
      _animator = GetComponent<Animator>();
      _animIdDrop = Animator.StringToHash("drop");
    }

    public void OnDrop(PointerEventData data) {
      if (null != data.pointerDrag) {
        DragableProduct dp = data.pointerDrag.GetComponent<DragableProduct>();
        if (null != dp) {
          // With no handler assigned, the product counts as not consumed and will return to its
          // sender.
          dp.consumed = false;
          if (OnDropReceived != null) {
            dp.consumed = OnDropReceived(this, dp);
            // The "drop" animation plays only for accepted drops.
            if (dp.consumed)
              _animator.SetTrigger(_animIdDrop);
          }
        }
      }
    }

    void OnDown() {
      // A press has no held time yet, so it reports 0.
      if (OnSlotDown != null)
        OnSlotDown(0f, this);
    }

    void OnUp() {
      if (OnSlotUp != null)
        OnSlotUp(_clickable.heldTime, this);
    }

    public float timeHeld {
      get { return _clickable.heldTime; }
    }

    public void OnClick(float duration) {
      if (OnSlotClicked != null)
        OnSlotClicked(duration, this);
    }

    public abstract bool CanAccept(Constants.Commodity commodity);
  }
}
