/// <summary>
/// Capped counter for one spot effect layer. A byte converts to a count of 0 with that byte as max,
/// the value is true while count is below max, and ++ and -- step count in byte arithmetic,
/// wrapping between 0 and 255.
/// </summary>
public struct SpotEffectLayerInfo
{
    public byte count;
    public byte max;

    public static implicit operator SpotEffectLayerInfo(byte n)
    {
        return new SpotEffectLayerInfo() { count = 0, max = n };
    }

    public static implicit operator bool(SpotEffectLayerInfo i)
    {
        return i.count < i.max;
    }

    public static SpotEffectLayerInfo operator ++(SpotEffectLayerInfo i)
    {
        i.count = (byte)(i.count + 1);
        return i;
    }

    public static SpotEffectLayerInfo operator --(SpotEffectLayerInfo i)
    {
        i.count = (byte)(i.count - 1);
        return i;
    }
}
