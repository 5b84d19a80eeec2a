using System;
using UnityEngine;

/**
* An eye catching burst of shine to indicate where the sniper is looking.
*/
public class Shiner : MonoBehaviour
{
    // The rect transform of the parent overlay canvas.
    public RectTransform canvasRect;
    // The thief's camera.
    internal Camera mainCamera;
    // The shiner's rect transform.
    private RectTransform rectTransform;
    // A particle system to display the shine.
    public ParticleSystem shineEffect;
    // The sniper.
    private Shooter sniper;
    // The game controller singleton.
    private GameController gameController;

    private float timer;
    // Whether the last occlusion check found geometry between camera and sniper.
    private bool occluded;

    /** Minimum view alignment of shine. */
    public float shineDotMin = 0.92f;
    /** Maximum view alignment of shine. */
    public float shineDotMax = 0.966f;
    /** Minimum distance of shine field. */
    public float minDist = 30f;
    /** Maximum distance of shine field. */
    public float maxDist = 100f;
    /** Minimum scale of shine. */
    public float minScale = 3f;
    /** Maximum scale of shine. */
    public float maxScale = 15f;

    private void Start()
    {
        gameController = GameController.instance;

        // The glint is meant for thieves; on the sniper's own client or with no controller it is
        // disabled.
        if (null == gameController || null != gameController.localSniper)
        {
            gameObject.SetActive(false);
        }
        else
        {
            sniper = gameController.sniper;
        }

        rectTransform = GetComponent<RectTransform>();
    }

    private bool IsValid()
    {
        ThiefPlayer player = gameController.localThief;

        // Shows the glint only for an in-game local thief who is not spectating the sniper.
        return (null != mainCamera && null != sniper && null != sniper.observedTransform && null != player && null != player.thief && player.thief.inGame && null != player.thiefCamera && false == player.thiefCamera.spectateSniper);
    }

    private void HideShine()
    {
        shineEffect.startSize = 0;
    }

    private void Update()
    {
        timer -= Time.deltaTime;

        if (null == sniper)
        {
            sniper = gameController.sniper;
            HideShine();
        }

        if (IsValid())
        {
            Camera camera = mainCamera;
            Vector3 rayDir = camera.transform.position - sniper.observedTransform.position;
            float distance = rayDir.magnitude;
            rayDir.Normalize();
            Vector3 forward = sniper.observedTransform.rotation * Vector3.forward;
            forward.Normalize();
            float dot = Vector3.Dot(forward, rayDir);
            // Scale grows with distance; with defaults, 65 units gives 3 + 12 * 0.5 = 9.
            float distScale = minScale + (maxScale - minScale) * Mathf.Clamp01((distance - minDist) / (maxDist - minDist));
            // Shine fades in as the sniper's aim lines up with the thief camera, from dot 0.92 up
            // to full at 0.966.
            shineEffect.startSize = distScale * Mathf.Clamp01((dot - shineDotMin) / (shineDotMax - shineDotMin));

            // Only shown when the camera faces the sniper enough, since rayDir points from sniper
            // to camera.
            if (Vector3.Dot(camera.transform.forward, rayDir) < 0.5f)
            {
                float cW = UIHelpers.GetWidth(canvasRect);
                float cH = UIHelpers.GetHeight(canvasRect);

                // Update the shiner position to the remote sniper's location.
                Vector3 viewportPoint = camera.WorldToViewportPoint(sniper.observedTransform.position);
                viewportPoint.x = viewportPoint.x * cW;
                viewportPoint.y = viewportPoint.y * cH;
                viewportPoint.z = 0;

                viewportPoint.x = Mathf.Clamp(viewportPoint.x, 0, cW);
                viewportPoint.y = Mathf.Clamp(viewportPoint.y, 0, cH);
                rectTransform.anchoredPosition = viewportPoint;

                // The occlusion raycast runs at most every half second to limit physics cost.
                if (timer <= 0)
                {
                    timer = 0.5f;
                    Vector3 rayOrigin = camera.ScreenToWorldPoint(new Vector3(0.5f, 0.5f, 0));
                    Vector3 aimRayDir = sniper.observedTransform.position - rayOrigin;
                    Ray ray = new Ray(rayOrigin, aimRayDir.normalized);
                    RaycastHit hit;

                    // If bullet-blocking geometry lies between camera and sniper the shine is
                    // hidden until the next check.
                    occluded = Physics.Raycast (ray, out hit, aimRayDir.magnitude, gameController.bulletLayers);
                }

                if (occluded)
                {
                    HideShine();
                }
            }
            else
            {
                HideShine();
            }
        }
        else
        {
            HideShine();
        }
    }
}
