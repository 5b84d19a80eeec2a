/*
 * Interface exposing an implementer's list of paused GameTriggerPauseObject entries.
 */
using UnityEngine;
using System.Collections.Generic;

public interface GameTriggerObject
{
    List<GameTriggerPauseObject> paused { get; }      
}
