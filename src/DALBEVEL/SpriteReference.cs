/*
 * Asset wrapping one sprite; SpriteBank looks it up by this asset's name.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class SpriteReference : ScriptableObject
    {
        public Sprite _sprite;
    }
}
