/*
 * On each enable, every entry's object is set opposite to its activate value and the timer
 * restarts; Update then gives it its activate value once its delay in seconds has passed.
 */
using UnityEngine;

public class Enabler : MonoBehaviour
{
	[System.Serializable]
	public struct Entry
	{
		public float delay;
		public GameObject object_;
		public bool activate;

		internal bool processed;
	}

	public Entry[] entries;

	float _timer;

	protected void OnEnable()
	{
		if (entries != null) {
			for (int i = 0, n = entries.Length; i < n; i++) {
				entries[i].object_.SetActive(!entries[i].activate);
				entries[i].processed = false;
			}
		}
		_timer = 0;
	}

	protected void Update()
	{
		_timer += Time.deltaTime;
		if (entries != null) {
			for (int i = 0, n = entries.Length; i < n; i++) {
				if (!entries[i].processed && entries[i].delay <= _timer) {
					entries[i].object_.SetActive(entries[i].activate);
					// Setting processed stops repeats until the next enable.
					entries[i].processed = true;
				}
			}
		}
	}
}
