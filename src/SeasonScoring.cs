/*
 * Shows a scoring panel through the Animator's "show" bool and switches between the sniper and
 * thief views. Switch only fires the "switch" trigger. OnSwitch swaps which view is active, and
 * OnHidden runs the callback from the latest Show. Neither is called from this class, so the
 * caller must invoke them.
 */
using UnityEngine;

public class SeasonScoring : MonoBehaviour {

    public GameObject sniperScoring;
    public GameObject thiefScoring;

    public Animator mainAnimator;

    private System.Action OnDone;

    public bool isShowing()
    {
        return mainAnimator.GetBool("show");
    }

    public void Show(bool thiefView, System.Action onDone)
    {
        sniperScoring.SetActive(!thiefView);
        thiefScoring.SetActive(thiefView);

        mainAnimator.SetBool("show", true);
        mainAnimator.ResetTrigger("switch");

        OnDone = onDone;
    }

    public void Hide()
    {
        mainAnimator.SetBool("show", false);
        mainAnimator.ResetTrigger("switch");
    }

    public void OnHidden()
    {
        if (OnDone != null)
        {
            OnDone();
        }
    }

    public void Switch()
    {
        mainAnimator.SetTrigger("switch");
    }

    public void OnSwitch()
    {
        sniperScoring.SetActive(thiefScoring.activeSelf);
        thiefScoring.SetActive(!thiefScoring.activeSelf);
    }
}
