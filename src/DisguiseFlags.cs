/*
 * Disguise behaviour bit flags; __UNUSED1__ takes bit 3, so NoHoldStill is bit 4.
 */
using System;

[Flags]
public enum DisguiseFlags
{
    WalkUpright    = 1 << 0,
    NoAdrenaline   = 1 << 1,
    BlockRemoval   = 1 << 2,
    __UNUSED1__    = 1 << 3,
    NoHoldStill    = 1 << 4
}
