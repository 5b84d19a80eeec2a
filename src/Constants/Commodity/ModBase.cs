/*
 * Base for shop mods: holds the fields every mod reads from CSV (product ID, availability,
 * quality, icon, front-end visibility) and an obscured store for subclass stats. A subclass Load
 * calls BeginRead, adds its slots, then for each key calls ReadFloatData, ReadIntData or
 * ReadBoolData, passing unknown keys to ReadSection.
 */
using UnityEngine;
using System;
using Brameren;

#region Name Space
using static Constants;
    public abstract class ModBase : Constants.Commodity, Constants.ConstantsDef {
        private CommodityQuality _quality;
        protected string _productID;
        private bool _available;
        private string _icon;
        private bool _feVisible;
        protected ObscureData _data;

        public abstract override string description {get;}
        public override string productID {get {return _productID;}}
        public override ProductType productType {get {return ProductType.BagMod;}}
        public override bool available {get { return _available; }}
        /// <summary>
        /// The name comes from localized text keyed by _productID, so it depends on "pid" having
        /// been read.
        /// </summary>
        public override string humanReadableID {get {return TextBible.instance.GetText("rifles_bags_mods_name_text", _productID);}} 
        public override CommodityQuality quality { get {return _quality;} }
        public override int minRank { get { return 0; } }
        public override string icon {get {return _icon;}}
        public bool feVisible { get { return _feVisible; } }

        public virtual void Load (ParseCsv csv) { }

        #region Internal
        public void ReadSection(ParseCsv csv, string x) {
            switch (x) {
                // The value after "disabled" is skipped and has no effect here.
                case "disabled":        csv.Skip(); break;
                case "pid":             csv.Read(ref _productID); break;
                case "available":       csv.Read(ref _available); break;
                // Enum.Parse matches the text to a CommodityQuality name and throws if none
                // matches.
                case "quality":         _quality = (CommodityQuality) Enum.Parse(typeof(CommodityQuality), csv.ReadString()); break;
                case "icon":            csv.Read(ref _icon); break;
                case "fe_visible":      csv.Read(ref _feVisible); break;
                // Unknown keys are logged and their value skipped so the rest of the file still
                // parses.
                default:
                    Brameren.Debug.LogErrorf("Unknown csv: {0}", x);
                    csv.Skip();
                    break;
            }
        }        

        /// <summary>
        /// Reuses the existing store on a second Load instead of allocating a new one.
        /// </summary>
        protected void BeginRead(int numFields) {
            if (_data == null) {
                _data = new ObscureData(numFields);
            } else {
                _data.Clear();
            }
        }

        protected void ReadFloatData(int slot, ParseCsv csv, float defaultValue) {
            // v is seeded with defaultValue before csv.Read fills it, then written to the slot.
            float v = defaultValue; csv.Read(ref v);
            _data.Update(slot, v);
        }

        protected void ReadIntData(int slot, ParseCsv csv, int defaultValue) {
            int v = defaultValue; csv.Read(ref v);
            _data.Update(slot, v);
        }

        protected void ReadBoolData(int slot, ParseCsv csv, bool defaultValue) {
            bool v = defaultValue; csv.Read(ref v);
            // Bools are stored as 1 or 0 and read back by testing for nonzero.
            _data.Update(slot, v ? 1 : 0);
        }
        #endregion
    }
#endregion
