/*
 * Packs a colour into one int as 8-bit channels, with red in the top byte and alpha in the lowest.
 */
using UnityEngine;

namespace DALBEVEL {
    public static class ColorAux {
        public static int ToRGBA(this Color colour) {
            var colour32 = (Color32)colour;
            return colour32.r << 24 | colour32.g << 16 | colour32.b << 8 | colour32.a;
        }
    }
}
