/*
 * Destroys the GameObject it is attached to when SelfDestruct is called.
 */
using UnityEngine;

public class ParticleSelfDestruct : MonoBehaviour
{
    public void SelfDestruct()
    {
        Destroy(this.gameObject);
    }

}
