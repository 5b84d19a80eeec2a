/*
 * Holds two initial rotation values, both starting at zero and hidden from the Inspector.
 */
using UnityEngine;

public class SniperPlayerData : MonoBehaviour
{
	[HideInInspector]
	public float _initialRotateX = 0f;

	[HideInInspector]
	public float _initialRotateY = 0f;
}
