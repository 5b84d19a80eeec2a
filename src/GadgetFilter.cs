/*
 * Categories for filtering gadgets, with any as the last value.
 */
using UnityEngine;

public enum GadgetFilter
{
    status,
    disguise,
    ammo,
    trap,
    support,
    any
}
