using UnityEngine;

/// <summary>
/// An int kept in memory only under a random key, so a memory scanner does not find the plain
/// value; reads and writes go through Value and the operators.
/// </summary>
public struct ObscureInt
{
    private static readonly System.Random keys = new System.Random();

    private int _key;
    private int _hidden;

    public ObscureInt(int value)
    {
        // A zero key would leave the value in plain sight, so the key is never zero.
        _key = keys.Next(1, int.MaxValue);
        _hidden = value ^ _key;
    }

    public int Value
    {
        get { return _hidden ^ _key; }
    }

    public static ObscureInt Clamp(ObscureInt value, int min, int max)
    {
        return new ObscureInt(Mathf.Clamp(value.Value, min, max));
    }

    public static ObscureInt FloorToInt(float value)
    {
        return new ObscureInt(Mathf.FloorToInt(value));
    }

    public static implicit operator ObscureInt(int value)
    {
        return new ObscureInt(value);
    }

    public static explicit operator ObscureInt(float value)
    {
        return new ObscureInt((int)value);
    }

    public static explicit operator int(ObscureInt value)
    {
        return value.Value;
    }

    public static ObscureInt operator +(ObscureInt a, ObscureInt b)
    {
        return new ObscureInt(a.Value + b.Value);
    }

    public static ObscureInt operator -(ObscureInt a, ObscureInt b)
    {
        return new ObscureInt(a.Value - b.Value);
    }
}
