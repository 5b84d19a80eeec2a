/*
 * Lays out a bundle's reward prizes in rows of up to three, drawing prize objects from the
 * inherited prize pool. Configure frees earlier prizes, hides every row and picks one scale from
 * the commodity count. It then walks the bundle's contents, enabling rows as needed. AllocatePrize
 * moves a pooled object under the row and records it as active so a later FreePrizes can reclaim
 * it.
 */
using System.Collections.Generic;
using Brameren;
using UnityEngine;
using Debug = Brameren.Debug;

namespace DALBEVEL {
    [RequireComponent(typeof(Animator))]
    public class ComboResults : GachaResults {
        private const int MaxPrizesPerRow = 3;

        public Transform[] _rows;

        protected override string _animShow {
            get {
                return "bundle_results_show";
            }
        }

        /// <summary>
        /// For example, 5 commodities fill row 0 with three prizes and row 1 with two, all scaled
        /// by the triple scale.
        /// </summary>
        public void Configure(Constants.ProductBundle bundle) {
            FreePrizes();
            int r = 0;
            for (int i = 0, c = _rows.Length; i < c; ++i) {
                _rows[i].gameObject.SetActive(false);
            }
            Dictionary<Constants.Commodity, Constants.BundleContents> contents = bundle.contents;
            int count = contents.Count;
            // One item uses the single scale and two use the double scale; any other count,
            // including zero or more than three, uses the triple scale.
            float h = count == 1 ? _singleRewardScale : (count == 2 ? _doubleRewardScale : _tripleRewardScale);
            Dictionary<Constants.Commodity, Constants.BundleContents>.Enumerator kvp = contents.GetEnumerator();
            // kvpMoved records whether Current holds a valid entry. It carries over between rows,
            // so an entry not placed in one row starts the next.
            bool kvpMoved = kvp.MoveNext();
            try {
                while (kvpMoved) {
                    if (r == _rows.Length) {
                        Debug.LogError("Exhausted available rows");
                        break;
                    }
                    Transform row = _rows[r];
                    row.gameObject.SetActive(true);
                    int p = 0;
                    while (kvpMoved && p < MaxPrizesPerRow) {
                        GachaPrize prize = AllocatePrize(kvp.Current.Key.quality, row);
                        // On pool exhaustion the inner loop stops and the next row is tried with
                        // the same entry, until the rows run out and the error above is logged.
                        if (null != prize) {
                            prize.Configure(kvp.Current.Key, kvp.Current.Value.quantity);
                            prize.transform.localScale = Vector3.one * h;
                            ++p;
                            kvpMoved = kvp.MoveNext();
                        } else {
                            break;
                        }
                    }
                    ++r;
                }
            } finally {
                kvp.Dispose();
            }
        }

        private GachaPrize AllocatePrize(Constants.CommodityQuality quality, Transform row) {
            GachaPrize result = null;

            // Takes the pool's last child and reparents it without keeping its world position, so
            // it adopts the row's layout.
            Transform pool= _gachaPrizePool;
            if (0 < pool.childCount) {
                Transform t = pool.GetChild(pool.childCount - 1);
                t.SetParent(row, false);
                t.gameObject.SetActive(true);
                result = t.GetComponent<GachaPrize>();
            } else {
                Debug.LogErrorf("Pool '{0}' is exhausted", pool.name);
            }

            if (null != result) {
                _activePrizes.Add(result);
            }
            return result;
        }
    }
}
