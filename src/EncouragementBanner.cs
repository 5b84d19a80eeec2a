/*
 * Banner whose background and text start hidden on enable; Encourage fires the animator's show
 * trigger, optionally setting the text first.
 */
using UnityEngine;
using UnityEngine.UI;

public class EncouragementBanner : MonoBehaviour
{
	public Animator mainAnimator;

	public Image background;

	public Text text;

	private void OnEnable()
	{
		background.enabled = false;
		text.enabled = false;
	}

	public void Encourage()
	{
		mainAnimator.SetTrigger("show");
	}

	public void Encourage(string s)
	{
		text.text = s;
		Encourage();
	}
}
