/// <summary>
/// Describes one purchasable bag product filled from CSV columns. Strings and the available flag
/// are stored in fields. The eight numeric columns go into an ObscureData store and are read back
/// through the slot ints that Load records, so the numeric getters depend on Load having run. The
/// display name and description are looked up in TextBible with the product ID. CalculateBagStats
/// copies the base values into a Bag, sets its five multipliers to 1 and derives run speed from
/// weight.
/// </summary>
public class UpgradableBag : Constants.Commodity, Constants.ConstantsDef
{
    string _productID;
    bool _available;
    int _minRank;
    string _icon;

    int _slotMinRank;
    int _slotTier;
    int _slotBaseCapacity;
    int _slotBaseToughness;
    int _slotBaseDripRate;
    int _slotBaseWeight;
    int _slotBaseNumMods;
    int _slotMaxNumMods;

    string _prefabName;

    /// <summary>
    /// Sized 8 for the numeric columns: min rank, tier, base capacity, toughness, drip rate,
    /// weight, base num mods and max num mods.
    /// </summary>
    readonly ObscureData _data = new ObscureData(8);


    public override string productID
    {
        get { return _productID; }
    }

    public override bool available
    {
        get { return _available; }
    }

    public override string humanReadableID
    {
        get { return TextBible.instance.GetText("rifles_bags_mods_name_text", _productID); }
    }

    public override Constants.ProductType productType
    {
        get { return Constants.ProductType.Bag; }
    }

    public override Constants.CommodityQuality quality
    {
        get { return Constants.CommodityQuality.Bronze; }
    }

    /// <summary>
    /// Read from the store slot that Load filled from the "min rank" column.
    /// </summary>
    public override int minRank
    {
        get { return _data.GetInt(_slotMinRank); }
    }

    public override string icon
    {
        get { return _icon; }
    }

    public override string description
    {
        get { return TextBible.instance.GetText("rifles_bags_mods_description_text", _productID); }
    }

    public string prefabName
    {
        get { return _prefabName; }
    }

    public byte tier
    {
        get { return (byte)_data.GetInt(_slotTier); }
    }

    public int baseNumMods
    {
        get { return _data.GetInt(_slotBaseNumMods); }
    }

    public int maxNumMods
    {
        get { return _data.GetInt(_slotMaxNumMods); }
    }

    public int baseCapacity
    {
        get { return _data.GetInt(_slotBaseCapacity); }
    }

    public float baseToughness
    {
        get { return _data.GetFloat(_slotBaseToughness); }
    }

    public float baseDripRate
    {
        get { return _data.GetFloat(_slotBaseDripRate); }
    }

    public float baseWeight
    {
        get { return _data.GetFloat(_slotBaseWeight); }
    }

    public void Load(Brameren.ParseCsv csv)
    {
        // The store is cleared before reading, and each numeric column below records a fresh slot
        // from ReadIntSlot or ReadFloatSlot.
        _data.Clear();

        // Called once per column name x; each branch consumes that column's value through Read, a
        // Read*Slot call or Skip.
        csv.ReadAll(x =>
        {
            switch (x)
            {
                // The "disabled" column is not used by this class, so its value is skipped.
                case "disabled": csv.Skip(); break;
                case "pid": csv.Read(ref _productID); break;
                case "available": csv.Read(ref _available); break;
                case "min rank": _slotMinRank = _data.ReadIntSlot(csv); break;
                case "base capacity": _slotBaseCapacity = _data.ReadIntSlot(csv); break;
                case "base toughness": _slotBaseToughness = _data.ReadFloatSlot(csv); break;
                case "base drip rate": _slotBaseDripRate = _data.ReadFloatSlot(csv); break;
                case "base weight": _slotBaseWeight = _data.ReadFloatSlot(csv); break;
                case "base num mods": _slotBaseNumMods = _data.ReadIntSlot(csv); break;
                case "max num mods": _slotMaxNumMods = _data.ReadIntSlot(csv); break;
                case "prefab": csv.Read(ref _prefabName); break;
                case "icon": csv.Read(ref _icon); break;
                case "tier": _slotTier = _data.ReadIntSlot(csv); break;
                // Unknown columns are logged and skipped so that the rest of the row still loads.
                default:
                    Brameren.Debug.LogErrorf("Unknown csv: {0}", x);
                    csv.Skip();
                    break;
            }
        });
    }

    public void CalculateBagStats(ref Bag b)
    {
        b.capacity = baseCapacity;
        b.toughness = baseToughness;
        b.dripRate = baseDripRate;
        b.weight = baseWeight;
        // The multipliers start at 1, which leaves the stats they scale unchanged.
        b.staminaDrainMult = 1.0f;
        b.jumpStaminaDrainMult = 1.0f;
        b.adrenalineGainMult = 1.0f;
        b.adrenalineDrainMult = 1.0f;
        b.gadgetCoolDownMult = 1.0f;

        // Linear interpolation by weight: weight 0 gives defaultMinWeightMult and weight equal to
        // defaultMaxBagWeight gives defaultMaxWeightMult, with no clamping beyond that. For
        // example, with min 1, max 0.5 and max weight 10, a weight of 5 gives 1 + 0.5 × (−0.5) =
        // 0.75.
        b.runSpeedMult = Constants.Thief.defaultMinWeightMult + (baseWeight / Constants.Thief.defaultMaxBagWeight * (Constants.Thief.defaultMaxWeightMult - Constants.Thief.defaultMinWeightMult));
    }
}
