// Stand-in for the Unity engine's Camera: holds its settings and renders nothing (so the command buffers
// added to it are not kept). The perspective projection between world, viewport and screen points is
// worked out for real from the camera's transform, field of view, clip planes and aspect, as the engine
// does.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Depth = 3
	}

	public class Camera : Behaviour
	{
		float _aspect = -1f;

		public float fieldOfView { get; set; } = 60f;

		public float nearClipPlane { get; set; } = 0.3f;

		public float farClipPlane { get; set; } = 1000f;

		public int cullingMask { get; set; } = -1;

		public CameraClearFlags clearFlags { get; set; }

		public RenderTexture targetTexture { get; set; }

		public int pixelWidth
		{
			get { return targetTexture != null ? targetTexture.width : Screen.width; }
		}

		public int pixelHeight
		{
			get { return targetTexture != null ? targetTexture.height : Screen.height; }
		}

		// Follows the size of the target until a value is set.
		public float aspect
		{
			get { return _aspect > 0f ? _aspect : (float)pixelWidth / pixelHeight; }
			set { _aspect = value; }
		}

		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
		}

		public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
		{
		}

		float halfHeightAtUnitDistance
		{
			get { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }
		}

		// x and y from 0 to 1 across the view, z the distance in front of the camera.
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float h = halfHeightAtUnitDistance;
			return new Vector3(
				0.5f + 0.5f * local.x / (local.z * h * aspect),
				0.5f + 0.5f * local.y / (local.z * h),
				local.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			return ViewportToScreenPoint(WorldToViewportPoint(position));
		}

		public Vector3 ViewportToScreenPoint(Vector3 position)
		{
			return new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
		}

		Vector3 ViewportToWorld(float x, float y, float distance)
		{
			float h = halfHeightAtUnitDistance;
			Vector3 local = new Vector3((x * 2f - 1f) * h * aspect * distance, (y * 2f - 1f) * h * distance, distance);
			return transform.position + transform.rotation * local;
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			return ViewportToWorld(position.x / pixelWidth, position.y / pixelHeight, position.z);
		}

		// The ray starts on the near clip plane and runs away from the camera through the point.
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 origin = ViewportToWorld(position.x, position.y, nearClipPlane);
			return new Ray(origin, (origin - transform.position).normalized);
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			return ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));
		}
	}
}
