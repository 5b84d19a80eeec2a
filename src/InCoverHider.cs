/*
 * Each frame, keeps toHide shown only while the local thief is out of cover.
 */
using UnityEngine;

public class InCoverHider : MonoBehaviour
{
	public GameObject toHide;
	
	void Update()
	{
		if(GameController.instance != null && GameController.instance.localThief != null)
		{
			ThiefPlayer local = GameController.instance.localThief;
			if(local.inCover == toHide.activeSelf)
			{
				toHide.SetActive(!local.inCover);
			}
		}
	}
}
