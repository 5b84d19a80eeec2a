// Stand-in for the Unity engine's colliders (Collider, SphereCollider): they hold their shape and report
// their world bounds and the rigidbody they belong to; nothing collides.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;

		public PhysicMaterial sharedMaterial { get; }

		// The rigidbody on this object or the nearest one above it.
		public Rigidbody attachedRigidbody
		{
			get { return GetComponentInParent<Rigidbody>(); }
		}

		public virtual Bounds bounds
		{
			get { return new Bounds(transform.position, Vector3.zero); }
		}
	}

	public class SphereCollider : Collider
	{
		public float radius { get; set; } = 0.5f;

		public override Bounds bounds
		{
			get
			{
				Vector3 s = transform.lossyScale;
				float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
				return new Bounds(transform.position, Vector3.one * (2f * radius * scale));
			}
		}
	}

	public class PhysicMaterial : Object
	{
	}
}
