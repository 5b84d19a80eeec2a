/*
 * Defines a gadget as a shop commodity, parsed from a dictionary of string keys. Numeric settings
 * live in an ObscureData store: Update adds slots in a fixed order and remembers each index, then
 * reads values into them. Subclasses override Update to call base.Update before adding their own
 * slots, and raise GetSlotRequirement by the same count. Descriptions come from localized text
 * whose bracket tokens ProcessDescription replaces, and subclasses extend that too. WarmUp loads
 * the gadget's assets ahead of use.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class GadgetData : Constants.Commodity {    
    public GadgetType           type;
    public string               tag;
    public GadgetMode           mode;
    public GadgetFilter         filter;
    public string               assetName;
    /// <summary>
    /// Hash of the "areafx" string, used as the key into Constants.areaEffects. bombHash does the
    /// same for "bomb" and Constants.bombs.
    /// </summary>
    public int                  areaEffectHash;
    public int                  bombHash;

    Object                      _asset;
    string                      _productID;
    bool                        _available;
    Constants.ProductType       _productType;
    Constants.CommodityQuality  _quality;
    string                      _icon;
    
    /// <summary>
    /// Created on the first Update with GetSlotRequirement slots and cleared on later ones. Slot
    /// indices are therefore reassigned in the same order each time.
    /// </summary>
    protected ObscureData       _data;
    /// <summary>
    /// Slot indices returned by _data.Add, valid only after Update has run.
    /// </summary>
    private int                 _slotMinRank;
    private int                 _slotDuration;
    private int                 _slotCoolDown;
    private int                 _slotSharedCooldown;
    private int                 _slotHealth;
    private int                 _slotEveryone;
    private int                 _slotAdrenalineBoost;
    private int                 _slotSpeedMul;

    /// <summary>
    /// Update is virtual, so a subclass override runs here, before the subclass constructor body.
    /// </summary>
    public GadgetData(Dictionary<string, object> values) { Update(values); }

    // ASSET
    public Object               asset { 
    	// Loaded on first access and cached. WarmUp also fills it.
    	get { 
    		if(_asset == null) _asset = GameController.instance.GetCachedAsset(assetName);
    		return _asset;
    	}
    }
    
    // DURATION
    public float                duration        { get { return _data.GetFloat(_slotDuration); } }
    public float                coolDown        { get { return _data.GetFloat(_slotCoolDown); } }
    public int                  sharedCooldown  { get { return _data.GetInt(_slotSharedCooldown); } }

    /// <summary>
    /// Each token is replaced only if present, and area effect and bomb tokens stay in the text
    /// when the hash has no entry. Of the three custom area effect formats only the first found is
    /// used: a custom value of 1.2 gives 1.2, 120 percent or 20 percent.
    /// </summary>
    protected virtual string    ProcessDescription() {
        string text = TextBible.instance.GetText("gadget_description_text", _productID);
        if(text.IndexOf("[duration]") >= 0) text = text.Replace("[duration]", duration.ToString());
        if(text.IndexOf("[health]") >= 0) text = text.Replace("[health]", health.ToString());

        // Areaeffects
        if(text.IndexOf("[areafx:cust]") >= 0) {
            Constants.AreaEffectDef def;
            if(Constants.areaEffects.TryGetValue(areaEffectHash, out def))
                text = text.Replace("[areafx:cust]", def.custom.ToString());
        }
        else if(text.IndexOf("[areafx:cust%]") >= 0) {
            Constants.AreaEffectDef def;
            if(Constants.areaEffects.TryGetValue(areaEffectHash, out def))
                text = text.Replace("[areafx:cust%]", def.custom.ToString("P0"));
        }
        else if(text.IndexOf("[areafx:cust&]") >= 0) {
            Constants.AreaEffectDef def;
            if(Constants.areaEffects.TryGetValue(areaEffectHash, out def))
                text = text.Replace("[areafx:cust&]", (def.custom - 1f).ToString("P0"));
        }
        if(text.IndexOf("[areafx:dmg]") >= 0) {
            Constants.AreaEffectDef def;
            if(Constants.areaEffects.TryGetValue(areaEffectHash, out def))
                text = text.Replace("[areafx:dmg]", def.damage.ToString());
        }
        if(text.IndexOf("[areafx:dur]") >= 0) {
            Constants.AreaEffectDef def;
            if(Constants.areaEffects.TryGetValue(areaEffectHash, out def))
                text = text.Replace("[areafx:dur]", def.duration.ToString());
        }

        // Bomb
        if(text.IndexOf("[bomb:life_t]") >= 0) {
            Constants.BombDef def;
            if(Constants.bombs.TryGetValue(bombHash, out def))
                text = text.Replace("[bomb:life_t]", def.lifeTime.ToString());
        }
        return text;
    }

    // HEALTH
    public int                  health          { get { return _data.GetInt(_slotHealth); } }

    // EVERYONE
    public bool                 everyone        { get { return 0 != _data.GetInt(_slotEveryone); } }

    public float adrenalineBoost { 
        get { return _data.GetFloat(_slotAdrenalineBoost); }
    }
    // SPEED MULTIPLIER
    public float                speedMul        { get { return _data.GetFloat(_slotSpeedMul); } }

    // Commodity overrides
    public override string              productID           { get { return _productID; } }
    public override bool                available           { get { return _available; } }
    public override string              humanReadableID     { get { return TextBible.instance.GetText("gadget_name_text", _productID); } }
    public override Constants.ProductType productType       { get { return _productType; } }
    public override Constants.CommodityQuality quality      { get { return _quality; } }
    public override int                 minRank             { get { return _data.GetInt(_slotMinRank); } }
    public override string              icon                { get { return _icon; } }
    /// <summary>
    /// Rebuilt on every read, so it reflects the current values and localized text.
    /// </summary>
    public override string              description         { get { return (ProcessDescription()); } }

    /// <summary>
    /// Each Read helper fetches its key through GadgetDataFactory with a default and writes the
    /// result into a slot. Booleans are stored as 1 or 0.
    /// </summary>
    protected void              ReadIntData     (Dictionary<string, object> values, string key, int slot, int defaultValue = 0) { int v; GadgetDataFactory.Set(values, key, out v, defaultValue); _data.Update(slot, v); }
    protected void              ReadBoolData    (Dictionary<string, object> values, string key, int slot, bool defaultValue = false) { bool v; GadgetDataFactory.Set(values, key, out v, defaultValue); _data.Update(slot, v ? (int)1 : (int)0); }
    protected void              ReadFloatData   (Dictionary<string, object> values, string key, int slot, float defaultValue = 0f) { float v; GadgetDataFactory.Set(values, key, out v, defaultValue); _data.Update(slot, v); }
    /// <summary>
    /// Also passes min and max bounds to the factory.
    /// </summary>
    protected void              ReadRange       (Dictionary<string, object> values, string key, float min, float max, int slot, float defaultValue = 0f) { float v; GadgetDataFactory.SetRange(values, key, min, max, out v, defaultValue); _data.Update(slot, v); }
    protected int               GetInt          (int slot) { return _data.GetInt(slot); }
    protected float             GetFloat        (int slot) { return _data.GetFloat(slot); }

    /// <summary>
    /// The base count of 8 matches the eight Adds at the top of Update. A subclass that adds slots
    /// must add its own count here.
    /// </summary>
    protected virtual int       GetSlotRequirement() { return 8; }

    /// <summary>
    /// Must run before any Add in Update.
    /// </summary>
    protected void              BeginUpdate() {
        if(_data == null) { int slotRequirement = GetSlotRequirement(); _data = new ObscureData(slotRequirement); } else _data.Clear();
    }

    public virtual void         Update(Dictionary<string, object> values) {
        BeginUpdate();
        // The order of these Adds fixes the slot indices, and subclass slots follow them.
        _slotMinRank       = _data.Add(0);
        _slotDuration      = _data.Add(0);
        _slotCoolDown      = _data.Add(0);
        _slotSharedCooldown= _data.Add(0);
        _slotHealth        = _data.Add(0);
        _slotEveryone      = _data.Add(0);
        _slotAdrenalineBoost = _data.Add(0);
        _slotSpeedMul      = _data.Add(0);

        GadgetDataFactory.Set(values, "pid", out _productID);
        GadgetDataFactory.Set(values, "available", out _available, false);
        ReadIntData(values, "min rank", _slotMinRank, 0);
        GadgetDataFactory.SetEnum(values, "type", out type, GadgetType.Gadget);
        GadgetDataFactory.Set(values, "tag", out tag);
        GadgetDataFactory.SetEnum(values, "mode", out mode, GadgetMode.Latent);
        GadgetDataFactory.SetEnum(values, "quality", out _quality, Constants.CommodityQuality.Bronze);
        GadgetDataFactory.Set(values, "asset name", out assetName);

        ReadFloatData   (values, "cooldown",        _slotCoolDown,          0);
        ReadFloatData   (values, "duration",        _slotDuration,          0);
        ReadIntData     (values, "health",          _slotHealth,            0);
        ReadBoolData    (values, "everyone",        _slotEveryone,          false);
        ReadFloatData   (values, "adrenaline",      _slotAdrenalineBoost,   0);
        ReadFloatData   (values, "speed_mul",       _slotSpeedMul,          1f);
        
        string buffer;
        GadgetDataFactory.Set(values, "areafx", out buffer);
        // A missing key leaves the hash unchanged, which is zero on a new instance. WarmUp treats
        // zero as no bomb.
        if(buffer != null) areaEffectHash = buffer.GetHashCode();

        GadgetDataFactory.Set(values, "bomb", out buffer);
        if(buffer != null) bombHash = buffer.GetHashCode();

        GadgetDataFactory.Set(values, "icon", out _icon);
        GadgetDataFactory.SetEnum(values, "product_type", out _productType, Constants.ProductType.SniperGadget);
        GadgetDataFactory.SetEnum(values, "filter", out filter, GadgetFilter.status);
        ReadIntData(values, "shared cooldown", _slotSharedCooldown, 0);
    }

    /// <summary>
    /// Preloads the asset and, when a bomb is set, its prefab and explosion through the cached
    /// asset store, so they are ready before first use.
    /// </summary>
    public virtual void         WarmUp() {
        GameController ctrl = GameController.instance;

        if(!string.IsNullOrEmpty(assetName))
            _asset = ctrl.GetCachedAsset(assetName);

        // A non-zero hash must be present in Constants.bombs.
        if(bombHash != 0) {
            Constants.BombDef def = Constants.bombs[bombHash];
            ctrl.GetCachedAsset(def.prefabName);
            ctrl.GetCachedAsset(def.explosionName);
        }
    }
}
