// Stand-in for the Unity engine's navigation (NavMesh, NavMeshHit, NavMeshAgent). No navigation mesh is
// baked here, so no point lies on one and an agent finds no path: it holds its settings, stays where it
// is and has no distance left to go.
namespace UnityEngine
{
	public struct NavMeshHit
	{
		public Vector3 position { get; }
	}

	public static class NavMesh
	{
		public const int AllAreas = -1;

		public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			hit = default(NavMeshHit);
			return false;
		}
	}

	public class NavMeshAgent : Behaviour
	{
		public float speed { get; set; } = 3.5f;

		public float radius { get; } = 0.5f;

		public float stoppingDistance { get; }

		public Vector3 velocity { get; set; }

		public bool pathPending
		{
			get { return false; }
		}

		public float remainingDistance
		{
			get { return 0f; }
		}

		// Where the agent is on its way: it stays where its object is.
		public Vector3 nextPosition
		{
			get { return transform.position; }
		}

		// With no path the agent steers towards where it is.
		public Vector3 steeringTarget
		{
			get { return nextPosition; }
		}

		public bool SetDestination(Vector3 target)
		{
			return false;
		}
	}
}
