// Stand-in for the Unity engine's UI Toggle and ToggleGroup: a toggle holds whether it is on and the group
// it belongs to.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Toggle : Selectable
	{
		public bool isOn { get; set; }

		public ToggleGroup group { get; set; }
	}

	public class ToggleGroup : UIBehaviour
	{
	}
}
