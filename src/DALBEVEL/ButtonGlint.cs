/*
 * Replays a glint animation on a button at random intervals while the button is active and
 * interactable, and returns the animator to its idle state while it is not.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL {
  public class ButtonGlint : MonoBehaviour {
    public Button button;
    public Animator glintAnimator;
    public float minTime = 1f;
    public float maxTime = 3f;
    public string stateName = "button_glint";
    public string idleName = "idle";


    private float waitTime;

    private void Start() {
      // The wait falls between minTime and maxTime: with 1 and 3 it is 1 plus a random value from
      // 0 to 2 seconds.
      waitTime = minTime + Random.Range(0f, maxTime - minTime);

      if (button == null) {
        Brameren.Debug.LogErrorf(gameObject, "{0} has no button reference", name);
        // Disabling the component stops Update, which reads the button every frame.
        enabled = false;
      }
    }

    private void Update() {
      AnimatorStateInfo info = glintAnimator.GetCurrentAnimatorStateInfo(0);
      // The countdown only runs once the current state has played through, so the next glint waits
      // for the current one to finish.
      if (info.normalizedTime >= 1f && button.isActiveAndEnabled && button.IsInteractable()) {
        waitTime -= Time.deltaTime;
        if (waitTime <= 0f) {
          glintAnimator.Play(stateName, 0, 0f);
          waitTime = minTime + Random.Range(0f, maxTime - minTime);
        }
      }
      else if (!glintAnimator.GetCurrentAnimatorStateInfo(0).IsName(idleName)) {
        if (!button.isActiveAndEnabled || !button.IsInteractable()) {
          glintAnimator.Play(idleName, 0, 0f);
        }
      }
    }
  }
}
