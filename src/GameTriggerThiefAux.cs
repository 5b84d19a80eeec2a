using System.Collections.Generic;
using UnityEngine;

public static class GameTriggerThiefAux
{
    /// <summary>
    /// Runs the actions for every thief in the game within the radius (given squared) that the
    /// trigger is not pausing, with the trigger as source and the thief as target, then pauses
    /// that thief for pause seconds.
    /// </summary>
    public static void Update(GameTriggerThief trigger, List<Thief> thieves, Vector3 position, float sqrRadius, float pause, GameAction[] actions)
    {
        GameTriggerPauseThief.Update(trigger.paused, Time.deltaTime);

        for (int i = 0, n = thieves.Count; i < n; i++)
        {
            Thief thief = thieves[i];
            if (thief == null || !thief.inGame || (thief.transform.position - position).sqrMagnitude > sqrRadius)
            {
                continue;
            }
            if (GameTriggerPauseThief.Contains(trigger.paused, thief))
            {
                continue;
            }

            for (int j = 0; j < actions.Length; j++)
            {
                if (actions[j] != null)
                {
                    actions[j].DoAction(trigger as Object, thief);
                }
            }
            trigger.paused.Add(new GameTriggerPauseThief { time = pause, what = thief });
        }
    }
}
