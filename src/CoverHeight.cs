/// <summary>
/// Cover height levels, ordered None, Medium and High, with values 0 to 2.
/// </summary>
public enum CoverHeight
{
    None,
    Medium,
    High
}
