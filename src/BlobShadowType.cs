/*
 * Enum of three blob shadow kinds: Thief, Car and Truck.
 */
using UnityEngine;

public enum BlobShadowType
{
    Thief,
    Car,
    Truck
}
