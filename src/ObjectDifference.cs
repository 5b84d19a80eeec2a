/*
 * Shows a positive or negative marker whose size grows with the magnitude of a difference, and
 * hides it when the difference is effectively zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class ObjectDifference : MonoBehaviour
{
    public Sprite posDiff;
    public Sprite negDiff;
    public Image diffSprite;
    public float minScale = 0.5f;
    public float maxScale = 1f;

    static readonly int MAX_SCALE_LEVELS = 4;

    public void ShowDifference (float diff)
    {
        Sprite s = (diff < 0) ? negDiff : posDiff;
        int intDiff = Mathf.Abs((int)(diff*100f));
        diffSprite.gameObject.SetActive(Mathf.Abs(diff) >= 0.00001f);

        // Each 0.33 of difference adds a level, up to 4. For example, diff 0.5 gives intDiff 50,
        // level 2, and scale 0.5 + 2/4 × 0.5 = 0.75 with the default scales.
        int scaleLevel = Mathf.Min(MAX_SCALE_LEVELS, (intDiff / 33) + 1);
        diffSprite.gameObject.transform.localScale = Vector3.one * (minScale + scaleLevel / (float)MAX_SCALE_LEVELS * (maxScale - minScale));
        diffSprite.sprite = s;
    }

}
