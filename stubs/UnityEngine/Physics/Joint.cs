// Stand-in for the Unity engine's joints (CharacterJoint, SpringJoint): they hold the body they join and
// their anchors and limits; nothing is simulated.
namespace UnityEngine
{
	public class CharacterJoint : Component
	{
		public Rigidbody connectedBody { get; set; }
	}

	public class SpringJoint : Component
	{
		public Vector3 anchor { get; set; }

		public Vector3 connectedAnchor { get; set; }

		public float maxDistance { get; set; }
	}
}
