// Stand-in for the Unity engine's UI GraphicRaycaster: the component that lets a canvas take pointer
// input; it can be enabled and disabled.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class GraphicRaycaster : BaseRaycaster
	{
	}
}
