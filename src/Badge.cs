using Brameren;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Badge that appears after an optional random delay and can be jiggled while already shown.
/// </summary>
public class Badge : MonoBehaviour
{
    public Animator animator;

    static readonly float MIN_DELAY = 0.1f;
    static readonly float RAND_DELAY = 0.4f;

    bool waitingToShow;
    bool showing;

    public void Show(int delayIndex = 0)
    {
        // Don't want to show if we are no longer enabled
        if (!this.isActiveAndEnabled) return;

        if (showing)
        {
            // Play some animation to jiggle/extend the badge
            this.gameObject.transform.localScale = Vector3.one;
            animator.SetBool("show", true);
            animator.SetBool("quick", true);
        }
        else if (!waitingToShow)
        {
            this.gameObject.transform.localScale = Vector3.one;
            waitingToShow = true;
            // An index of 0 shows at once; index 3 waits 0.3 seconds plus up to 0.4 seconds of
            // random delay.
            StartCoroutine("ShowDelayed", (delayIndex != 0) ?
                delayIndex * MIN_DELAY + Random.value * RAND_DELAY : 0f);
        }
    }

    IEnumerator ShowDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        animator.SetBool("show", true);
        animator.SetBool("quick", false);
        waitingToShow = false;
        showing = true;
    }

    public void Hide(bool quick = false)
    {
        // Don't want to hide if we are no longer enabled
        if (!this.isActiveAndEnabled) return;

        // A pending show is cancelled and treated as already hidden.
        if (waitingToShow)
        {
            waitingToShow = false;
            StopCoroutine("ShowDelayed");
            OnHidden();
        }
        else if (showing)
        {
            animator.SetBool("show", false);
            animator.SetBool("quick", quick);

            // If we're hiding quickly we won't receive a hidden event from the animator
            // so we need to hide immediately
            if (quick)
            {
                OnHidden();
            }
        }
    }

    public void OnHidden()
    {
        // Reset scale so that it doesn't linger after a Show event
        this.gameObject.transform.localScale = Vector3.zero;
        showing = false;
    }
}
