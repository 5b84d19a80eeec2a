/*
 * Byte flags marking game or actor properties; GameAndActor, value 3, sets both.
 */
using System;

[Flags]
public enum PropertyTypeFlag : byte
{
  None = 0x00,
  Game = 0x01,
  Actor = 0x02,
  GameAndActor = Game | Actor
  
}
