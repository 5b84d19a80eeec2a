/*
 * Shows a press-and-hold level panel. Pressing sets the animator's "show" bool and fills the
 * current and next level labels and a progress bar from the player's XP; releasing clears the
 * bool. The bar is levelBarRect's x scale, from 0 to 1.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DALBEVEL
{
public class LevelReveal : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public Animator mainAnimator;
    public Text currentLevelText;
    public Text nextLevelText;
    public RectTransform levelBarRect;
    public GameObject nextLevelPopup;

    public void OnPointerUp (PointerEventData eventData) {
        mainAnimator.SetBool("show", false);
    }

    public string GetText(string key) {
        return TextBible.instance.GetText("general_text", key);
    }

    public void OnPointerDown (PointerEventData eventData) {
        mainAnimator.SetBool("show", true);
        PlayerProfile plr = PlayerProfile.instance;
        int currentLevel = Constants.ComputePlayerLevel(plr.xp);

        // Stays 1 when the player is on the last entry of Constants.PlayerLevels, so the bar shows
        // full next to the MAX label.
        float percentComplete = 1f;

        if (currentLevel < Constants.PlayerLevels.Count - 1)
        {
            //Last Level XP
            Constants.PlayerLevel level = Constants.PlayerLevels[currentLevel];
            //Next Level Xp
            Constants.PlayerLevel next = Constants.PlayerLevels[currentLevel + 1];
            long range = next.xp - level.xp;
            // Reduces to (xp - level.xp) / range. For example, a level at 100 XP, the next at 300
            // and the player at 150 give range 200 and 1 - 150/200 = 0.25.
            percentComplete = 1 - (float)(range - (plr.xp - level.xp)) / range;

            currentLevelText.text = string.Format(GetText("LEVEL_SHORTEST"), currentLevel);
            // The next label runs next.xp back through ComputePlayerLevel rather than using
            // currentLevel + 1.
            nextLevelText.text = string.Format(GetText("LEVEL_SHORTEST"), Constants.ComputePlayerLevel(next.xp));
            nextLevelPopup.SetActive(true);
        }
        else
        {
            currentLevelText.text = "MAX";
            nextLevelPopup.SetActive(false);
        }
        Vector3 vecLevelBar = levelBarRect.localScale;
        vecLevelBar.x = percentComplete;
        levelBarRect.localScale = vecLevelBar;
    }
}
}
