/*
 * Extension methods for RectTransform. Three of them turn the four world corners into world
 * bounds, a world rectangle or a screen rectangle. The others read a rect's size or change it by
 * moving offsetMin and offsetMax around the pivot. The corner methods share one static array,
 * which each call fills again.
 */
using UnityEngine;

public static class UIHelpers
{
    /// <summary>
    /// Allocated on first use and overwritten by every corner call, so its contents are valid only
    /// until the next call.
    /// </summary>
    public static Vector3[] worldCorners;

    public static Bounds WorldBounds(this RectTransform rt)
    {
        if(worldCorners == null)
        {
            worldCorners = new Vector3[4];
        }
        rt.GetWorldCorners(worldCorners);

        // Starting from corner 0 with zero size and taking in the other three gives an
        // axis-aligned box, which includes z and for a rotated rect is larger than the rect
        // itself.
        Bounds bounds = new Bounds(worldCorners[0], Vector3.zero);

        bounds.Encapsulate(worldCorners[1]);
        bounds.Encapsulate(worldCorners[2]);
        bounds.Encapsulate(worldCorners[3]);

        return bounds;
    }

    public static Rect GetWorldRect(this RectTransform rt)
    {
        if(worldCorners == null)
        {
            worldCorners = new Vector3[4];
        }
        rt.GetWorldCorners(worldCorners);
        
        // Starting at the infinities lets the first corner set all four limits.
        float left   = float.PositiveInfinity;
        float right  = float.NegativeInfinity;
        float bottom = float.PositiveInfinity;
        float top    = float.NegativeInfinity;

        for(int q=0; q<4; ++q)
        {
            Vector3 corner = worldCorners[q];

            if(corner.x < left) left = corner.x;
            if(corner.x > right) right = corner.x;

            if(corner.y < bottom) bottom = corner.y;
            if(corner.y > top) top = corner.y;
        }

        // Ignores z. For example, corners with x in {1, 3} and y in {2, 5} give Rect(1, 2, 2, 3).
        return new Rect(left, bottom, right - left, top - bottom);
    }

    public static Rect GetScreenRect(this RectTransform rectTransform, Camera camera)
    {
        if (worldCorners == null)
        {
            worldCorners = new Vector3[4];
        }
        rectTransform.GetWorldCorners(worldCorners);
        float xMin = float.PositiveInfinity, xMax = float.NegativeInfinity, yMin = float.PositiveInfinity, yMax = float.NegativeInfinity;
        for (int i = 0; i < 4; i++)
        {
            // Transform world corners to screen space.
            Vector3 screenCoord = RectTransformUtility.WorldToScreenPoint(camera, worldCorners[i]);

            if (screenCoord.x < xMin) xMin = screenCoord.x;
            if (screenCoord.x > xMax) xMax = screenCoord.x;
            if (screenCoord.y < yMin) yMin = screenCoord.y;
            if (screenCoord.y > yMax) yMax = screenCoord.y;
        }
        // The axis-aligned screen box around all four projected corners.
        Rect result = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        return result;
    }

    //
    // Adjust the size of the RectTransform, by changing offsetMin & offsetMax
    //
    // This can be easier than adjusting width & height directly
    //
    public static Vector2 GetSize (this RectTransform trans)                { return trans.rect.size; }
    public static float GetWidth  (this RectTransform trans)                { return trans.rect.width; }
    public static float GetHeight (this RectTransform trans)                { return trans.rect.height; }
    public static void  SetSize   (this RectTransform trans, Vector2 newSize)
    {
        Vector2 oldSize = trans.rect.size;
        Vector2 deltaSize = newSize - oldSize;
        // The size change is split by the pivot so the pivot stays in place. With pivot x 0.5,
        // growing width from 100 to 140 moves offsetMin.x by -20 and offsetMax.x by +20. With
        // pivot x 0, all 40 go to offsetMax.x.
        trans.offsetMin = trans.offsetMin - new Vector2(deltaSize.x * trans.pivot.x, deltaSize.y * trans.pivot.y);
        trans.offsetMax = trans.offsetMax + new Vector2(deltaSize.x * (1f - trans.pivot.x), deltaSize.y * (1f - trans.pivot.y));
    }
    /// <summary>
    /// Keeps the other dimension at its current size.
    /// </summary>
    public static void  SetWidth (this RectTransform trans, float newSize)  { SetSize (trans, new Vector2 (newSize, trans.rect.size.y)); }
    public static void  SetHeight(this RectTransform trans, float newSize)  { SetSize (trans, new Vector2 (trans.rect.size.x, newSize)); }
}
