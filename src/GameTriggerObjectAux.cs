using System.Collections.Generic;
using UnityEngine;

public static class GameTriggerObjectAux
{
    /// <summary>
    /// Runs the actions for every active object within the radius (given squared) that the trigger
    /// is not pausing, with the trigger as source and the object as target, then pauses that
    /// object for pause seconds; a pause only lapses once its object has left the radius.
    /// </summary>
    public unsafe static void Update(GameTriggerObject trigger, GameObject[] objects, Vector3 position, float sqrRadius, float pause, GameAction[] actions)
    {
        int* trigs = stackalloc int[objects.Length];
        int count = 0;
        for (int i = 0; i < objects.Length; i++)
        {
            GameObject o = objects[i];
            if (o != null && o.activeInHierarchy && (o.transform.position - position).sqrMagnitude <= sqrRadius)
            {
                trigs[count++] = i;
            }
        }

        GameTriggerPauseObject.Update(trigger.paused, objects, trigs, count, pause, Time.deltaTime);

        for (int i = 0; i < count; i++)
        {
            GameObject o = objects[trigs[i]];
            if (GameTriggerPauseObject.Contains(trigger.paused, o))
            {
                continue;
            }

            for (int j = 0; j < actions.Length; j++)
            {
                if (actions[j] != null)
                {
                    actions[j].DoAction(trigger as Object, o);
                }
            }
            trigger.paused.Add(new GameTriggerPauseObject { time = pause, what = o });
        }
    }
}
