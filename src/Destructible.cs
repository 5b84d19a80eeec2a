/*
 * Gives an effector a health pool that damage lowers; at zero it fires Destruct on the Scriptable
 * and OnDestruct on the linked agent. Health can be seeded on enable from a non-zero health slot.
 */
using UnityEngine;
using System;

using Brameren;
using Debug = Brameren.Debug;
using Random = UnityEngine.Random;

public class Destructible : Effector {
    public Scriptable scripted;
    public GameAgent agent;
        
    [Range(-1, 40950000)]
     public int health;

    public Destructible() {
    }

    public override bool isAlive {
        get {
            return health != 0;
        }
    }
    
    unsafe protected void OnEnable() {
        if (agentParam != null) {
            if ((*agentParam & (1 << kHealth)) == 0) {
                Debug.LogErrorf("OnEnable: no health param");
            }

            if (agentParam[kHealth] != 0) {
                health = agentParam[kHealth];
            }
        }
    }

    public override void OnTakeDamage(DamageType type, int damage, Vector4 effect) {
        // Health -1 counts as alive but is skipped here, so it never takes damage; negative or
        // over-ceiling damage is raised to 40950000.
        if (health > 0) {
            if (damage < 0 || damage > 40950000) {
                damage = 40950000;
            }

            // Only the script authority can reach 0 and destruct; other clients stop at 1. E.g.
            // health 50 and damage 80 give 0 on the authority and 1 elsewhere.
            health = Mathf.Max(gameController.isScriptAuthority ? 0 : 1, health - damage);
            
            if (health == 0) {
                OnDestruct();
            }
        }
    }

    public override void OnDestruct() {
        if (scripted != null) {
            scripted.ScriptEventOnOwner("Destruct");
        }

        if (agent != null) {
            agent.OnDestruct();
        }
    }
}
