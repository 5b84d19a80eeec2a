using UnityEngine;
using System.Collections.Generic;

/**
* Creates a heads up display marker in 2D space corresponding to some object in 3D space.
*/
public class HUDMarker : MonoBehaviour
{
    public Camera camera;
    public Canvas canvas;        // References the parent canvas where the markers will be located.
    public List<HUDMarkerInstance> markerInstances; // References the list of 3D transforms and their corresponding 2D UI elements.

    RectTransform canvasRect; // The 2D size of the canvas.

    protected void Awake()
    {
        if (null == markerInstances)
        {
            markerInstances = new List<HUDMarkerInstance>(4);
        }

        canvasRect = canvas.GetComponent<RectTransform>();
    }

    /// <summary>
    /// HUDMarkerInstance is copied out, changed and written back, which is needed if it is a
    /// struct; index must be within markerInstances.
    /// </summary>
    public void SetThreeDeeObject( int index, Transform t )
    {
        HUDMarkerInstance markerInstance = markerInstances[index];
        markerInstance.threeDeeObject = t;
        markerInstances[index] = markerInstance;
    }

    /// <summary>
    /// Markers are shown only during GameState.Play, or always when there is no GameController.
    /// </summary>
    private static bool PermitMarkers()
    {
        bool permitMarkers = true;

        GameController gc = GameController.instance;

        if( null != gc )
        {
            permitMarkers = ( GameState.Play == gc.state );
        }

        return permitMarkers;
    }

    protected void LateUpdate()
    {
        if (null == camera)
        {
            return;
        }

        bool permitMarkers = PermitMarkers();

        // Update the position of all the markers in the list.
        Vector3 cameraPosition = camera.transform.position;

        for (int i = 0, count = markerInstances.Count; i < count; i++)
        {
            HUDMarkerInstance markerInstance = markerInstances[i];
            Transform threeDeeObject = markerInstance.threeDeeObject;
            bool visible = false;

            if (null != threeDeeObject)
            {
                visible = threeDeeObject.gameObject.activeSelf;
                Vector3 offset = markerInstance.offset;
                Vector3 deltaPosition = threeDeeObject.position - cameraPosition;

                if (markerInstance.scaleOffset)
                {
                    // Squared distances avoid a square root; distanceT runs 0 to 1 between
                    // minDistSqr and maxDistSqr, and the two must differ or the division gives
                    // NaN.
                    float distanceScalar = Mathf.Clamp( deltaPosition.sqrMagnitude, markerInstance.minDistSqr, markerInstance.maxDistSqr );
                    float distanceT = (distanceScalar - markerInstance.minDistSqr) / (markerInstance.maxDistSqr - markerInstance.minDistSqr);

                    // With minOffset 1, maxOffset 3 and distanceT 0.5 the marker rises 2 units
                    // above the object.
                    offset.y = (markerInstance.maxOffset - markerInstance.minOffset) * distanceT + markerInstance.minOffset;
                }

                Vector3 viewportPosition = camera.WorldToViewportPoint(threeDeeObject.position + offset);

                float cW = UIHelpers.GetWidth( canvasRect );
                float cH = UIHelpers.GetHeight( canvasRect );

                if (markerInstance.clampToView)
                {
                    float viewDot = Vector3.Dot(deltaPosition.normalized, camera.transform.forward);

                    // Behind the camera the projection comes out mirrored, so x is flipped to put
                    // the marker on the side the object is really on.
                    if (viewDot < 0)
                    {
                        viewportPosition.x = 1.0f - viewportPosition.x;
                    }

                    // Objects behind or beside the camera pull the marker towards the bottom edge
                    // as viewDot falls to zero.
                    viewportPosition.y = viewportPosition.y * Mathf.Clamp01(viewDot);

                    // The margin is in canvas units; dividing by canvas size makes it a viewport
                    // fraction, and the aspect factor scales the horizontal margin by width over
                    // height.
                    float nW = markerInstance.clampMargin / cW * (cW / cH);
                    float nH = markerInstance.clampMargin / cH;

                    viewportPosition.x = Mathf.Clamp(viewportPosition.x, nW, 1.0f - nW);
                    viewportPosition.y = Mathf.Clamp(viewportPosition.y, nH, 1.0f - nH);
                    viewportPosition.z = 0.0f; // The 2d marker will be 1.0f distance from camera unless we fix it to zero here.
                } 

                // Set and update the position of the 2D UI element.
                viewportPosition.x = viewportPosition.x * cW;
                viewportPosition.y = viewportPosition.y * cH;
                
                markerInstance.twoDeeObject.anchoredPosition = viewportPosition;

                // Only unclamped markers keep a negative z for objects behind the camera; clamped
                // ones set z to zero and stay visible.
                if (visible && viewportPosition.z < 0.0f)
                {
                    visible = false;
                }
            }

            // If the target for the 3D object marker is missing, inactive or behind the camera
            // we will want to hide the marker instance.

            markerInstance.twoDeeObject.gameObject.SetActive( visible && permitMarkers );
        }
    }
}
