/*
 * Forwards pointer presses on this element to buttonAction: true on press, false on release.
 */
using UnityEngine;
using UnityEngine.EventSystems;

class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public delegate void OnButtonAction(bool pressed);
    /// <summary>
    /// Called without a null check, so it must be assigned before the first press.
    /// </summary>
    public OnButtonAction buttonAction;

    public void OnPointerUp(PointerEventData eventData)
    {
        buttonAction(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        buttonAction(true);
    }

}
