/// <summary>
/// Two trigger modes for an area: Exclusive is 0 and Inclusive is 1.
/// </summary>
public enum AreaTriggerMode
{
    Exclusive,
    Inclusive,
}
