/*
 * Tags a scene object with a MarkerType value and holds nothing else.
 */
using UnityEngine;

public class Marker : MonoBehaviour {
	public MarkerType type;
}
