/*
 * Creates one persistent Watchdog object on first FindOrCreate call; its memory-warning handler
 * does nothing.
 */
using UnityEngine;

public class Watchdog : MonoBehaviour
{
	static Watchdog instance;

	public static void FindOrCreate()
	{
		if(instance == null)
		{
			GameObject object_ = new GameObject("@@ Watchdog");
			instance = object_.AddComponent<Watchdog>();
			GameObject.DontDestroyOnLoad(object_);
		}
	}

	public void OnMemoryWarning(string msg)
	{
	}
}
