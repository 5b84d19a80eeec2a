/*
 * Shows an attention reticle: StartTargeting enables it and plays "target", marking it seen, and
 * Update watches for the animation to end before either playing "looping" or hiding the reticle
 * with done set.
 */
using UnityEngine;

public class ThiefAttentionUI : MonoBehaviour
{
    // Set in inspector.
    public UnityEngine.UI.Image reticle;
    public UnityEngine.UI.Image callout;
    public Animator animator;

    internal bool seen;
    internal bool done;
    internal bool looping;

    public void Reset()
    {
        if (reticle != null)
            reticle.enabled = false;
        if (callout != null)
            callout.enabled = false;
        if (animator != null)
            animator.enabled = false;

        seen = false;
        done = false;
    }

    public void StartTargeting()
    {
        reticle.enabled = true;
        animator.enabled = true;

        animator.Play("target");
        seen = true;
    }

    public void Update()
    {
        // The callout is hidden on every completed pass; Reset clears seen and done but leaves
        // looping as it was.
        if (reticle.enabled && animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1.0f)
        {
            callout.enabled = false;
            if (looping)
            {
                animator.Play("looping");
            }
            else
            {
                reticle.enabled = false;
                done = true;
            }
        }
    }
}
