/*
 * Reparents objects under this transform while keeping their local transform values, and Clear
 * destroys every child at the end of the frame.
 */
using UnityEngine;

public class GameObjectsContainer : MonoBehaviour 
{
	public void AttachChild(GameObject child)
	{
        child.transform.SetParent(this.transform, false);
	}

    public void Clear()
    {
        foreach (Transform child in transform)
        {
            Destroy(child.gameObject);
        }
    }
}
