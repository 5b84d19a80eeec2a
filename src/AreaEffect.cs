/*
 * Configures an area-effect agent from the static agent parameter block when it is enabled, and
 * records the starting timers for one application of such an effect. AreaEffect reads the hash and
 * multiplier slots and resolves the hash to a definition in Constants.areaEffects. It then
 * publishes that definition's radius and duration as float variables on its Scriptable.
 * AreaEffectInstance copies a definition's delay and duration into countdown fields that can
 * change.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using Brameren;
using Debug = Brameren.Debug;

public class AreaEffect : GameAgent {
    public Scriptable scripted;

    internal Constants.AreaEffectDef def;
    internal int hash;
    internal byte multiplier;

    public AreaEffect() {
    }

    unsafe protected void OnEnable() {
        if (agentParam == null) {
            Debug.LogError("OnEnable: no agent param");
        }

        // Slot 0 of the block is a flag word where bit n marks slot n as filled, so bit
        // kAreaEffectHash (4) is tested before slot 4 is read.
        if ((*agentParam & (1 << kAreaEffectHash)) == 0) {
            Debug.LogErrorf("OnEnable: no area effect hash param");
        }

        if ((*agentParam & (1 << kMultiplier)) == 0) {
            Debug.LogErrorf("OnEnable: no multiplier param");
        }

        hash = agentParam[kAreaEffectHash];
        multiplier = (byte)agentParam[kMultiplier];

        if (!Constants.areaEffects.TryGetValue(hash, out def)) {
            Debug.LogErrorf("OnEnable: bad area effect hash: [{0}]", hash);
        }

        if (scripted != null) {
            if (scripted.vars == null) {
                scripted.vars = new Dictionary<string, ParseNode>();
            }

            scripted.vars["areaEffectRadius"] = new ParseNode{ token = ParseToken.Float, value = (double)def.effectRadius };
            scripted.vars["areaEffectDuration"] = new ParseNode{ token = ParseToken.Float, value = (double)def.duration };
        }
    }
}

[Serializable]
public class AreaEffectInstance {
    internal readonly Constants.AreaEffectDef def;

    public float delayTime;
    public float remainingTime;
    public float accumulatedTime;
    public float totalElapsedTime;

    public AreaEffectInstance(Constants.AreaEffectDef def) {
        this.def = def;
        this.delayTime = def.delay;
        this.remainingTime = def.duration;
        this.accumulatedTime = 0;
        this.totalElapsedTime = 0;
    }
}
