using UnityEngine;

public partial class AreaTrigger
{
    const int kMaxSphereHits = 32;

    /// <summary>
    /// Lets the area effect off at the instigator (when there is one) and at every effector on the
    /// cascade layers within the effect radius, each once; counts as one trigger and tells the
    /// listener about the last one reached.
    /// </summary>
    unsafe void SphereTest(GameObject instigator)
    {
        int* hashes = stackalloc int[kMaxSphereHits];
        HashCache cache = new HashCache(hashes, kMaxSphereHits);
        GameObject entered = null;

        if (instigator != null)
        {
            SphereTest1(instigator, instigator, ref entered, ref cache);
        }

        Collider[] hits = Physics.OverlapSphere(transform.position, def.effectRadius, cascadeMask);
        for (int i = 0; i < hits.Length; i++)
        {
            SphereTest1(hits[i].GetRootEffector(), instigator, ref entered, ref cache);
        }

        if (entered != null)
        {
            triggerCount += 1;
            if (listener != null)
            {
                listener.OnAreaTriggerEnter(entered);
            }
        }
    }
}
