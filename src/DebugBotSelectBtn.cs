/*
 * A button that shows a name and, when clicked, passes that name to the callback given in
 * SetupButton.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugBotSelectBtn : MonoBehaviour 
{
	public delegate void SelectCallback(string s);

	public Text		botName;

	private SelectCallback selectCallback;

	public void SetupButton(string name, SelectCallback callback)
	{
		this.botName.text = name;
		this.selectCallback = callback;
	}

	public void OnClick()
	{
		if (selectCallback != null)
		{
			// Passes the label's current text, so any later change to botName.text changes what
			// the callback receives.
			selectCallback(botName.text);
		}
	}
}
