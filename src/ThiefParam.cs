/// <summary>
/// Parameter keys 1 to 15 for thief values, ending with gadget names and counts for slots 0 to 2;
/// the values overlap ShooterParam, where 1 is also kPlayerID but 3 is a gadget name.
/// </summary>
public static class ThiefParam {

  public const int kPlayerID = 1;
  public const int kMaskProductID = 2;
  public const int kAvatarProductID = 3;
  public const int kHealth = 4;
  public const int kBagProductID = 5;
  public const int kMoneyLeakRate = 6;
  public const int kStolenMoney = 7;
  public const int kCustomers = 8;
  public const int kStamina = 9;
  public const int kGadgetName0 = 10;
  public const int kGadgetName1 = 11;
  public const int kGadgetName2 = 12;
  public const int kGadgetCount0 = 13;
  public const int kGadgetCount1 = 14;
  public const int kGadgetCount2 = 15;


}
