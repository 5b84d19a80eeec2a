// Stand-in for the Unity engine's BaseRaycaster: the base of the components that find UI objects under a
// pointer. With no pointer input here it finds nothing.
namespace UnityEngine.EventSystems
{
	public abstract class BaseRaycaster : UIBehaviour
	{
	}
}
