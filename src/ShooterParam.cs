/// <summary>
/// Parameter keys 1 to 8: player and bot IDs, then gadget names and gadget counts for slots 0 to 2.
/// </summary>
public static class ShooterParam {

  public const int kPlayerID = 1;
  public const int kBotID = 2;
  public const int kGadgetName0 = 3;
  public const int kGadgetName1 = 4;
  public const int kGadgetName2 = 5;
  public const int kGadgetCount0 = 6;
  public const int kGadgetCount1 = 7;
  public const int kGadgetCount2 = 8;

}
