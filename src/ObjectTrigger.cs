/*
 * Component that each frame hands its candidate objects, position, squared radius, pause time and
 * actions to GameTriggerObjectAux, and owns the paused-object list it exposes.
 */
using System.Collections.Generic;
using Brameren;
using UnityEngine;

public class ObjectTrigger : MonoBehaviour, GameTriggerObject
{
    public GameObject[] triggerObjects;
    public GameAction[] triggerActions;
    public float triggerRadius = 1f;
    public float triggerPause = 5f;

    public List<GameTriggerPauseObject> paused { get; protected set; }

    protected void Awake()
    {
        paused = new List<GameTriggerPauseObject>();
    }

    protected void Update()
    {
        // The radius is squared before it is passed, so a triggerRadius of 2 arrives as 4.
        GameTriggerObjectAux.Update(this, triggerObjects, transform.position, triggerRadius*triggerRadius, triggerPause, triggerActions);
    }
}
