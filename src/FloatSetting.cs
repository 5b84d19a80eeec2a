using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Float setting.
/// </summary>
class FloatSetting : MonoBehaviour
{
	/// <summary>
	/// The input field
	/// </summary>
	public InputField inputField;

	/// <summary>
	/// The parameter
	/// </summary>
	public string parameter = string.Empty;
	
	/// <summary>
	/// The OnEnable() method
	/// </summary>
	private void OnEnable()
	{
		// The value is stored and read as text; nothing here parses it as a number.
		this.inputField.text = GameController.parameters.Get<string>(parameter);
	}

	/// <summary>
	/// Called when [float set].
	/// </summary>
	public void OnFloatSet()
	{
		GameController.parameters.Set(parameter, inputField.text);
	}
}
