/*
 * Bit flags for pawns; Stasis, at bit 0, is the only one defined.
 */
using System;

[Flags]
public enum PawnFlags {
  Stasis = 1 << 0
}
