/// <summary>
/// Plain data holder for one clan's summary fields, with no behavior.
/// </summary>
public class CachedClan
{
	public string clanID;
	public int numMembers;
	public string name;
	public string leader;
	public string description;
	public int minLevel;
	public string tag;
	public long creationDate;
}
