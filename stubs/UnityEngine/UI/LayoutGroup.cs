// Stand-in for the Unity engine's UI LayoutGroup: the base of the components that lay out their children.
// There is no layout here; it is a component that can be enabled and disabled.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class LayoutGroup : UIBehaviour
	{
	}
}
