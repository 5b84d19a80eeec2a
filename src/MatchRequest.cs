/*
 * A serializable match request carrying only a difficulty level.
 */
using System;

[Serializable]
public struct MatchRequest
{
  public int difficultyLevel;
}
