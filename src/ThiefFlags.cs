/*
 * Thief state as int bit flags; TauntNoCover, at bit 30, is the highest, which leaves the sign bit
 * free.
 */
using System;

[Flags]
public enum ThiefFlags {
  None      = 0,
  Crouch    = 1 << 0,
  Panic     = 1 << 1,
  TauntLft  = 1 << 2,
  Slide     = 1 << 3,
  TauntRgt  = 1 << 4,
  Exhausted = 1 << 5,
  HideLowerBody = 1 << 6,
  HideUpperBody = 1 << 7,
  HideAttachments = 1 << 8,
  Work = 1 << 9,
  /// <summary>
  /// Bits 10 and 11 have no member.
  /// </summary>
  Frozen = 1 << 12,
  Poisoned = 1 << 13,
  Diseased = 1 << 14,
  Caltrops = 1 << 15,
  EnteringGroundhog = 1 << 16,
  UsingGroundhog = 1 << 17,
  ExitingGroundhog = 1 << 18,
  HandsUp = 1 << 19,
  Boogie = 1 << 20,
  TrapImmune = 1 << 21,
  TipToe = 1 << 22,
  PrepDisguise = 1 << 23,
  PrepPotion = 1 << 24,
  PrepButton = 1 << 25,
  PrepThrowLeft = 1 << 26,
  PrepThrowRight = 1 << 27,
  Injured = 1 << 28,
  Bombed  = 1 << 29,
  TauntNoCover = 1 << 30,
  /// <summary>
  /// Covers bits 23 to 27; a nonzero AND with it means some Prep flag is set.
  /// </summary>
  PrepAnyGadget = PrepDisguise | PrepPotion | PrepButton | PrepThrowLeft | PrepThrowRight
}
