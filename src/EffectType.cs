/// <summary>
/// Byte-backed with Heal pinned at zero; values count up to ExhaustStamina at 14.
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
    MoneyExplode,
    ExhaustStamina
}
