/*
 * A serializable match reply: ID, level name, log, personas, and valid and again flags.
 */
using System;

[Serializable]
public struct MatchResponse
{
  public string matchID;
  public string levelName;
  public string log;
  public MatchPersona[] personas;
  public bool valid;
  public bool again;
}
