using UnityEngine;

/// <summary>
/// attach to the thing to be followed
/// this should also be a child of the object that has the canvas
/// 
/// note - this currently requires a scale of 1 on the canvas
/// </summary>
class FollowObject : MonoBehaviour
{
    public bool sniperUI = false;
    public bool clamp = false;
    public bool flipXSide = false; // if set, when the object reaches off to the left hand side of the screen, it will be flipped.
    internal GameObject toFollow;
    protected bool isClamped = false;
    protected GameController gameController;

    private Camera cam;

    void LateUpdate()
    {
        // Until GameController.instance exists no camera is known, so the first frames only cache
        // it and return; positioning starts on the next frame.
        if (gameController == null)
        {
            gameController = GameController.instance;
            if (gameController != null)
            {
                cam = gameController.gameCamera.mainCamera;
            }
            return;
        }

        if (!sniperUI)
        {
            // Screen coordinates have their origin at the bottom left, so subtracting half the
            // screen makes them relative to the canvas centre, which is why the canvas scale must
            // be 1.
            Vector3 v = cam.WorldToScreenPoint(toFollow.transform.position);

            // we want the position to be relative to the centre
            v.x -= (Screen.width / 2f);
            v.y -= (Screen.height / 2f);

            // clamp if desired
            if (clamp)
            {
                Vector3 unclamped = v;
                v.x = Mathf.Clamp(v.x, -Screen.width / 2f, Screen.width / 2f);
                v.y = Mathf.Clamp(v.y, -Screen.height / 2f, Screen.height / 2f);
                // Records whether clamping moved the point so derived classes can react to an
                // off-screen target.
                isClamped = unclamped != v;
            }

            // if the object is going off the side, we may want to flip the icon around so it stays facing towards the object
            if (flipXSide && v.x < 0f)
                transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
            else
                transform.localRotation = Quaternion.identity;

            transform.localPosition = v;

        }
        else
        {
            // In sniper mode the point is mapped through the sniper UI camera and then scaled onto
            // the render mesh, since the scope view is drawn on that mesh rather than straight to
            // screen.
            Vector3 v = cam.WorldToViewportPoint(toFollow.transform.position);
            v = gameController.localSniper.sniperUI.sniperUICam.ViewportToScreenPoint(v);
            v.x -= (Screen.width / 2f);
            v.y -= (Screen.height / 2f);

            // factor the scale of the mesh
            v.x *= (gameController.localSniper.sniperUI.renderMesh.transform.localScale.x / Screen.width);
            v.y *= (gameController.localSniper.sniperUI.renderMesh.transform.localScale.z / Screen.height);
            v.x += gameController.localSniper.sniperUI.renderMesh.transform.localPosition.x;
            v.y += gameController.localSniper.sniperUI.renderMesh.transform.localPosition.y;
            v.z = 0;


            // Clamping here is radial, keeping clamped callouts on a circle of
            // clampedCalloutRadius around the scope centre.
            if (clamp && v.magnitude > gameController.localSniper.sniperUI.clampedCalloutRadius)
            {
                Vector3 unclamped = v;
                v = v.normalized * gameController.localSniper.sniperUI.clampedCalloutRadius;
                isClamped = unclamped != v;
            }

            // isClamped is only updated while clamp is set, so with clamp off it keeps its last
            // value.
            if (isClamped)
            {
                float angle = Mathf.Atan2(v.y, v.x);

                Quaternion rot = Quaternion.AngleAxis(Mathf.Rad2Deg * angle, Vector3.forward);
                transform.localRotation = rot;
                // Rotating to face the target and shifting 50 units along the rotated axis pushes
                // the callout inward so it points at the target from the edge.
                v -= (rot * new Vector3(0, -50, 0));
            }

            transform.localPosition = v;
        }
    }
}
