/*
 * Exposes one UI Text field, assigned in the Inspector, for other components to fill in.
 */
using UnityEngine;
using UnityEngine.UI;

public class BoughtItemHistoryEntry : MonoBehaviour 
{
	public Text Textfield;
}
