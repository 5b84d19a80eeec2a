// Stand-in for the Unity engine's Rigidbody: holds its settings and velocity. There is no simulation
// step here, so a force changes the velocity at once (an impulse by force over mass, a velocity change
// as given) and nothing moves the body.
namespace UnityEngine
{
	public enum ForceMode
	{
		Impulse = 1,
		VelocityChange = 2
	}

	public class Rigidbody : Component
	{
		// The engine's default mass; nothing here sets another.
		const float Mass = 1f;

		public Vector3 velocity { get; set; }

		public bool isKinematic { get; set; }

		public bool useGravity { get; set; } = true;

		public void AddForce(Vector3 force, ForceMode mode)
		{
			if (isKinematic)
				return;
			velocity += mode == ForceMode.Impulse ? force / Mass : force;
		}

		// Pushes the body away from the explosion (seen from upwardsModifier below it), with a force that
		// falls to nothing at the radius.
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
		{
			Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
			Vector3 offset = transform.position - from;
			float distance = offset.magnitude;
			if (explosionRadius > 0f && distance > explosionRadius)
				return;
			float falloff = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
			Vector3 direction = distance > 0f ? offset / distance : Vector3.up;
			AddForce(direction * (explosionForce * falloff), mode);
		}
	}
}
