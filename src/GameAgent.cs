/*
 * Base for networked game objects. It holds a static parameter block, set through SetAgentParam
 * and read by the subclasses' Awake and OnEnable, so it must be in place before an agent is
 * enabled. It also offers shorthands for spawning, despawning and pooled attachments through the
 * GameController singleton. PredictionInfo groups the current, received and predicted vectors with
 * a validity flag.
 */
using UnityEngine;
using System;

using Brameren;

[Serializable]
public class PredictionInfo {
    public Vector3 current;
    public Vector3 received;
    public Vector3 predicted;
    public bool valid;
}

public abstract class GameAgent : Photon.MonoBehaviour {
    /// <summary>
    /// Slot indices into agentParam, where slot kMask holds the flag bits for the other slots;
    /// kLink and kWhence lie beyond kParamCount and serve as flag bits.
    /// </summary>
    public const int kMask = 0;
    public const int kSeed = 1;
    public const int kNetID = 2;
    public const int kDuration = 3;
    public const int kAreaEffectHash = 4;
    public const int kBombHash = 5;
    public const int kPickupType = 6;
    public const int kMultiplier = 7;
    public const int kHealth = 8;
    public const int kParamCount = 9;

    public const int kLink = 13;
    public const int kWhence = 14;

    /// <summary>
    /// The flag word at the head of the agent param block: each flag says that its slot holds a
    /// value (ID is the area effect hash slot).
    /// </summary>
    [Flags]
    public enum Param {
        NetID = 1 << kNetID,
        Duration = 1 << kDuration,
        ID = 1 << kAreaEffectHash
    }

    /// <summary>
    /// Shared by all agents; each overload sets only the fields it takes, so the shorter ones leave
    /// the earlier link and whence in place.
    /// </summary>
    public static unsafe int* agentParam;
    public static GameAgent agentLink;
    public static Vector4 agentWhence;

    protected GameAgent() {
    }

    public static unsafe void SetAgentParam(int* param) {
        agentParam = param;
    }

    public static unsafe void SetAgentParam(int* param, GameAgent link) {
        agentParam = param;
        agentLink = link;
    }

    public static unsafe void SetAgentParam(int* param, GameAgent link, Vector4 whence) {
        agentParam = param;
        agentLink = link;
        agentWhence = whence;
    }

    public GameController gameController {
        get {
            return GameController.instance;
        }
    }

    public GamePlayer gamePlayer {
        get; protected set;
    }

    public GameObject Spawn(string name, Vector3 p, Quaternion r) {
        return gameController.Spawn(name, p, r);
    }

    public GameObject SpawnWithData(string name, Vector3 p, Quaternion r, params object[] data) {
        return gameController.SpawnWithData(name, p, r, data);
    }

    public GameObject SpawnInScene(string name, Vector3 p, Quaternion r, params object[] data) {
        return gameController.SpawnInScene(name, p, r, data);
    }

    public void Despawn(GameObject o) {
        gameController.Despawn(o);
    }

    public void DespawnSelf() {
        gameController.Despawn(this.gameObject);
    }

    public GameObject InstantiateAttachment(UnityEngine.Object asset, Transform t, bool attach) {
        return InstantiateAttachment(asset, t, t.position, t.rotation, attach);
    }

    /// <summary>
    /// Takes the object from the controller's pool; assigning Transform.parent keeps its world
    /// position and rotation.
    /// </summary>
    public GameObject InstantiateAttachment(UnityEngine.Object asset, Transform t, Vector3 p, Quaternion r, bool attach) {
        var o = gameController.InstantiatePooled(asset, p, r);
        if (attach) {
            o.transform.parent = t;
        }

        return o;
    }

    public void DestroyAttachment(GameObject o) {
        gameController.DestroyPooled(o);
    }

    public void DestroyAttachment(GameObject o, float delay) {
        gameController.DestroyPooled(o, delay);
    }

    /// <summary>
    /// Hooks with empty defaults: AreaTrigger calls the trigger ones on its listener, and
    /// Destructible calls OnDestruct on its agent.
    /// </summary>
    public virtual void OnAreaTriggerEnter(GameObject other) {
    }

    public virtual void OnAreaTriggerExit(GameObject other) {
    }

    public virtual void OnDestruct() {
    }

    public virtual Transform GetAITarget() {
        return this.transform;
    }
}
