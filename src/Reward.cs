/// <summary>
/// A reward: a product ID string and an int amount.
/// </summary>
public struct Reward
{
  public string ProductID;
  public int Amount;
}
