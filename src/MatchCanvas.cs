/*
 * Keeps this RectTransform the same size as the canvas, in the editor and at runtime. It copies
 * sizeDelta only when the canvas size changes.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
class MatchCanvas : MonoBehaviour
{
    public Canvas theCanvas;
    RectTransform thisRectTransform;
    RectTransform canvasRectTransform;

    /// <summary>
    /// Starts at zero, so the first copy happens once the canvas has a nonzero size.
    /// </summary>
    Vector2 oldSizeDelta = Vector2.zero;

    void Update()
    {
        if (null == canvasRectTransform)
        {
            thisRectTransform = GetComponent<RectTransform>();
            canvasRectTransform = theCanvas.GetComponent<RectTransform>();
        }

        if (oldSizeDelta != canvasRectTransform.sizeDelta)
        {
            thisRectTransform.sizeDelta = canvasRectTransform.sizeDelta;

            oldSizeDelta = canvasRectTransform.sizeDelta;
        }
    }
}
