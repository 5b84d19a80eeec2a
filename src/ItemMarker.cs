/*
 * Keeps an item's icon facing the local thief's camera and bobbing above the item. The icon is
 * hidden when there is no local thief or while that thief's fade is in progress.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ItemMarker : GameAgent {
	public GameObject icon;
	public float bobbleOffset = 3f;
	
	protected void LateUpdate() {
		if (icon == null) return;
		if (gameController == null || gameController.localThief == null) {
			icon.SetActive(false);
			return;
		}
		
		Transform camera = null;
		
		if (gameController != null && gameController.localThief != null) {
			if (gameController.localThief.fadeInProgress) {
				icon.SetActive(false);
			} else {
				icon.SetActive(true);
			}
			camera = gameController.localThief.viewCamera.transform;
		}
		
		if (camera != null) {
			icon.transform.LookAt(camera);
		}
		
		float gameTimer = gameController.gameTimer;
		float bobble = Mathf.Sin(gameTimer * 2f);
		// Sin(2t)/2 swings half a unit each way, so with bobbleOffset 3 the icon moves between 2.5
		// and 3.5 about once every 3.14 seconds.
		Vector3 offset = new Vector3(0, bobbleOffset + bobble / 2f, 0f);
		
		icon.transform.localPosition = offset;
	}
}
