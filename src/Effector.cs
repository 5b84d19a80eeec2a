/*
 * Models damageable objects as a tree of effectors: the root receives area effects, and child
 * effectors pass collisions and damage up to their parent. The extension methods map a collider or
 * object to the root effector's GameObject. Area effect enter and exit are sent only from a root
 * on the script authority. They go as an RPC to all clients when a PhotonView exists and are
 * applied locally otherwise. On receipt, only the client that owns the view acts.
 * OnAreaEffectEnter turns a definition into damage scaled by distance.
 */
using UnityEngine;

using Brameren;
using Debug = Brameren.Debug;

public static class EffectorAux {
    /// <summary>
    /// Prefers the attached Rigidbody's object to the collider's own, then climbs to the root
    /// effector if that object has an Effector; otherwise it returns that object.
    /// </summary>
    public static GameObject GetRootEffector(this Collider c) {
        var o = c.gameObject;

        Rigidbody r;
        if ((r = c.attachedRigidbody) != null) {
            o = r.gameObject;
        }

        Effector e;
        if ((e = o.GetComponent<Effector>()) != null) {
            o = e.rootEffector.gameObject;
        }

        return o;
    }

    public static T GetRootEffector<T>(this Collider c) where T : Effector {
        var o = GetRootEffector(c);
        return o != null ? o.GetComponent<T>() : null;
    }

    /// <summary>
    /// Searches the object and then its ancestors for the nearest Effector and returns its root's
    /// object, or null if none is found.
    /// </summary>
    public static GameObject GetRootEffector(this GameObject g) {
        var e = g.GetComponent<Effector>();
        if (e == null) {
            var t = g.transform;
            do {
                t = t.parent;
                if (t != null) {
                    e = t.gameObject.GetComponent<Effector>();
                }
            } while (t != null && e == null);
        }

        if (e != null) {
            return e.rootEffector.gameObject;
        }

        return null;
    }
}

public class Effector : GameAgent {
    public Effector parentEffector;

    public Effector() {
    }

    public virtual bool isAlive {
        get {
            // A base effector is alive only through its parent, so one without a parent is never
            // alive; Destructible and Pawn override this with their own health.
            return parentEffector != null && parentEffector.isAlive;
        }
    }

    public virtual bool canTriggerAreas(GameAgent listener) {
        return true;
    }

    public virtual bool isUnderground {
        get {
            return false;
        }
    }

    public virtual Vector3 centerOfMassApprox {
        get {
            return transform.position;
        }
    }

    public Effector rootEffector {
        get {
            return parentEffector != null ? parentEffector.rootEffector : this;
        }
    }

    public bool InvokeAreaEffectEnterOnOwner(AreaEffect e) {
        if (parentEffector != null) {
            Debug.LogErrorf(this, LogMode.RVerbose, "InvokeAreaEffectEnterOnOwner: send attempted to non-root effector");
            return false;
        }

        if (!gameController) {
            return false;
        }

        if (!gameController.isScriptAuthority) {
            Debug.LogErrorf(this, LogMode.RVerbose, "InvokeAreaEffectEnterOnOwner: send attempted from non-authoritative client");
            return false;
        }

        var pos = e.transform.position;

        // Over the network the effect travels as its hash and each receiver looks up the
        // definition; true is returned once sent, whether or not the effect then applies.
        if (photonView != null) {
            photonView.RPC("rpcOnAreaEffectEnter", PhotonTargets.All, e.hash, pos, e.multiplier);
        } else {
            OnAreaEffectEnter(e.def, pos, e.multiplier);
        }
        
        return true;
    }

    public bool InvokeAreaEffectExitOnOwner(AreaEffect e) {
        if (parentEffector != null) {
            Debug.LogErrorf(this, LogMode.RVerbose, "InvokeAreaEffectExitOnOwner: send attempted to non-root effector");
            return false;
        }

        if (!gameController) {
            return false;
        }

        if (!gameController.isScriptAuthority) {
            Debug.LogErrorf(this, LogMode.RVerbose, "InvokeAreaEffectExitOnOwner: send attempted from non-authoritative client");
            return false;
        }

        if (photonView != null) {
            photonView.RPC("rpcOnAreaEffectExit", PhotonTargets.All, e.hash);
        } else {
            OnAreaEffectExit(e.def);
        }
        
        return true;
    }

    [PunRPC]
    protected void rpcOnAreaEffectEnter(int hash, Vector3 p, byte mul) {
        if (this && photonView && photonView.isMine) {
            OnAreaEffectEnter(Constants.areaEffects[hash], p, mul);
        }
    }

    [PunRPC]
    protected void rpcOnAreaEffectExit(int hash) {
        if (this && photonView && photonView.isMine) {
            OnAreaEffectExit(Constants.areaEffects[hash]);
        }
    }

    public virtual bool OnAreaEffectEnter(Constants.AreaEffectDef def, Vector3 p, int mul) {
        if ((!isUnderground && def.damageType == DamageType.Explosion) || 
            (isUnderground && def.damageType == DamageType.UndergroundExplosion)) {

            // The effect scales linearly with distance beyond the inner radius (at least 0.1):
            // damage 100, mul 2, inner 1, effect radius 5, attenuation 0.25, distance 3 give
            // percent 0.5, so the damage is Lerp(200, 50, 0.5) = 125.
            var damage = (float)def.damage * mul;

            if (def.distanceAttenuation > 0) {
                var dist = (p - centerOfMassApprox).magnitude;
                var radius = Mathf.Max(0.1f, def.innerRadius);
                if (dist > radius && def.effectRadius > radius) {
                    var percent = Mathf.Clamp01((dist - radius) / (def.effectRadius - radius));
                    damage = Mathf.Lerp(damage, damage * def.distanceAttenuation, percent);
                }
            }

            // Damage is floored, and the effect vector carries the source position with the effect
            // radius in w.
            OnTakeDamage(def.damageType, Mathf.FloorToInt(damage), new Vector4(p.x, p.y, p.z, def.effectRadius));
            return true;
        }

        return false;
    }

    public virtual bool OnAreaEffectExit(Constants.AreaEffectDef def) {
        return false;
    }

    public virtual void OnCollisionEffect(Collision c) {
        // A child forwards to its parent until it reaches an effector that overrides the handler.
        if (parentEffector != null) {
            parentEffector.OnCollisionEffect(c);
        }
    }

    public virtual void OnTakeDamage(DamageType type, int damage, Vector4 effect) {
        if (parentEffector != null) {
            parentEffector.OnTakeDamage(type, damage, effect);
        }
    }
}
