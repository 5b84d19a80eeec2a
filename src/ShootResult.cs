/// <summary>
/// Shot outcome flags with a damage amount and a damage type.
/// </summary>
public struct ShootResult {
  public bool hit;
  public bool miss;
  public bool trap;
  public bool ammo;
  public int damage;
  public DamageType damageType;
}
