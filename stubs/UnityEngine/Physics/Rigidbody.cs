// Stand-in for the Unity engine's Rigidbody: holds its settings and velocity. There is no simulation
// step here, so a force changes the velocity at once and nothing moves the body. Nothing sets a mass, so
// the body keeps the engine's default of 1: an impulse and a velocity change alike add the force.
namespace UnityEngine
{
	public enum ForceMode
	{
		Impulse = 1,
		VelocityChange = 2
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity { get; private set; }

		public bool isKinematic { get; set; }

		public bool useGravity { get; set; }

		public void AddForce(Vector3 force, ForceMode mode)
		{
			if (isKinematic)
				return;
			velocity += force;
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
