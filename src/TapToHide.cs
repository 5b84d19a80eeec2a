/*
 * Deactivates the assigned object as soon as a pointer presses down on this element.
 */
using UnityEngine;

public class TapToHide : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler
{
    public GameObject whatToHide;

    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        whatToHide.SetActive(false);
    }

}
