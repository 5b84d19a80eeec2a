/// <summary>
/// Byte-backed with Heal pinned at zero; values count up to MoneyExplode at 13.
/// </summary>
public enum EffectType : byte
{
    Heal = 0,
    HealthBoost,
    AdrenalineBoost,
    StaminaBoost,
    Frozen,
    MiniMeShrink,
    MiniMeGrow,
    BigHeadInflate,
    BigHeadDeflate,
    Potion,
    Button,
    EMP,
    Disguise,
    MoneyExplode
}
