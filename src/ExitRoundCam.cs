/*
 * Keeps the attached camera disabled and exposes it through ExitCam; the first instance to start
 * becomes the static Instance, which is cleared only when that instance is destroyed.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class ExitRoundCam : MonoBehaviour
{
	public static ExitRoundCam Instance { get; private set; }
	public Camera ExitCam { get; private set; }

	protected void Awake()
	{
		Camera previewCam = GetComponent<Camera>();
		previewCam.enabled = false;
		ExitCam = previewCam;
	}

	protected void Start()
	{
		if (null == Instance) {
			Instance = this;
		} else {
			Debug.LogWarning("Multiple ExitRoundCams are not supported", this);
		}
	}

	protected void OnDestroy()
	{
		if (this == Instance) {
			Instance = null;
		}
	}
}
