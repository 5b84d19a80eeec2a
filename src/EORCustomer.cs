/*
 * Shows one customer icon in an end-of-round row: Setup chooses which of the unstamped, stamped
 * and lost images are visible and gives the stamp a small random offset and tilt, and Stamp later
 * reveals either the stamp or the lost mark with further random jitter scaled to the icon's size.
 */
using UnityEngine;
using UnityEngine.UI;

public class EORCustomer : MonoBehaviour
{
    public enum InitialState
    {
        NONE,
        UNSTAMPED,
        STAMPED
    };

    public Image unstamped;
    public Image stamped;
    public Image lost;

    RectTransform myRect;
    RectTransform stampedRect;
    RectTransform lostRect;

    public float stampOffset = 0.01f;
    public float stampRotation = 10.0f;

    /// <summary>
    /// NONE hides the whole object; the lost mark is always reset to the centre with no rotation.
    /// </summary>
    public void Setup(EORCustomer.InitialState state)
    {
        gameObject.SetActive(state != InitialState.NONE);
        unstamped.gameObject.SetActive(state != InitialState.NONE);
        stamped.gameObject.SetActive(state == InitialState.STAMPED);
        lost.gameObject.SetActive(false);

        myRect = GetComponent<RectTransform>();
        stampedRect = stamped.GetComponent<RectTransform>();

        stampedRect.anchoredPosition = new Vector2(Random.Range(-stampOffset, stampOffset), Random.Range(-stampOffset, stampOffset));
        // Rotate adds to the current rotation, so each Setup call tilts the stamp further.
        stampedRect.Rotate(0, 0, Random.Range(-stampRotation, stampRotation));

        lostRect = lost.GetComponent<RectTransform>();
        lostRect.anchoredPosition = Vector2.zero;
        lostRect.rotation = Quaternion.identity;
    }

    public void Stamp(bool success)
    {
        // A stamp that is already visible stays visible even on failure; success only ever turns
        // it on.
        stamped.gameObject.SetActive(stamped.gameObject.activeSelf ? true : success);
        lost.gameObject.SetActive(!success);

        // Here stampOffset is a fraction of the icon's width and height: 0.01 on a 200-wide icon
        // moves up to 2 units sideways, while Setup uses it as raw units.
        Vector2 offset = new Vector2(Random.Range(-stampOffset, stampOffset) * UIHelpers.GetWidth(myRect), Random.Range(-stampOffset, stampOffset) * UIHelpers.GetHeight(myRect));
        float angle = Random.Range(-stampRotation, stampRotation);

        if (success)
        {
            stampedRect.anchoredPosition += offset;
            stampedRect.Rotate(0, 0, angle);
        }
        else
        {
            lostRect.anchoredPosition += offset;
            lostRect.Rotate(0, 0, angle);
        }
    }
}
