// Stand-in for the Unity engine's joints (CharacterJoint, SpringJoint): they hold the body they join and
// their limit; nothing is simulated, and nothing moves the anchors from the joint's origin.
namespace UnityEngine
{
	public class CharacterJoint : Component
	{
		public Rigidbody connectedBody { get; set; }
	}

	public class SpringJoint : Component
	{
		public Vector3 anchor { get; }

		public Vector3 connectedAnchor { get; }

		public float maxDistance { get; set; }
	}
}
