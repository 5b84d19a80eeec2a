/*
 * Keeps a trigger's list of paused objects, each with a countdown. Update ticks the countdowns
 * down and removes an expired entry only when its object is not among the pawns picked out by
 * trigs[0..count). Contains tests whether an object is in the list.
 */
using System.Collections.Generic;
using Brameren;
using UnityEngine;

public struct GameTriggerPauseObject
{
    public float time;
    public Object what;

    public unsafe static void Update(List<GameTriggerPauseObject> list, GameObject[] pawns, int* trigs, int count, float pause, float dt)
    {
        // Iterates backwards so RemoveAt never shifts an entry that has not been visited yet.
        for (int i=list.Count-1; i>=0; i--)
        {
            GameTriggerPauseObject test = list[i];
            // Entries are struct copies, so a countdown that is still running must be written
            // back. An expired entry whose object is still among the triggered pawns stays in the
            // list, and its time keeps sinking below zero.
            if ((test.time-=dt) > 0f)
            {
                list[i] = test;
                continue;
            }

            bool includeObject = false;
            for (int j=0; j<count; j++)
                if (pawns[trigs[j]]==test.what)
                {
                    includeObject = true;
                    break;
                }

            if (!includeObject)
                list.RemoveAt(i);
        }
    }

    public static bool Contains(List<GameTriggerPauseObject> list, Object what)
    {
        for (int i=0, n=list.Count; i<n; i++)
            if (list[i].what == what)
                return true;
        return false;
    }
}
