/*
 * Interface exposing an implementer's list of paused GameTriggerPauseThief entries.
 */
using UnityEngine;
using System.Collections.Generic;

public interface GameTriggerThief
{
    List<GameTriggerPauseThief> paused { get; }
}
