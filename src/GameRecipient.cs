/// <summary>
/// Message recipient groups: All (0), Sniper, AllThieves and OtherThieves.
/// </summary>
public enum GameRecipient
{
    All = 0,
    Sniper,
    AllThieves,
    OtherThieves
}
