/*
 * Renders a store cell for a bundle offer. Configure wires input either to an optional promo
 * banner or to the base cell, then builds a multi-line summary of the first offering's
 * commodities. The summary goes into the first text slot whose capacity fits the commodity count,
 * and the offering's icon is requested. OnSpriteLoaded routes the sprite to the banner when one
 * exists, or to the plain icon otherwise. One static StringBuilder is shared by every instance and
 * reset before each build.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Debug = Brameren.Debug;

namespace DALBEVEL {
    public class ComboPack : Cell {

        public Image icon;
        public PromoBanner promoBanner;

        /// <summary>
        /// Capacity of the matching entry in contents: a slot is chosen when its count is at least
        /// the number of commodities in the bundle.
        /// </summary>
        public int[] contentCounts;
        public Text[] contents;

        private CellAction _promoCellClickAction;
        private PromoBanner.DismissAction _promoCellDismissAction;

        /// <summary>
        /// Forwards a banner tap to the click action stored by Configure, with a zero first
        /// argument and this cell.
        /// </summary>
        private void ClickPromo() {
            _promoCellClickAction(0f, this);
        }

        /// <summary>
        /// Forwards the dismiss value to the stored action and reports the dismissal as handled.
        /// </summary>
        private bool DismissPromo(int d) {
            _promoCellDismissAction(d);
            return true;
        }

        private static readonly StringBuilder stringBuilder= new StringBuilder(1024);
        public void Configure(
            Constants.SalesGroup s,
            CellAction onDown,
            CellAction onClick,
            PromoBanner.DismissAction onDismiss
        ) {
            // With a banner present, clicks and dismissals come through the banner, so the base
            // cell gets null down and click actions. Removing each handler before adding it keeps
            // repeated Configure calls from stacking duplicates.
            if (promoBanner != null) {
                _promoCellClickAction = onClick;
                _promoCellDismissAction = onDismiss;
                promoBanner.onClick -= ClickPromo;
                promoBanner.onClick += ClickPromo;
                promoBanner.onDismiss -= DismissPromo;
                promoBanner.onDismiss += DismissPromo;
                onDown = null;
                onClick = null;
            }
            Configure(null, s, onDown, null, onClick);
            // Every text slot starts hidden so that only the one chosen below is shown.
            for (int i = 0; i < contents.Length; ++i) {
                Text text = contents[i];
                text.gameObject.SetActive(false);
            }
            if (contentCounts.Length != contents.Length) {
                Debug.LogError("contentCounts != contents, misconfigured the combo pack!");
            }
            // Only indices valid in both arrays are searched, so a size mismatch is logged rather
            // than read out of range.
            int c = Mathf.Min(contentCounts.Length, contents.Length);

            // Only the first offering's icon and contents are shown.
            Constants.ProductBundle fb = s.offerings[0];
            LoadSprite(fb.icon);
            // The shared builder still holds the previous cell's text, so it is emptied first.
            stringBuilder.Length = 0;
            string textFmt= TextBible.instance.GetText("store_text", "BLACK_MARKET_COMBO_FMT");
            Dictionary<Constants.Commodity, Constants.BundleContents>.Enumerator it = fb.contents.GetEnumerator();
            try {
                // Items after the first are preceded by a line break, so there is no leading or
                // trailing newline. A quantity of 1 shows the bare name, and any other quantity
                // uses the format with name and amount. For example, A×1 followed by B×5 gives
                // "A", a newline, then the formatted B and 5.
                if (it.MoveNext()) {
                    KeyValuePair<Constants.Commodity, Constants.BundleContents> kvp = it.Current;
                    string name= kvp.Key.humanReadableID;
                    Constants.BundleContents bundleContents= kvp.Value;
                    int amount= bundleContents.quantity;
                    if (amount== 1) {
                        stringBuilder.Append(name);
                    } else {
                        stringBuilder.AppendFormat(textFmt, name, amount);
                    }
                    while (it.MoveNext()) {
                        KeyValuePair<Constants.Commodity, Constants.BundleContents> kvp2 = it.Current;
                        name= kvp2.Key.humanReadableID;
                        amount= kvp2.Value.quantity;
                        stringBuilder.AppendLine();
                        if (amount== 1) {
                            stringBuilder.Append(name);
                        } else {
                            stringBuilder.AppendFormat(textFmt, name, amount);
                        }
                    }
                }
            } finally {
                // The enumerator is a struct, so it is disposed explicitly in finally.
                it.Dispose();
            }
            string content = stringBuilder.ToString();
            int slot = 0;
            // Picks the first slot that fits. For example, capacities {2,4,6} with 3 commodities
            // skip slot 0 (2<3) and use slot 1 (4>=3).
            for (; slot < c; ++slot) {
                if (contentCounts[slot] >= fb.contents.Count) {
                    contents[slot].gameObject.SetActive(true);
                    contents[slot].text = content;
                    break;
                }
            }
            // When no slot fits, the text is placed in the last element of contents, not the last
            // searched index.
            if (slot >= c) {
                Debug.LogError("Too much content for the combo pack setup.");
                contents[contents.Length - 1].gameObject.SetActive(true);
                contents[contents.Length - 1].text = content;
            }
        }

        protected override void OnSpriteLoaded(Sprite sprite) {
            if (promoBanner != null) {
                promoBanner.SetSprite(sprite);
            } else {
                icon.sprite = sprite;
            }
        }

        public override bool CanPurchase() {
            return true;
        }
    }
}
