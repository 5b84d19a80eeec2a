using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bool setting
/// </summary>
class BoolSetting : MonoBehaviour
{
	/// <summary>
	/// The toggle
	/// </summary>
	public Toggle toggle;

	/// <summary>
	/// The parameter
	/// </summary>
	public string parameter = string.Empty;

	/// <summary>
	/// The OnEnable() method
	/// </summary>
	private void OnEnable()
	{
		// The toggle is refreshed from the stored parameter each time the panel is enabled.
		toggle.isOn = GameController.parameters.Get<bool>(parameter);
	}

	/// <summary>
	/// Called when [bool set].
	/// </summary>
	public void OnBoolSet()
	{
		// Wired to the toggle's change event to write the new value back.
		GameController.parameters.Set(parameter, toggle.isOn);
	}
}
