/*
 * Gadget mode bit flags, where Latent is the empty set with no bits.
 */
using UnityEngine;

[System.Flags]
public enum GadgetMode
{
    Latent      = 0,
    Transient   = 1 << 0,
    Timeboxed   = 1 << 1,
    Deferred    = 1 << 2,
    Replicated  = 1 << 3
}
