/*
 * Byte flags Sixteen, Stunned and Eight take bits 0, 1 and 2.
 */
using System;

[Flags]
public enum ShooterConditionFlags : byte {
  None = 0,
  Sixteen = 1,
  Stunned = 2,
  Eight = 4
}
