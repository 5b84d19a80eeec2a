/// <summary>
/// Keeps a bag's ten gameplay stats in slots of one shared ObscureData store instead of in plain
/// fields. The constructor adds one entry per stat to the store and keeps the int it gets back in a
/// readonly field. Each property then reads through GetInt or GetFloat and writes through Update
/// with that int, so every stat read and write goes through the store. Each stat starts with a
/// random value in [0, 1] until a caller such as UpgradableBag.CalculateBagStats sets it. Only
/// capacity uses int access; the other nine stats use float access.
/// </summary>
public class Bag
{
    readonly int slotCapacity;
    readonly int slotToughness;
    readonly int slotDripRate;
    readonly int slotWeight;
    readonly int slotStaminaDrainMult;
    readonly int slotJumpStaminaDrainMult;
    readonly int slotAdrenalineGainMult;
    readonly int slotAdrenalineDrainMult;
    readonly int slotGadgetCoolDownMult;
    readonly int slotRunSpeedMult;

    /// <summary>
    /// Created with 10, one for each Add call in the constructor.
    /// </summary>
    readonly ObscureData _data = new ObscureData(10);

    public Bag()
    {
        // The order of these Add calls decides which int each stat gets; the properties only ever
        // use the stored int, so the order can change freely.
        slotCapacity = _data.Add(UnityEngine.Random.value);
        slotToughness = _data.Add(UnityEngine.Random.value);
        slotDripRate = _data.Add(UnityEngine.Random.value);
        slotWeight = _data.Add(UnityEngine.Random.value);
        slotStaminaDrainMult = _data.Add(UnityEngine.Random.value);
        slotJumpStaminaDrainMult = _data.Add(UnityEngine.Random.value);
        slotAdrenalineGainMult = _data.Add(UnityEngine.Random.value);
        slotAdrenalineDrainMult = _data.Add(UnityEngine.Random.value);
        slotGadgetCoolDownMult = _data.Add(UnityEngine.Random.value);
        slotRunSpeedMult = _data.Add(UnityEngine.Random.value);
    }

    public int capacity
    {
        get { return _data.GetInt(slotCapacity); }
        set { _data.Update(slotCapacity, value); }
    }

    public float toughness
    {
        get { return _data.GetFloat(slotToughness); }
        set { _data.Update(slotToughness, value); }
    }

    public float dripRate
    {
        get { return _data.GetFloat(slotDripRate); }
        set { _data.Update(slotDripRate, value); }
    }

    public float weight
    {
        get { return _data.GetFloat(slotWeight); }
        set { _data.Update(slotWeight, value); }
    }

    public float staminaDrainMult
    {
        get { return _data.GetFloat(slotStaminaDrainMult); }
        set { _data.Update(slotStaminaDrainMult, value); }
    }

    public float jumpStaminaDrainMult
    {
        get { return _data.GetFloat(slotJumpStaminaDrainMult); }
        set { _data.Update(slotJumpStaminaDrainMult, value); }
    }

    public float adrenalineGainMult
    {
        get { return _data.GetFloat(slotAdrenalineGainMult); }
        set { _data.Update(slotAdrenalineGainMult, value); }
    }

    public float adrenalineDrainMult
    {
        get { return _data.GetFloat(slotAdrenalineDrainMult); }
        set { _data.Update(slotAdrenalineDrainMult, value); }
    }

    public float gadgetCoolDownMult
    {
        get { return _data.GetFloat(slotGadgetCoolDownMult); }
        set { _data.Update(slotGadgetCoolDownMult, value); }
    }

    public float runSpeedMult
    {
        get { return _data.GetFloat(slotRunSpeedMult); }
        set { _data.Update(slotRunSpeedMult, value); }
    }
}
