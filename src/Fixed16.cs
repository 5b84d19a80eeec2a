using UnityEngine;

/// <summary>
/// A signed 16-bit fixed-point number with 6 fraction bits (steps of 1/64, range about -512 to
/// 512), sent over the network as its raw bits.
/// </summary>
public struct Fixed16
{
    private const float kScale = 64f;

    public short bits;

    public static Fixed16 FromBits(short bits)
    {
        return new Fixed16 { bits = bits };
    }

    public static implicit operator Fixed16(float value)
    {
        return new Fixed16 { bits = (short)Mathf.Clamp(Mathf.RoundToInt(value * kScale), short.MinValue, short.MaxValue) };
    }

    public static implicit operator float(Fixed16 value)
    {
        return value.bits / kScale;
    }

    public static Fixed16 operator *(Fixed16 a, Fixed16 b)
    {
        return (Fixed16)((float)a * (float)b);
    }

    public static Fixed16 operator *(Fixed16 a, float b)
    {
        return (Fixed16)((float)a * b);
    }
}
