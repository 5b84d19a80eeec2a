/*
 * Base for scene components that perform an action given a source and a target object.
 */
using UnityEngine;

using Brameren;

[System.Serializable]
public abstract class GameAction : MonoBehaviour {
    public          abstract void   DoAction(Object source, Object target);
}
