/*
 * Four gadget kinds, Gadget, Scope, Ammo and Trap, with values 0 to 3.
 */
using UnityEngine;

public enum GadgetType
{
    Gadget,
    Scope,
    Ammo,
    Trap
}
