/// <summary>
/// Plain value type holding a clan's ID, name and tag as strings.
/// </summary>
public struct ClanPublicProfile
{             
    public string   ClanID;
    public string   Name;
    public string   Tag;
}
