/*
 * Edits one named game parameter as text, reloading the field on each enable and storing the typed
 * text in OnIntSet.
 */
using UnityEngine;
using UnityEngine.UI; // required when Using UI elements.

class IntSetting : MonoBehaviour
{
    public InputField inputField;
    public string parameter = string.Empty;

    void OnEnable()
    {
        inputField.text = GameController.parameters.Get<string>( parameter );
    }

    public void OnIntSet()
    {
        GameController.parameters.Set( parameter, inputField.text );
    }
}
