using UnityEngine;

/// <summary>
/// Sits on the services object and counts frames against elapsed time, so the frame rate can be
/// read over a stretch of play. Clear starts a new stretch (the front end and each match call it).
/// </summary>
public class MeasureFPS : MonoBehaviour
{
	private int _frames;
	private float _elapsed;

	protected void Update()
	{
		_frames++;
		_elapsed += Time.deltaTime;
	}

	public void Clear()
	{
		_frames = 0;
		_elapsed = 0f;
	}
}
