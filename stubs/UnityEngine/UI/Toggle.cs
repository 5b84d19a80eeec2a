// Stand-in for the Unity engine's UI Toggle and ToggleGroup: a toggle holds whether it is on; nothing puts
// it in a group.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Toggle : Selectable
	{
		public bool isOn { get; set; }

		public ToggleGroup group { get; }
	}

	public class ToggleGroup : UIBehaviour
	{
	}
}
