using UnityEngine;

/// <summary>
/// Marks the bomb model that a BombDetonator straps to its thief.
/// </summary>
public class BombAttachment : MonoBehaviour
{
}
