/*
 * Holding the toggle for 0.2 seconds shows its sub-buttons, and releasing then clicks the
 * sub-button the pointer last entered if it is interactable. A release before that forwards a
 * Began then Ended touch at the release point to the local thief. Sub-buttons report hover through
 * SelectButton and DeselectButton.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

class SubButtonToggleBtn : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
    public Image image;
    public GameObject[] subButtons;
    public bool useEventAlphaThreshold = true;

    private SubButton activeSubButton;

    private GameController _gameController;

    private float _timer = 0f;
    private bool _down = false, _active = false;

    protected void Awake() {
        if (image != null && useEventAlphaThreshold) {
            image.eventAlphaThreshold = 0.5f;
        }
        ActivateSubButtons(false);
        activeSubButton = null;
        _gameController = GameController.instance;
    }

    protected void Update() {
        if (_down && !_active) {
            // Time counts only while held and not yet shown; at 60 fps about 12 frames reach 0.2
            // seconds.
            if ((_timer += Time.deltaTime) >= 0.2f) {
                ActivateSubButtons(true);
            }
        }
    }

    void ActivateSubButtons(bool active) {
        _down = active;
        _active = active;
        foreach (var o in subButtons) {
            var btn = o.GetComponent<SubButton>();
            var interactable = btn.interactable;
            var subImage = o.GetComponent<Image>();
            // Each subButtons entry needs both SubButton and Image components, or this throws.
            subImage.color = interactable ? Color.white : Color.gray;
            o.SetActive(active);
        }
    }

    public void OnPointerUp(PointerEventData eventData) {
        // Held but not yet expanded means a short tap.
        if (_down && !_active) {
            ThiefPlayer thief = _gameController.localThief;
            if (thief != null) {
                thief.HandleTouch(0, TouchPhase.Began, eventData.position);
                thief.HandleTouch(0, TouchPhase.Ended, eventData.position);
            }
        } else if (activeSubButton != null) {
            if (activeSubButton.interactable) {
                activeSubButton.OnClick();
            }
            activeSubButton = null;
        }
        // Every release hides the sub-buttons and clears both flags.
        ActivateSubButtons(false);
    }

    public void OnPointerDown(PointerEventData eventData) {
        _timer = 0f;
        _down = true;
    }

    public void SelectButton(SubButton btn) {
        activeSubButton = btn;
    }

    public void DeselectButton(SubButton btn) {
        // A late exit from an older button leaves a newer selection in place.
        if (activeSubButton == btn) {
            activeSubButton = null;
        }
    }
}
