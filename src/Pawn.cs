/*
 * Networked effector with health, transform replication and client-side hit prediction. The owning
 * client writes position, rotation, angle and speed in OnPhotonSerializeView. Other clients read
 * these, and LateUpdate eases the transform toward a point moved forward along the received
 * rotation at the received speed. All damage goes through rpcOnTakeDamage on every client. With
 * hit prediction the first broadcast carries cookie -1. The owner then checks the hit and
 * rebroadcasts the resolved health with cookie 0, and health changes only on that second
 * broadcast.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using Brameren;
using Random = UnityEngine.Random;

public class Pawn : Effector {
    public const int kInvalidPawnID = 0;

    protected const bool visualizePrediction = false;

    /// <summary>
    /// Holds each pawn from Awake until OnDestroy.
    /// </summary>
    public static readonly HashSet<Pawn> all = new HashSet<Pawn>();

    internal PawnFlags pawnFlags;

    [Range(-1, 40950000)]
    public int health;
    [Range(-1, 40950000)]
    public int maxHealth;

    [Tooltip("Transform that will be replicated over the network")]
    public Transform replicated;
    [Tooltip("This scriptable will have OnHealthChange invoked when the pawn takes damage")]
    public Scriptable scripted;
    public int deathAnimCount;
    [Tooltip("Replicate quaternion rotation, otherwise only Y axis")]
    public bool replicateFullRotation;
    [Tooltip("Physics simulate on owning client and replicate transform")]
    public bool replicatePhysics;

    /// <summary>
    /// Taken from the replicated transform, which may differ from this object.
    /// </summary>
    internal new Rigidbody rigidbody;

    /// <summary>
    /// Game timer at the last serialize call; once it is over one second old, Update halves speed
    /// each frame on non-owners.
    /// </summary>
    internal float lastReplicationTime;
    internal Vector3 position;
    internal Quaternion rotation;
    internal Fixed16 angle;
    internal Fixed16 speed;
    internal bool integrate;

    public float hitPredictionFuzz = 0.5f;
    public bool useHitPrediction = true;

    protected bool debugHitPrediction;
    protected PredictionInfo posInfo;
    protected PredictionInfo hitInfo;

    public Pawn() {
    }

    public int pawnID {
        get {
            return photonView.viewID;
        }
    }

    public virtual bool inGame {
        get {
            return (pawnFlags & PawnFlags.Stasis) == 0 && isAlive;
        }
    }

    public override bool isAlive {
        get {
            return health != 0;
        }
    }

    public bool isLocal {
        get {
            return photonView.isMine;
        }
    }

    /// <summary>
    /// A flagged, non-zero health slot sets both health and maxHealth; otherwise the inspector
    /// values stay.
    /// </summary>
    unsafe protected void Awake() {
        if (agentParam != null) {
            if ((*agentParam & (1 << kHealth)) != 0 &&
                (agentParam[kHealth] != 0)) {

                health = agentParam[kHealth];
                maxHealth = health;
            }
        }

        if (replicated == null) {
            replicated = transform;
        }

        rigidbody = replicated.GetComponent<Rigidbody>();
        if (replicatePhysics && rigidbody != null) {
            // Only the owner simulates; other clients keep the body kinematic and follow
            // replicated data, and Update reapplies this every frame.
            rigidbody.isKinematic = !photonView.isMine;
        }

        all.Add(this);
    }

    protected void OnDestroy() {
        all.Remove(this);
    }

    protected virtual void OnPhotonSerializeView(PhotonStream s, PhotonMessageInfo i) {
        if (!this || !replicated) {
            return;
        }
        
        lastReplicationTime = gameController.gameTimer;

        if (inGame) {
            if (s.isWriting) {
                var p = replicated.position;
                s.Serialize(ref p);

                if (!replicateFullRotation) {
                    float yaw;
                    Vector3 vec;
                    replicated.rotation.ToAngleAxis(out yaw, out vec);
                    // ToAngleAxis gives a non-negative angle, so the sign of the axis's Y is
                    // folded into the yaw; 90 degrees about -Y is sent as -90 and rebuilt below as
                    // 90 about -Y. Tilt off the Y axis is not sent.
                    yaw *= Mathf.Sign(vec.y);
                    s.Serialize(ref yaw);
                } else {
                    var r = replicated.rotation;
                    s.Serialize(ref r);
                }

                // Reader and writer must serialize the same fields in the same order.
                s.Serialize(ref angle.bits);
                s.Serialize(ref speed.bits);
            } else {
                s.Serialize(ref position);
                
                if (!replicateFullRotation) {
                    float yaw = 0;
                    s.Serialize(ref yaw);
                    rotation = Quaternion.AngleAxis(Mathf.Abs(yaw), new Vector3(0, Mathf.Sign(yaw), 0));
                } else {
                    s.Serialize(ref rotation);
                }

                s.Serialize(ref angle.bits);
                s.Serialize(ref speed.bits);

                // Remote pawns start extrapolating only after their first update arrives.
                integrate = true;
            }
        }
    }

    protected void Update() {
        if (replicatePhysics && rigidbody && photonView) {
            rigidbody.isKinematic = !photonView.isMine;
        }

        if (isLocal) {
            if (replicated) {
                position = replicated.position;
                rotation = replicated.rotation;
            }
        } else if (gameController.gameTimer - lastReplicationTime > 1.0f) {
            // @Note: fail safe so that a pawn cannot hang in the air forever
            speed *= 0.5f;
        }
    }

    protected void LateUpdate() {
        if (integrate && inGame) {
            IntegratePredictedPosition(ref position, rotation, speed);
        }
    }

    /// <summary>
    /// Each frame the rotation turns toward the received one by dt*5, the predicted point advances
    /// by speed*dt along it, and the visible position closes dt*5 of its gap to that point; at 60
    /// fps that is about 8%.
    /// </summary>
    protected void IntegratePredictedPosition(ref Vector3 p, Quaternion r, float speed) {
        var dt = Time.deltaTime;

        r = Quaternion.Lerp(replicated.rotation, r, dt * 5.00f);
        p = p + r * Vector3.forward * (speed * dt);

        replicated.position = Vector3.Lerp(replicated.position, p, dt * 5.00f);
        replicated.rotation = r;
    }

    /// <summary>
    /// The start point cancels out, so this is |speed| times the time since the hit's timestamp in
    /// whence.w; e.g. speed 4 over 0.2 s gives 0.8, above the default fuzz 0.5.
    /// </summary>
    protected float PredictHitDistance(Vector4 whence, float speed, float gameTimer) {
        var p = ((Vector3)whence) + replicated.forward * (speed * (gameTimer - whence.w));
        return Vector3.Distance(p, (Vector3)whence);
    }

    protected virtual int AdjustDamage(DamageType type, int damage, Vector4 effect, float lapse) {
        return damage;
    }

    protected virtual void OnHealthChange(DamageType type, int damage, Vector4 effect, int newHealth, short anim, short cookie) {
        if (scripted != null) {
            // A cookie below zero marks the unresolved broadcast; only a resolved change reaches
            // the script, and only on the owner.
            bool resolved = cookie < 0;
            if (!resolved) {
                if (isLocal) {
                    scripted.ScriptEventIntOnOwner("OnHealthChange", newHealth);
                }
            }
        }
    }

    [PunRPC]
    protected void rpcOnTakeDamage(Vector4 whence, byte type, short xdamage, Vector4 effect, short xnewHealth, byte anim, short cookie) {
        if (!this || !inGame) {
            return;
        }

        var lapse = 0.0f;

        var damage = Health16.Decode(xdamage);
        var newHealth = Health16.Decode(xnewHealth);

        var resolved = cookie < 0;
        if (resolved) {
            var gameTimer = gameController.gameTimer;
            var adjusted = AdjustDamage((DamageType)type, damage, effect, gameTimer - whence.w);
            
            // Health outside 0..40950000, e.g. -1, keeps the newHealth the sender sent.
            if (health >= 0 && health <= 40950000) {
                newHealth = health - adjusted < 0 ? 0 : health - adjusted;
            }

            if (isLocal) {
                // If the pawn has moved farther than hitPredictionFuzz since the hit, the owner
                // treats it as a miss: health is kept, damage is zeroed and anim is 255.
                if ((lapse = PredictHitDistance(whence, speed, gameTimer)) > hitPredictionFuzz) {
                    newHealth = health;
                    xdamage = 0;
                    damage = 0;
                    anim = 255;
                }

                cookie = ResolveDamage(whence, type, xdamage, effect, Health16.Encode(newHealth), anim, 0);
            }
        }

        if (!resolved || !isLocal) {
            OnHealthChange((DamageType)type, damage, effect, newHealth, anim, cookie);
        }

        // Only the resolved broadcast changes health, and Fall damage never changes it here.
        if (!resolved && type != (byte)DamageType.Fall) {
            health = newHealth;
        }
    }

    protected virtual short ResolveDamage(Vector4 whence, byte type, short damage, Vector4 effect, short newHealth, byte anim, short cookie) {
        photonView.RPC("rpcOnTakeDamage", PhotonTargets.All, whence, type, damage, effect, newHealth, anim, cookie);
        return cookie;
    }

    public override void OnTakeDamage(DamageType type, int damage, Vector4 effect) {
        var whence = replicated.position;
        var w = new Vector4(whence.x, whence.y, whence.z, gameController.gameTimer);
        var newHealth = health;
        // -1 asks the owner to resolve the hit; with prediction off, the sender computes newHealth
        // itself and sends cookie 0, which every client applies directly.
        short cookie = -1;

        var anim = (byte)Random.Range(0, deathAnimCount);
        
        if (damage < 0 || damage > 40950000) {
            damage = 40950000;
        }

        if (!useHitPrediction) {
            if (health >= 0 && health <= 40950000) {
                newHealth = health - damage < 0 ? 0 : health - damage;
            }
            cookie = 0;
        }

        if (inGame) {
            photonView.RPC("rpcOnTakeDamage", PhotonTargets.All, w, (byte)type, Health16.Encode(damage), effect, Health16.Encode(newHealth), anim, cookie);
        }
    }

    protected virtual GameObject ShowFx(EffectType type) {
        return null;
    }

    [PunRPC]
    protected void rpcOnHeal(short xamount, bool boost) {
        if (!this || !inGame) {
            return;
        }

        // Each client adds the heal without owner resolution, capped at 40950000 but not at
        // maxHealth.
        health = Mathf.Min(health + Health16.Decode(xamount), 40950000);
        ShowFx(!boost ? EffectType.Heal : EffectType.HealthBoost);
    }

    public void OnHeal(int amount, bool boost) {
        if (inGame) {
            photonView.RPC("rpcOnHeal", PhotonTargets.All, Health16.Encode(amount), boost);
        }
    }
}
