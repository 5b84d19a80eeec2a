/*
 * Detects root effectors that enter and leave a sphere and, on the script-authority client,
 * applies an area effect to them and notifies a listener. OnEnable sizes the collider and
 * visualizer from the AreaEffect's definition. When there is no collider but there is a cascade
 * mask, it runs one sphere test at once. OnTriggerEnter and OnTriggerExit keep a count in refs of
 * the overlapping colliders per object, so an object with several colliders enters once and exits
 * only when its last collider leaves. OnDisable reports an exit for each tracked object and resets
 * the counts.
 */
using UnityEngine;
using System.Collections.Generic;

using Brameren;
using Debug = Brameren.Debug;

/// <summary>
/// Inclusive lets the owner set off the trigger; Exclusive skips the owner's object in the enter,
/// exit and sphere-test checks.
/// </summary>
public enum AreaTriggerMode {
    Inclusive,
    Exclusive
}

public partial class AreaTrigger : GameAgent {
    public static GameObject forceTrigger;

    [Tooltip("Any Effector that owns this trigger will be ignored even if touching the trigger (optional)")]
    public Effector owner;
    [Tooltip("Optionally exempt the owner from triggering this trigger")]
    public AreaTriggerMode mode;
    [Tooltip("The maximum trigger count before triggers get ignored")]
    public int triggerLimit = 1;
    [Tooltip("Any AreaEffect that is applied when touching this trigger (optional)")]
    public AreaEffect areaEffect;
    [Tooltip("Any layers that this AreaEffect should cascade to, e.g. mines cascading explosion damage when triggered")]
    public LayerMask cascadeMask;
    [Tooltip("Any collider that will trigger this trigger when touched, without a collider the trigger will only test once on activation (optional)")]
    public SphereCollider collider;
    [Tooltip("Any transform that is a visualizer for the trigger radius (optional)")]
    public Transform visualizer;
    [Tooltip("Any GameAgent object to invoke when triggered")]
    public GameAgent listener;

    /// <summary>
    /// Counts the entries acted on by OnTriggerEnter since the last disable; once it equals
    /// triggerLimit, isExhausted blocks further entries, so with the default limit 1 only the first
    /// qualifying object is affected.
    /// </summary>
    internal int triggerCount;
    internal Constants.AreaEffectDef def;
    /// <summary>
    /// Maps each root object to the number of its colliders now overlapping; an entry lives from
    /// the first enter to the last exit.
    /// </summary>
    internal Dictionary<GameObject, int> refs;

    public bool isExhausted {
        get {
            return triggerCount == triggerLimit;
        }
    }

    protected void Awake() {
        refs = new Dictionary<GameObject, int>(16);
    }

    unsafe protected void OnEnable() {
        if (agentParam == null) {
            Debug.LogError("OnEnable: no agent param");
        }

        // kLink is a flag bit only; when agentLink is set it becomes the owner, and the cast
        // throws if it is not an Effector.
        if ((*agentParam & (1 << kLink)) == 0) {
            Debug.LogErrorf("OnEnable: no link param");
        }

        if (agentLink != null) {
            owner = (Effector)agentLink;
        }

        if (areaEffect != null) {
            def = Constants.areaEffects[areaEffect.hash];

            if (collider != null) {
                collider.radius = def.triggerRadius;
            }

            if (visualizer != null) {
                // X and Z scale follow the effect radius, not the trigger radius given to the
                // collider; Y stays 1.
                visualizer.localScale = new Vector3(def.effectRadius * 0.21667f, 1, def.effectRadius * 0.21667f);
            }

            // Without a collider no trigger callbacks arrive, so a cascading trigger tests its
            // sphere once here, and only on the script authority.
            if (!collider && cascadeMask != 0 && gameController.isScriptAuthority) {
                SphereTest(null);
            }
        }
    }

    /// <summary>
    /// Handles one candidate from a sphere test. It skips the owner in Exclusive mode and goes on
    /// only when cache.Add returns true. It applies the effect only to a living effector whose
    /// underground state matches whether the damage type is UndergroundExplosion. The instigator
    /// must also pass canTriggerAreas, but other objects need not. entered ends up holding the last
    /// object the effect was applied to.
    /// </summary>
    void SphereTest1(GameObject x, GameObject instigator, ref GameObject entered, ref HashCache cache) {
        if (x) {
            if (owner == null || mode == AreaTriggerMode.Inclusive || x != owner.gameObject) {
                if (cache.Add(x)) {
                    var o = x.GetComponent<Effector>();
                    if (o != null && o.isAlive) {
                        if ((x != instigator) || o.canTriggerAreas(listener)) {
                            if (o.isUnderground == (def.damageType == DamageType.UndergroundExplosion)) {
                                if (o.InvokeAreaEffectEnterOnOwner(areaEffect)) {
                                    entered = x.gameObject;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    protected void OnDisable() {
        if (gameController && gameController.isScriptAuthority && listener) {
            // Each object still overlapping gets an exit notice before the counts are cleared;
            // keys whose objects were destroyed fail the n.Key test and are skipped.
            var e = refs.GetEnumerator();
            while (e.MoveNext()) {
                var n = e.Current;
                if (n.Key) {
                    listener.OnAreaTriggerExit(e.Current.Key);
                }
            }
        }

        refs.Clear();
        triggerCount = 0;
    }

    protected void OnTriggerEnter(Collider c) {
        var o = c.GetRootEffector();
        if (o != null && !o.isStatic) {
            if (owner == null || mode == AreaTriggerMode.Inclusive || o != owner.gameObject) {
                var e = o.GetComponent<Effector>();

                int count;
                // Only an object's first overlapping collider (no entry, or count 0) can start an
                // entry; its later colliders only raise the count.
                if (!refs.TryGetValue(o, out count) || count == 0) {
                    if (gameController.isScriptAuthority && !isExhausted) {
                        // Without an area effect or cascade mask, the touching object is the only
                        // target; otherwise the sphere test runs with it as the instigator.
                        if (areaEffect == null || cascadeMask == 0) {
                            if (e != null && e.isAlive && e.canTriggerAreas(listener)) {
                                // With no definition only above-ground objects qualify; with one,
                                // the object must be underground exactly when the damage type is
                                // UndergroundExplosion.
                                if (((def == null) && !e.isUnderground) || ((def != null) && (e.isUnderground == (def.damageType == DamageType.UndergroundExplosion)))) {
                                    if (areaEffect == null || e.InvokeAreaEffectEnterOnOwner(areaEffect)) {
                                        triggerCount += 1;
                                        if (listener != null) {
                                            listener.OnAreaTriggerEnter(o);
                                        }
                                    }
                                }
                            }
                        } else {
                            SphereTest(o);
                        }
                    }
                }

                // The count rises even when no entry was acted on (not authority, exhausted,
                // dead), so exits still pair up. Objects that fail the underground match are never
                // counted, and their later exit is ignored.
                if (e == null || ((def == null) && !e.isUnderground) || ((def != null) && (e.isUnderground == (def.damageType == DamageType.UndergroundExplosion)))) {
                    refs[o] = count + 1;
                }
            }
        }
    }

    protected void OnTriggerExit(Collider c) {
        var o = c.GetRootEffector();
        if (o != null && !o.isStatic) {
            if (owner == null || mode == AreaTriggerMode.Inclusive || o != owner.gameObject) {
                int count;
                if (refs.TryGetValue(o, out count)) {
                    // Only the last leaving collider (count 1) removes the entry and sends the
                    // exit; earlier ones just decrement, e.g. 2 becomes 1.
                    if (count > 1) {
                        refs[o] = count - 1;
                    } else {
                        refs.Remove(o);
                        if (count <= 1 && gameController.isScriptAuthority) {
                            Effector e;
                            if ((e = o.GetComponent<Effector>()) != null) {
                                if (areaEffect == null || e.InvokeAreaEffectExitOnOwner(areaEffect)) {
                                    if (listener != null) {
                                        listener.OnAreaTriggerExit(o);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
