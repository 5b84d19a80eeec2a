/*
 * Abstract UI option that reports pointer enter and exit to its SubButtonToggleBtn, so the toggle
 * knows which option is under the pointer, and runs the subclass's OnClick at once on press when
 * interactable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

abstract class SubButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler {
    
    public SubButtonToggleBtn toggleButton;
    public Image image;

    public bool useEventAlphaThreshold = true;
    public bool interactable = true;

    void Awake() {
        if (image != null && useEventAlphaThreshold) {
            // Raycasts hit only where the image alpha is at least 0.5.
            image.eventAlphaThreshold = 0.5f;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        toggleButton.SelectButton(this);
    }

    public void OnPointerExit(PointerEventData eventData) {
        toggleButton.DeselectButton(this);
    }

    public void OnPointerDown(PointerEventData eventData) {
        if (interactable) {
            OnClick();
        }
    }

    public abstract void OnClick();
}
