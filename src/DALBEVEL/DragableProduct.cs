/*
 * The source end of a drag, for an item that may sit inside a ScrollRect. Until the pointer moves
 * far enough across the scroll direction, drag events go to the scroll view. Once the gesture
 * counts as a drag, the shared DragIcon is shown and the scroll's drag is ended. When the drag
 * ends, the icon drops if a slot set consumed, is cleared if tossed far enough, and otherwise
 * returns. Configure must run first, because it supplies the icon, the commodity and the sprite.
 */
namespace DALBEVEL {
  using UnityEngine;
  using UnityEngine.EventSystems;
  using UnityEngine.UI;

  public class DragableProduct : MonoBehaviour, IEventSystemHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
    public delegate void DragEvent(PointerEventData evt);
    public delegate void OnCleared();

    // if [clearIfNotConsumed], at least this much change in pressPosition for it to be cleared
    const float DELTA_THRESHOLD = 100f;
    /// <summary>
    /// Measured in screen pixels, from the press position to the release position.
    /// </summary>
    const float CLEAR_THRESHOLD = 100f;

    public bool clearIfNotConsumed = false;
    public OnCleared onCleared;

    DragIcon _icon;

    Vector2 _totalDelta;
    ScrollRect _parentScroll;

    public bool consumed { get; set; }
    public Constants.Commodity commodity { get; private set; }
    public Sprite contentSprite { get; private set; }
    public DragEvent onDragBegin { get; set; }
    public DragEvent onDragEnd { get; set; }
    public bool isDragging { get; private set; }

    public void Configure(Constants.Commodity c, DragIcon dragIcon, ScrollRect parentScroll = null) {
      commodity = c;

      _icon = dragIcon;

      // Without an icon the component is disabled, because the drag code calls _icon without
      // checking it.
      this.enabled = dragIcon != null;

      _parentScroll = parentScroll;

      if (null != dragIcon && null != commodity) {
        if (string.IsNullOrEmpty(commodity.icon))
          Debug.LogWarningFormat(this, "Commodity '{0}' ({1}) does not specify an icon", commodity.productID, commodity.humanReadableID);
        // contentSprite is only set when this callback fires, so an earlier drag shows a null
        // sprite.
        Core.instance.LoadSprite(commodity.icon, OnSpriteLoaded);
      }
    }

    void OnSpriteLoaded(string sname, Sprite sprite) {
      contentSprite = sprite;
    }

    public void OnBeginDrag(PointerEventData evtData) {
      consumed = false;
      _totalDelta = evtData.delta;

      if (_parentScroll != null) {
        // The threshold is checked against movement across the scroll axis. For a horizontal
        // scroll, deltas (5,-40) then (3,-70) give a total y of -110, which reaches 100 and starts
        // a drag. Small or sideways motion keeps scrolling.
        isDragging = (_parentScroll.horizontal && Mathf.Abs(_totalDelta.y) >= DELTA_THRESHOLD) ||
          (_parentScroll.vertical && Mathf.Abs(_totalDelta.x) >= DELTA_THRESHOLD);
      } else
        isDragging = true;

      if (isDragging) {
        _icon.Show(contentSprite);
        _icon.OnBeginDrag(evtData);
        if (onDragBegin != null)
          onDragBegin(evtData);
      } else if (_parentScroll != null)
        _parentScroll.OnBeginDrag(evtData);
    }

    public void OnDrag(PointerEventData evtData) {
      if (!isDragging) {
        if (_parentScroll != null) {
          _parentScroll.OnDrag(evtData);
        }
        _totalDelta += evtData.delta;

        if (_parentScroll != null) {
          isDragging = (_parentScroll.horizontal && Mathf.Abs(_totalDelta.y) >= DELTA_THRESHOLD) ||
            (_parentScroll.vertical && Mathf.Abs(_totalDelta.x) >= DELTA_THRESHOLD);
        } else
          isDragging = true;

        if (isDragging) {
          _icon.Show(contentSprite);
          _icon.OnBeginDrag(evtData);
          if (onDragBegin != null)
            onDragBegin(evtData);
          // The scroll's own drag is ended so it stops scrolling once the icon takes over.
          if (_parentScroll != null)
            _parentScroll.OnEndDrag(evtData);
        }
      } else
        _icon.OnDrag(evtData);
    }

    public void OnEndDrag(PointerEventData evtData) {
      if (isDragging) {
        // drops into a drop slot
        if (consumed)
          _icon.Drop();
        else {
          // tossed, if cleared
          if (clearIfNotConsumed && (evtData.position - evtData.pressPosition).magnitude >= CLEAR_THRESHOLD) {
            _icon.Drop();
            if (onCleared != null)
              onCleared();
          }
          // or returns to sender
          else
            _icon.ReturnAndVanish();
        }

        if (onDragEnd != null)
          onDragEnd(evtData);
      } else if (_parentScroll != null)
        _parentScroll.OnEndDrag(evtData);

      // Reset in every case, so the next gesture starts undecided.
      isDragging = false;
    }
  }
}
