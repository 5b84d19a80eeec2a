using System;

/// <summary>
/// Marks an enum field as a set of flags, so the inspector lets several values be ticked at once.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class EnumFlagsAttribute : Attribute
{
}
