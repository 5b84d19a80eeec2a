// Stand-in for the Unity engine's RectTransformUtility: maps between screen points and the plane of a
// RectTransform through a camera (no camera: screen space is world space, as for an overlay canvas).
namespace UnityEngine
{
	public static class RectTransformUtility
	{
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
		{
			if (cam == null)
				return new Vector2(worldPoint.x, worldPoint.y);
			Vector3 p = cam.WorldToScreenPoint(worldPoint);
			return new Vector2(p.x, p.y);
		}

		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector3.zero;
			Ray ray = cam != null
				? cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f))
				: new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
			// The plane the rectangle lies in: through its position, facing along its forward axis.
			Vector3 normal = rect.rotation * Vector3.back;
			float denominator = Vector3.Dot(ray.direction, normal);
			if (Mathf.Abs(denominator) < 1e-6f)
				return false;
			float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
			if (distance < 0f)
				return false;
			worldPoint = ray.origin + ray.direction * distance;
			return true;
		}
	}
}
