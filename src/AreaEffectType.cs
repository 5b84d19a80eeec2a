/*
 * Byte-backed enum naming nine area effects, from Explosion (0) to BigHead (8).
 */
using UnityEngine;

public enum AreaEffectType : byte
{
    Explosion,
    Freeze,
    StaminaDrain,
    OilSlick,
    Poison,
    Disease,
    Caltrops,
    Boogie,
    BigHead
}
