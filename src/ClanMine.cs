/*
 * An empty component whose Start and Update methods do nothing.
 */
using UnityEngine;

public class ClanMine : MonoBehaviour
{
	private void Start()
	{
	}

    private void Update()
    {
    }
}
