/// <summary>
/// Indicates the primary visual state of the thief.
/// </summary>
public enum ThiefShaderMode
{
    /// <summary>Standard texture with shadows.</summary>
    Base,

    /// <summary>When near traps, the thief has "hot" sensors active.</summary>
    Heat,

    /// <summary>Stunned out or otherwise disabled state.</summary>
    Frozen,

    /// <summary>Whatever the thief's state calls for (same value as Base).</summary>
    Default = Base
}
