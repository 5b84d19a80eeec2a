/// <summary>
/// Cover point kinds, where Cover is an alias of Normal and both are 0.
/// </summary>
public enum CoverType
{
    Normal,
    Start,
    Gate,
    FinalDestination,
    Cover = Normal
}
