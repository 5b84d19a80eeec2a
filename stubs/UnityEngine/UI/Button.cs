// Stand-in for the Unity engine's UI Button: holds the onClick event. There is no pointer input here,
// so a click is raised by invoking onClick.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Button : Selectable
	{
		public UnityEvent onClick { get; } = new UnityEvent();
	}
}
