/*
 * Holds a rifle mod's stats in the obscured store from ModBase: integer accuracy and clip-size
 * bonuses, a zoom value, float multipliers for stability, fire rate, reload time and damage, and a
 * laser flag stored as 0 or 1. Load fills the slots from CSV and must run before any property or
 * the description is read. The description getter fills numeric placeholders in the localized text
 * for the product ID.
 */
using UnityEngine;
using Brameren;

using static Constants;
    public class RifleMod : ModBase {
        #region Declaration
        private int slotBonusAccuracy;
        private int slotBonusClipSize;
        private int slotStabilityMultiplier;
        private int slotZoomMod;
        private int slotFireRateMultiplier;
        private int slotReloadTimeMultiplier;
        private int slotDamageMultiplier;
        private int slotUseLaser;

        /// <summary>
        /// Stored as int and cast to byte, which keeps only the low eight bits: 300 comes back as
        /// 44.
        /// </summary>
        public byte bonusAccuracy { get { return (byte)_data.GetInt(slotBonusAccuracy); } }
        public byte bonusClipSize { get { return (byte)_data.GetInt(slotBonusClipSize); } }
        public float stabilityMultiplier { get { return _data.GetFloat(slotStabilityMultiplier); } }
        public float zoomMod { get { return _data.GetFloat(slotZoomMod); } }
        public float fireRateMultiplier { get { return _data.GetFloat(slotFireRateMultiplier); } }
        public float reloadTimeMultiplier { get { return _data.GetFloat(slotReloadTimeMultiplier); } }
        public float damageMultiplier { get { return _data.GetFloat(slotDamageMultiplier); } }
        /// <summary>
        /// Any nonzero value counts as true, matching the 1 or 0 written by ReadBoolData.
        /// </summary>
        public bool useLaser { get { return 0 != _data.GetInt(slotUseLaser); } }
        #endregion

        #region Abstract Implementation
        public override ProductType productType {get {return ProductType.RifleMod;}}
        public override string description {
            get {
                string desc = TextBible.instance.GetText("rifles_bags_mods_description_text", _productID);
                // "D" prints the byte as a plain integer, such as 5.
                desc = desc.Replace("[ACC]", bonusAccuracy.ToString("D"));
                desc = desc.Replace("[CLP]", bonusClipSize.ToString("D"));
                desc = desc.Replace("[STB]", stabilityMultiplier.ToString("N2"));
                // Stability uses the absolute change, so 0.8 and 1.2 both print 20; the other
                // percentages keep their sign, so a reload multiplier of 0.9 prints -10.
                desc = desc.Replace("[%STB]", (Mathf.Abs(stabilityMultiplier - 1.0f) * 100.0f).ToString("N0"));
                // Zoom is shown as a raw value with one decimal, not as a percentage.
                desc = desc.Replace("[ZOM]", zoomMod.ToString("N1"));
                desc = desc.Replace("[FRT]", fireRateMultiplier.ToString("N2"));
                desc = desc.Replace("[%FRT]", ((fireRateMultiplier - 1.0f) * 100.0f).ToString("N0"));
                desc = desc.Replace("[RLD]", reloadTimeMultiplier.ToString("N2"));
                desc = desc.Replace("[%RLD]", ((reloadTimeMultiplier - 1.0f) * 100.0f).ToString("N0"));
                desc = desc.Replace("[DMG]", damageMultiplier.ToString("N2"));
                desc = desc.Replace("[%DMG]", ((damageMultiplier - 1.0f) * 100.0f).ToString("N0"));
                return desc;
            }
        }

        public override void Load (ParseCsv csv) {
            // Eight slots are added below; the bonuses, zoom and laser flag start at 0 and the
            // multipliers at 1.0, so an omitted key has no effect.
            BeginRead(8);
            slotBonusAccuracy = _data.Add(0);
            slotBonusClipSize = _data.Add(0);
            slotStabilityMultiplier = _data.Add(1.0f);
            slotZoomMod = _data.Add(0);
            slotFireRateMultiplier = _data.Add(1.0f);
            slotReloadTimeMultiplier = _data.Add(1.0f);
            slotDamageMultiplier = _data.Add(1.0f);
            slotUseLaser = _data.Add(0);

            csv.ReadAll(delegate(string x) {
                switch (x) {
                    case "bonus accuracy": ReadIntData(slotBonusAccuracy, csv, 0); break;
                    case "bonus clip size": ReadIntData(slotBonusClipSize, csv, 0); break;
                    case "stability mult": ReadFloatData(slotStabilityMultiplier, csv, 1.0f); break;
                    case "zoom": ReadFloatData(slotZoomMod, csv, 0.0f); break;
                    case "fire rate mult": ReadFloatData(slotFireRateMultiplier, csv, 1.0f); break;
                    case "reload time mult": ReadFloatData(slotReloadTimeMultiplier, csv, 1.0f); break;
                    case "damage mult": ReadFloatData(slotDamageMultiplier, csv, 1.0f); break;
                    case "use laser": ReadBoolData(slotUseLaser, csv, false); break;
                    default: ReadSection(csv, x); break;
                }
            });
        }
        #endregion
    }
