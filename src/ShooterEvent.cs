/// <summary>
/// Byte-sized shooter event codes, numbered 0 to 3 in order.
/// </summary>
public enum ShooterEvent : byte {
  DecoyDestroyed,
  HitBySixteen,
  Stunned,
  HitByEight
}
