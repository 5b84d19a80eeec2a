/*
 * Keeps nine float multipliers for a bag mod in the obscured store inherited from ModBase, fills
 * them from CSV in Load, and exposes them as read-only properties. The description getter takes
 * the localized text for the product ID and fills in the capacity, toughness and drip-rate
 * placeholders from those values. ApplyModToBag multiplies a bag's stats by the multipliers and
 * RemoveModFromBag divides them back out. Load must run before either method is used or any
 * property is read.
 */
using UnityEngine;
using Brameren;

using static Constants;
	public class BagMod : ModBase {
        /// <summary>
        /// Each slot field holds the index returned by _data.Add in Load; the values themselves
        /// live only in _data.
        /// </summary>
        private int slotCapacityMult;
        private int slotToughnessMult;
        private int slotDripRateMult;
        private int slotStaminaDrainMult;
        private int slotJumpStaminaDrainMult;
        private int slotAdrenalineDrainMult;
        private int slotAdrenalineGainMult;
        private int slotGadgetCoolDownMult;
        private int slotRunSpeedMult;

        /// <summary>
        /// Every property reads its slot back from _data on each access, so a later Load changes
        /// what these return.
        /// </summary>
        public float capacityMult { get { return _data.GetFloat(slotCapacityMult); } }
        public float toughnessMult { get { return _data.GetFloat(slotToughnessMult); } }
        public float dripRateMult {	get {return _data.GetFloat(slotDripRateMult);} }
        public float staminaDrainMult {	get {return _data.GetFloat(slotStaminaDrainMult);} }
        public float jumpStaminaDrainMult { get { return _data.GetFloat(slotJumpStaminaDrainMult); } }
        public float adrenalineDrainMult {	get {return _data.GetFloat(slotAdrenalineDrainMult);} }
        public float adrenalineGainMult { get { return _data.GetFloat(slotAdrenalineGainMult); } }
        public float gadgetCoolDownMult { get { return _data.GetFloat(slotGadgetCoolDownMult); } }
        public float runSpeedMult { get { return _data.GetFloat(slotRunSpeedMult); } }
        public override ProductType productType {get {return ProductType.BagMod;}}
        public override string description {
            get {
                string desc = TextBible.instance.GetText("rifles_bags_mods_description_text", _productID);
                // A multiplier of 1.25 gives "1.25" for [CAP] and 25 for [%CAP]; the other six
                // multipliers have no placeholder here.
                desc = desc.Replace("[CAP]", capacityMult.ToString("N2"));
                desc = desc.Replace("[%CAP]", ((capacityMult - 1.0f) * 100.0f).ToString("N0"));
                desc = desc.Replace("[TGH]", toughnessMult.ToString("N2"));
                desc = desc.Replace("[%TGH]", ((toughnessMult - 1.0f) * 100.0f).ToString("N0"));
                desc = desc.Replace("[DRP]", dripRateMult.ToString("N2"));
                desc = desc.Replace("[%DRP]", ((dripRateMult - 1.0f) * 100.0f).ToString("N0"));
                return desc;
            }
        }

        public override void Load (ParseCsv csv) {
            // Creates the store on first load or clears it on a reload, sized for the nine slots
            // added next.
            BeginRead(9);
            // Every slot defaults to 1.0, so a stat missing from the CSV leaves the matching bag
            // value unchanged when applied or removed.
            slotCapacityMult = _data.Add(1.0f);
            slotToughnessMult = _data.Add(1.0f);
            slotDripRateMult = _data.Add(1.0f);
            slotStaminaDrainMult = _data.Add(1.0f);
            slotJumpStaminaDrainMult = _data.Add(1.0f);
            slotAdrenalineDrainMult = _data.Add(1.0f);
            slotAdrenalineGainMult = _data.Add(1.0f);
            slotGadgetCoolDownMult = _data.Add(1.0f);
            slotRunSpeedMult = _data.Add(1.0f);
            // ReadAll hands each key to this delegate; a recognized key reads one float into its
            // slot, and anything else goes to ReadSection for shared fields such as pid and
            // quality.
            csv.ReadAll(delegate(string x) {
                switch (x) {
                    case "capacity mult":           ReadFloatData(slotCapacityMult, csv, 1.0f); break;
                    case "toughness mult":          ReadFloatData(slotToughnessMult, csv, 1.0f); break;
                    case "drip rate mult":          ReadFloatData(slotDripRateMult, csv, 1.0f); break;
                    case "stamina drain mult":      ReadFloatData(slotStaminaDrainMult, csv, 1.0f); break;
                    case "jump stamina drain mult": ReadFloatData(slotJumpStaminaDrainMult, csv, 1.0f); break;
                    case "adrenaline drain mult":   ReadFloatData(slotAdrenalineDrainMult, csv, 1.0f); break;
                    case "adrenaline gain mult":    ReadFloatData(slotAdrenalineGainMult, csv, 1.0f); break;
                    case "gadget cooldown mult":    ReadFloatData(slotGadgetCoolDownMult, csv, 1.0f); break;
                    case "run speed mult":          ReadFloatData(slotRunSpeedMult, csv, 1.0f); break;
                    default: ReadSection(csv, x); break;
                }
            });
        }

		/// <summary>
		/// Bag is taken by ref so the scaled values reach the caller's variable. Capacity is an
		/// integer, so it is rounded: 10 at 1.3 becomes 13.
		/// </summary>
		public void ApplyModToBag (ref Bag b) {
            b.capacity = Mathf.RoundToInt(b.capacity * capacityMult);
            b.toughness *= toughnessMult;
            b.dripRate *= dripRateMult;
			b.staminaDrainMult *= staminaDrainMult;
            b.jumpStaminaDrainMult *= jumpStaminaDrainMult;
            b.adrenalineDrainMult *= adrenalineDrainMult;
            b.adrenalineGainMult *= adrenalineGainMult;
            b.gadgetCoolDownMult *= gadgetCoolDownMult;  
			b.runSpeedMult *= runSpeedMult;
		}
		
		/// <summary>
		/// Divides by the same multipliers to undo ApplyModToBag, so each must be nonzero; capacity
		/// 13 at 1.3 rounds back to 10.
		/// </summary>
		public void RemoveModFromBag (ref Bag b) {
            b.capacity = Mathf.RoundToInt(b.capacity / capacityMult);
            b.toughness /= toughnessMult;
            b.dripRate /= dripRateMult;
			b.staminaDrainMult /= staminaDrainMult;
            b.jumpStaminaDrainMult /= jumpStaminaDrainMult;
            b.adrenalineDrainMult /= adrenalineDrainMult;
            b.adrenalineGainMult /= adrenalineGainMult;
            b.gadgetCoolDownMult /= gadgetCoolDownMult;  
			b.runSpeedMult /= runSpeedMult;
		}
	
	}
