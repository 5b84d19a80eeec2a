/// <summary>
/// Byte-backed damage kinds, from None (0) up to Fall (10).
/// </summary>
public enum DamageType : byte
{
    None,
    Bullet,
    HeadShot,
    BagShot,
    Collision,
    Explosion,    
    PoisonDOT,
    DiseaseDOT,
    DOT,
    UndergroundExplosion,
    Fall
}
