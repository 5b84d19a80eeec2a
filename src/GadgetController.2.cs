using UnityEngine;

/// <summary>
/// Gadgets are addressed by index; only activation takes flags.
/// </summary>
public interface GadgetController
{
    void ActivateGadget(int index, GadgetActivationFlags flags);
    void DeactivateGadget(int index);
}
