/*
 * Interface for agents that expose a gadget wheel, activate gadgets and select surprises.
 */
using UnityEngine;

public interface GadgetAgent
{
    GadgetWheel gadgetWheel { get; }
    void SetGadgetActive(GadgetActivationData data);
    void SelectSurprise(int index, int sIndex);
}
