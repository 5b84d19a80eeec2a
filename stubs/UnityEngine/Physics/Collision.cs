// Stand-in for the Unity engine's Collision and ContactPoint: what a collision message reports. Nothing
// collides here, so the engine stand-in sends none; the types are what the handlers take.
namespace UnityEngine
{
	public struct ContactPoint
	{
		public Vector3 point { get; }

		public Vector3 normal { get; }
	}

	public class Collision
	{
		public Collider collider { get; }

		public GameObject gameObject
		{
			get { return collider != null ? collider.gameObject : null; }
		}

		public Vector3 relativeVelocity { get; }

		public ContactPoint[] contacts { get; }
	}
}
