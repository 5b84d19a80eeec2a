/*
 * Holds Inspector data only: an input name, a custom message and an in-game flag. It has no
 * behaviour of its own.
 */
using UnityEngine;

public class ButtonKey : MonoBehaviour 
{
	#pragma warning disable 0649
	public string inputName;
	public string customMessage;
	public bool inGame = true;
	#pragma warning restore 0649
}
