/// <summary>
/// Public profile fields: IDs, nickname, title, clan, level, rank, customers, elite flag and score.
/// </summary>
public struct PlayerPublicProfile
{
  public int PlayerID;
  public string Nickname;
  public string Title;
  public long MaskID;
  public string ClanName;
  public int Level;
  public int Rank;
  public int Customers;
  public bool IsElite;
  public int Score;
}
