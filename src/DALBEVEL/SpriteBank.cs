/*
 * Holds serialized sprite references and builds a name-to-sprite dictionary from them on first
 * use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class SpriteBank : ScriptableObject
    {
        [HideInInspector] public string[]             _directories;
        [HideInInspector] public SpriteReference[]    _sprites;

        private Dictionary<string, Sprite> _lookups;

        public bool initialised
        {
            get { return (null != _lookups); }
        }

        public void Initialise()
        {
            if (null == _lookups)
            {
                int n = (null == _sprites) ? 0 : _sprites.Length;

                _lookups = new Dictionary<string, Sprite>(n);

                for (int i = 0; i < n; i++)
                {
                    var sr = _sprites[i];
                    // Keys are the SpriteReference asset names; Dictionary.Add throws on a
                    // duplicate name.
                    _lookups.Add(sr.name, sr._sprite);
                }
            }
        }

        public Sprite FindSprite(string name)
        {
            if (!initialised)
            {
                Initialise();
            }

            Sprite sprite;
            // An unknown name returns null.
            _lookups.TryGetValue(name, out sprite);
            return sprite;
        }
    }
}
