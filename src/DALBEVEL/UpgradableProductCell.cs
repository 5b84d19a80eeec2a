/*
 * Extends a product cell to show the commodity's name. When the base marks the cell locked, it
 * tints the name background and hides it. It also shows an equipped tag when the commodity is the
 * player's equipped bag, or, for any non-bag commodity, the player's equipped rifle.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Constants;

namespace DALBEVEL
{
    public class UpgradableProductCell : ProductCell
    {
        public Image productNameBG;

        public Text productNameText;

        public GameObject equippedTag;

        public Color unlockedNameColor = Color.white;

        public Color lockedNameColor = Color.grey;

        public override void Configure(Commodity c, SalesGroup s, int playerRank, CellAction onDown, CellAction onUp, CellAction onClick, DragIcon dragIcon, ScrollRect parentScroll)
        {
            base.Configure(c, s, playerRank, onDown, onUp, onClick, dragIcon, parentScroll);

            var isBag = c is UpgradableBag;
            var playerProfile = PlayerProfile.instance;

            // A null commodity shows an empty name.
            productNameText.text = (null != c) ? c.humanReadableID : string.Empty;
            productNameBG.color = _locked ? lockedNameColor : unlockedNameColor;
            productNameBG.gameObject.SetActive(!_locked);
            
            // Any commodity that is not an UpgradableBag is compared against the equipped rifle.
            equippedTag.SetActive(isBag
                ? c == playerProfile.equippedBag.bag
                : c == playerProfile.equippedRifle.rifle
                );
        }
    }
}
