/*
 * A floating UI popup that shows a damage number, effect text or a sprite above a world position.
 * It drifts upward and fades over DRIFT_TIME seconds. Each setup overload fills in content and
 * cameras, hides the graphic and calls AvoidOtherPopups to nudge its offset away from the owner's
 * active popups. Update then moves it, reveals the graphic, fades it and calls OnFinished on the
 * owner when time runs out or the point is behind the camera. Placement uses canvas-centred
 * anchored coordinates when renderMesh is null, or local coordinates fitted to the render mesh
 * otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class DamagePopup : MonoBehaviour {
	public enum SpriteType {
		Headshot,
		Killed,
		Contained,
		Escaped,
		Diseased,
		Frozen,
		Poisoned,
		Thumped,
		Stunned,
		timeBombed,
		motionBombed,
		trapAvoid,
		/// <summary>
		/// The two aliases share values 9 and 10. Without the explicit value BagShooting would
		/// become 11 and clash with trapAvoid, so it is set to 12, giving indices up to HammerHit
		/// at 15. The sprites and banners arrays are indexed by these values.
		/// </summary>
		Detonating2m = timeBombed,
		Detonating13m = motionBombed,
		BagShooting = trapAvoid + 1,
		BagSmack,
		Caltrops,
		HammerHit
	}

	public CanvasGroup group;
	public float driftSpeed = 35f;
	public Text text;
	public Image image;

	public RectTransform rectTransform;

	public Sprite[] sprites;

	public GameObject[] banners;

	private readonly float DRIFT_TIME = 1f;

	private bool isImage;
	private float time;
	private Vector3 position;
	protected Vector3 offset = Vector3.zero;

	private Camera cam;
	private Camera uiCamera;
	private RectTransform canvasRect;
	private GameObject renderMesh;
	private DamagePopups _popups;

	private bool running;

	/// <summary>
	/// All banners start hidden.
	/// </summary>
	void Awake(){
		if (banners != null)
		{
			for (int i = 0; i < banners.Length; ++i)
			{
				if (banners[i] != null)
				{
					banners[i].SetActive(false);
				}
			}
		}
	}

    void OnDestroyed()
    {
        running = false;
    }

    /// <summary>
    /// Banners are cleared only while a tutorial manager exists and not all of its gates are
    /// cleared.
    /// </summary>
    private void ClearBanner()
	{
		if (Tutorial.TutorialManager.instance && !Tutorial.TutorialManager.instance.AreAllGatesCleared() && banners != null)
		{
			for (int i = 0; i < banners.Length; ++i)
			{
				if (banners[i] != null)
				{
					banners[i].SetActive(false);
				}
			}
		}
	}

	public void SetupPopup(DamagePopups popups, int damage, Color color, Vector3 pos, Camera camera, Camera ui, Canvas uic, GameObject mesh){
		ClearBanner();

		_popups = popups;
		text.text = damage.ToString();
		text.color = color;
		time = DRIFT_TIME;
		position = pos;
		cam = camera;
		uiCamera = ui;
		renderMesh = mesh;
		
		// The graphic stays hidden until Update has placed the popup and confirmed it is still
		// live.
		text.enabled = false;
		image.enabled = false;
		isImage = false;
		canvasRect = uic.GetComponent<RectTransform>();
		AvoidOtherPopups();

		running = true;
	}

	public void SetupEffectPopup(DamagePopups popups, string effect, Color color, Vector3 pos, Camera camera, Camera ui, Canvas uic, GameObject mesh){
		ClearBanner();

		_popups = popups;
		text.text = effect;
		text.color = color;
		time = DRIFT_TIME;
		position = pos;
		cam = camera;
		uiCamera = ui;
		renderMesh = mesh;
		
		text.enabled = false;
		image.enabled = false;
		isImage = false;
		canvasRect = uic.GetComponent<RectTransform>();
		AvoidOtherPopups();

		running = true;
	}

	public void SetupPopup(DamagePopups popups, SpriteType type, Vector3 pos, Camera camera, Camera ui, Canvas uic, GameObject mesh){
		ClearBanner();

		_popups = popups;
		// The sprite type indexes the sprites array directly, and the matching banner is shown
		// only in the same tutorial state.
		image.sprite = sprites[(int)type];
		if (Tutorial.TutorialManager.instance && !Tutorial.TutorialManager.instance.AreAllGatesCleared() && banners != null && banners[(int)type] != null)
		{
			banners[(int)type].SetActive(true);
		}
		time = DRIFT_TIME;
		position = pos;
		cam = camera;
		uiCamera = ui;
		renderMesh = mesh;
		
		text.enabled = false;
		image.enabled = false;
		isImage = true;
		canvasRect = uic.GetComponent<RectTransform>();
		AvoidOtherPopups();

		running = true;
	}

	void Update () {
		if (cam == null || !running)
        {
            return;
        }

		// x is the fraction of time left, and the rise rate scales with its fourth power. At half
		// time the popup rises at 1/16 of driftSpeed.
		time -= Time.deltaTime;
		float x = time / DRIFT_TIME;
		position.y += driftSpeed * Time.deltaTime * (x*x*x*x);
		
		Vector3 p;
		if (renderMesh == null)
		{
			// Converts viewport coordinates to canvas coordinates centred on zero. Example: on an
			// 800-wide canvas, viewport x 0.75 becomes 600 − 400 = 200.
			p = cam.WorldToViewportPoint(position);
			p.x *= UIHelpers.GetWidth(canvasRect);
			p.x -= UIHelpers.GetWidth(canvasRect) / 2f;
			p.y *= UIHelpers.GetHeight(canvasRect);
			p.y -= UIHelpers.GetHeight(canvasRect) / 2f;
			rectTransform.anchoredPosition = p + offset;
		}
		else
		{
			// Screen pixels are centred, scaled into the mesh's x and z local scale, then shifted
			// by its local position. z is zeroed, so only the timer ends this branch.
			p = cam.WorldToViewportPoint(position);
			p = uiCamera.ViewportToScreenPoint(p);
			p.x -= Screen.width / 2f;
			p.y -= Screen.height / 2f;
			p.x *= renderMesh.transform.localScale.x / Screen.width;
			p.y *= renderMesh.transform.localScale.z / Screen.height;
			p.x += renderMesh.transform.localPosition.x;
			p.y += renderMesh.transform.localPosition.y;
			p.z = 0;
			transform.localPosition = p + offset;
		}
		if (p.z < 0f || time <= 0){
			_popups.OnFinished(this);
			running = false;
			return;
		}
		if (isImage)
		{
			if (!image.enabled)
				image.enabled = true;
		}
		else
		{
			if (!text.enabled)
				text.enabled = true;
		}

		// Alpha is 1 − (1 − t)^4. At t 0.5 it is 0.9375, so the popup stays nearly opaque and
		// fades quickly near the end.
		float t = time / DRIFT_TIME;
		float inv = 1f - t;
		group.alpha = 1f - ( inv * inv * inv * inv );
	}

	/// <summary>
	/// Runs up to five passes over the active popups, newest first. On the first overlap it pushes
	/// and restarts the pass. Two images push apart horizontally by width × 1.02 × (1 − d/width);
	/// otherwise only this popup moves up, with the range set to twice the other's height. Example:
	/// width 100 and distance 40 give a 61.2 push each way. After five passes the last offset is
	/// kept even if popups still overlap.
	/// </summary>
	private void AvoidOtherPopups()
	{
		if (_popups == null)
		{
			// In the tutorial, Fiona's taunt needs to not die from the popups getting in the way. This is fine because it only happens in the tutorial.
			return;
		}
		
		float offsetAmount = 1.02f;
		int tries = 5, iter = 0;
		offset = Vector3.zero;
		Vector3 p;
		if (renderMesh == null)
		{
			p = cam.WorldToViewportPoint(position);
			p.x *= UIHelpers.GetWidth(canvasRect);
			p.x -= UIHelpers.GetWidth(canvasRect) / 2f;
			p.y *= UIHelpers.GetHeight(canvasRect);
			p.y -= UIHelpers.GetHeight(canvasRect) / 2f;
			rectTransform.anchoredPosition = p + offset;
		}
		else
		{
			p = cam.WorldToViewportPoint(position);
			p = uiCamera.ViewportToScreenPoint(p);
			p.x -= Screen.width / 2f;
			p.y -= Screen.height / 2f;
			p.x *= renderMesh.transform.localScale.x / Screen.width;
			p.y *= renderMesh.transform.localScale.z / Screen.height;
			p.x += renderMesh.transform.localPosition.x;
			p.y += renderMesh.transform.localPosition.y;
			p.z = 0;
			transform.localPosition = p + offset;
		}
		while (true)
		{
			bool validPosition = true;
			for (int i = _popups.activePopups.Count - 1; i >= 0; --i)
			{
				var popup = _popups.activePopups[i];
				if (popup == null || popup.rectTransform == null) 
				{
					continue;
				}

				float distance = 0;
				if (renderMesh == null)
				{
					var other = popup.rectTransform.anchoredPosition + (Vector2)popup.offset;
					Vector2 ourpos = rectTransform.anchoredPosition + (Vector2)offset;
					distance = Vector2.Distance(ourpos, other);
				}
				else
				{
					var other = popup.transform.localPosition + popup.offset;
					Vector3 ourpos = transform.localPosition + offset;
					distance = Vector3.Distance(ourpos, other);
				}

				if (isImage && popup.isImage)
				{
					var offsetRange = UIHelpers.GetWidth(popup.rectTransform);
					if (distance <= offsetRange)
					{
						validPosition = false;
						offset.x += offsetRange * offsetAmount * (1f - (distance / offsetRange));
						popup.offset.x -= offsetRange * offsetAmount * (1f - (distance/offsetRange));
						break;	
					}
				}
				if (!isImage || !popup.isImage)
				{
					var offsetRange = UIHelpers.GetHeight(popup.rectTransform) * 2f;
					if (distance <= offsetRange)
					{
						validPosition = false;
						offset.y += offsetRange * offsetAmount * (1f - (distance / offsetRange));
						break;
					}
				}
			}

			if (validPosition)
			{
				break;
			}
			iter++;
			if (iter >= tries)
			{
				break;
			}
		}
	}
}
