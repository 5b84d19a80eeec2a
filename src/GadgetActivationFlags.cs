/*
 * Gadget activation bit flags, where Additional equals Force combined with NoEveryone.
 */
using System;

[Flags]
public enum GadgetActivationFlags
{
    None        = 0,
    Force       = 1 << 0,
    NoEveryone  = 1 << 1,
    Additional  = 3 // (1 << 0) | (1 << 1)
}
