/*
 * Keeps a HUD marker on this object for the local thief. The marker is added while the thief's
 * camera is farther away than a small distance, and removed when the camera comes closer or the
 * object is disabled.
 */
using UnityEngine;
using DALBEVEL;

class ThiefAttention : GameAgent
{
    public bool looping = false;
    public bool itsATrap = false;

    bool setup;
    /// <summary>
    /// This is a squared distance, so 0.25 means 0.5 units; it is compared with sqrMagnitude so no
    /// square root is needed.
    /// </summary>
    float minDistanceSqr = 0.25f;

    protected void OnDisable ()
    {
      if (DALBEVEL.ThiefHUD.instance != null)
          DALBEVEL.ThiefHUD.instance.RemoveHUDMarker (transform);
      // Clearing setup lets Update add the marker again after the object is re-enabled.
      setup = false;
    }

    protected void Update ()
    {
      if (gameController.localThief != null) {
        // Remove hud marker if too close
        float dist = (gameController.localThief.viewCamera.transform.position - transform.position).sqrMagnitude;
        if (!setup && dist>minDistanceSqr && DALBEVEL.ThiefHUD.instance!=null) {
            DALBEVEL.ThiefHUD.instance.AddHUDMarker(itsATrap ? DALBEVEL.ThiefHUDMarkerType.Trap : DALBEVEL.ThiefHUDMarkerType.Bloodhound, looping, transform);
            setup = true;
        }
        else if (setup && dist<=minDistanceSqr && DALBEVEL.ThiefHUD.instance!=null) {
            DALBEVEL.ThiefHUD.instance.RemoveHUDMarker(transform);
            setup = false;
        }
      }
    }
}
