/*
 * Deactivates the assigned objectToHide when OnClick is invoked.
 */
using UnityEngine;

public class ClickToHide : MonoBehaviour
{
    public void OnClick()
    {
        objectToHide.SetActive(false);
    }

    public GameObject objectToHide;
}
