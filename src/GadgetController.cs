/*
 * Tracks the runtime state of each equipped gadget and drives activation, deactivation and
 * cooldowns. A GadgetWheel holds an agent's slots, and its Update, pumped through UpdateGadgets,
 * counts down cooldowns and advances active timers. It also asks the GadgetController to end
 * timeboxed gadgets whose duration has run out. Activation and deactivation are split into Begin
 * and End steps: Begin changes slot state through the wheel, and End replicates the change through
 * the agent and restores a surprise slot's container data. Slots on one wheel share cooldowns when
 * their sharedCooldown bit masks overlap.
 */
using System;
using Brameren;
using UnityEngine;

/// <summary>
/// Runtime state for one gadget. state packs an active flag in bit 0 and the number of consumed
/// uses in the higher bits. count is the number of uses allowed, and a negative count means
/// unlimited.
/// </summary>
[System.Serializable]
public class GadgetSlot {
    internal                        GadgetData constData;
    internal                        SurpriseGadgetData surprises;
    /// <summary>
    /// Sum of all surprise weights, computed once in the constructor and used as the exclusive
    /// upper bound of the roll in SelectSurprise.
    /// </summary>
    private                         int surpriseProbabilityTotal;
    internal                        GameObject      cookie;
    internal                        int             state;
    /// <summary>
    /// Seconds the slot has been active. GadgetWheel.Update advances it, and it is reset to zero on
    /// activation and on consumption.
    /// </summary>
    internal                        float           timer;
    public                          float           duration;
    public                          float           coolDown;
    /// <summary>
    /// Seconds of cooldown left, counted down to zero by GadgetWheel.Update. It is set to coolDown
    /// times the caller's multiplier, so it can exceed coolDown.
    /// </summary>
    internal                        float           coolDownTimer;
    public                          bool            disabled;
    public ObscureInt               count = new ObscureInt(0);

    /// <summary>
    /// duration and coolDown are copied onto the slot, so Disable and SelectSurprise change them
    /// per slot without writing to the gadget definition.
    /// </summary>
    public GadgetSlot(GadgetData data, int amount) {
        if(data is SurpriseGadgetData) {
            constData               = data;
            surprises               = (SurpriseGadgetData)data;
            for(int i = 0; i < surprises.probabilities.Count; i++) surpriseProbabilityTotal += surprises.probabilities[i];
        } else {         
            surprises               = null;
            constData               = data;
        }
        count                       = amount;
        coolDown                    = data.coolDown;
        duration                    = constData.duration;
    }

    #region define enhanced delegates....

    #region define slot delegates
    public          string          productID           { get { return constData.productID; } }
    public          string          humanReadableID     { get { return constData.humanReadableID; } }
    public          GadgetType      type                { get { return constData.type; } }
    public          string          tag                 { get { return constData.tag; } }
    public          GadgetMode      mode                { get { return constData.mode; } }
    public          UnityEngine.Object asset            { get { return constData.asset; } }
    public          string          assetName           { get { return constData.assetName; } }
    public          float           prepTime            { get { return 0f; } }
    public          string          description         { get { return constData.description; } }
    #endregion

    #region define methods... these should use inlining in the compiled code, to avoid worrying about performance.
    public          bool            isSurprise          { get { return surprises != null; } }
    public          bool            isActive            { get { return (state & 1) != 0; } }
    /// <summary>
    /// Uses left for display: count 3 with state 2 (one use consumed, inactive) shows 2. Unlimited
    /// slots show 99.
    /// </summary>
    public          int             remainingCountToDisplay { get { return (count.Value >= 0) ? count.Value - (state >> 1) : 99; } }
    /// <summary>
    /// True while fewer uses are consumed than allowed, and always true when count is negative.
    /// </summary>
    public          bool            anyRemaining        { get { return (state >> 1) < count.Value || count.Value < 0; } }
    /// <summary>
    /// Also subtracts a use in progress: count 3, state 3 (one consumed, now active) and a running
    /// timer give 3 - 1 - 1 = 1.
    /// </summary>
    public          int             numRemaining        { get { return Mathf.Clamp(count.Value - (state >> 1) - ((timer > 0) ? 1 : 0), 0, count.Value); } }
    /// <summary>
    /// The Force flag in Activate bypasses only the disabled check.
    /// </summary>
    public          bool            canActivate         { get { return !isActive && anyRemaining && !disabled; } }
    /// <summary>
    /// Fraction of cooldown left, or 0 when the slot has no cooldown. With a multiplier above 1 it
    /// starts above 1.
    /// </summary>
    public          float           coolDownPCT         { get { return (coolDown > 0) ? coolDownTimer / coolDown : 0; } }   
    #endregion
    #endregion

    public void                     WarmUp() {
        constData.WarmUp();
    }

    /// <summary>
    /// Swaps constData to one prize and returns its index, or -1 when no roll is allowed. A
    /// negative index rolls by weight: with weights 2 and 3 the roll is 0 to 4, rolls 0 to 2 pick
    /// the first prize (cumulative sum 2) and rolls 3 and 4 the second. A non-negative index picks
    /// that prize directly and needs the slot to be a surprise.
    /// </summary>
    public int                      SelectSurprise(int index = -1) {
        // Rolling is refused for non-surprise slots, and for surprise slots whose prize is still
        // selected until DeactivateSurprise restores the container.
        if(index < 0 && (surprises == null || constData != surprises))
            return -1;

        int i = index;
        if(index < 0) {
            int probSum = 0;
            // Falls back to the last prize if no cumulative sum reaches the roll.
            i = surprises.probabilities.Count - 1;
            int sel = UnityEngine.Random.Range(0, surpriseProbabilityTotal);
            for(int j = 0; j < surprises.probabilities.Count; j++) {
                probSum                 += surprises.probabilities[j];
                if(sel <= probSum) {
                    i                   = j;
                    break;
                }
            }
        }
        // duration and coolDown are reloaded so the slot is timed by the prize rather than the
        // container.
        constData                       = Constants.FindGadget(surprises.prizes[i]);
        duration                        = constData.duration;
        coolDown                        = constData.coolDown;
        return                          i;
    }

    /// <summary>
    /// Puts the container back as constData so the next SelectSurprise can roll again. Non-surprise
    /// slots are unaffected.
    /// </summary>
    public void                     DeactivateSurprise() {
        if(surprises != null)
            constData                   = surprises;
    }

    /// <summary>
    /// Returns true when the activation is accepted. A deferred gadget that is not forced is
    /// accepted without any state change. Otherwise a non-transient gadget becomes active with its
    /// timer reset, and a transient one is consumed at once.
    /// </summary>
    public bool                     Activate(GadgetActivationFlags flags, float coolDownMult, GadgetWheel wheel) {
        bool force                      = (flags & GadgetActivationFlags.Force) != 0;
        if(canActivate || (!isActive && anyRemaining && force == true)) {
            // consume the activation pulse and wait until it is broadcasted if this is a deferred activation and we are not forcing it
            if((mode & GadgetMode.Deferred) == 0 || force) {
                // step to first active state (we can start at the second active state since we know we aren't currently active)
                state                   += 1;
                timer                   = 0;

                // if this is a transient gadget step further to off state, reset cooldown timer, and schedule cooldown on other gadgets
                if((mode & GadgetMode.Transient) != 0) {
                    // Second step of a transient activation: from state 2 the two steps reach 4,
                    // one more use counted and still inactive.
                    state               += 1;
                    // Cooldown starts only if uses remain after this one.
                    if(anyRemaining) {
                        coolDown        = constData.coolDown;
                        coolDownTimer   = coolDown * coolDownMult;
                    }
                    if(wheel != null) {
                        for(int i = 0; i < wheel.slots.Length; i++) {
                            GadgetSlot other = wheel.slots[i];
                            // Another slot shares the cooldown when the two masks have a common
                            // bit. It keeps the longer of its own remaining timer and this
                            // cooldown, and takes this coolDown as its full length only when this
                            // one is longer. Example: other timer 2 and this cooldown 5 at
                            // multiplier 1 give the other slot timer 5 and coolDown 5.
                            if(other != null && other != this && (other.constData.sharedCooldown & constData.sharedCooldown) != 0) {
                                other.coolDown      = (other.coolDownTimer > coolDown * coolDownMult) ? other.coolDown : coolDown;
                                other.coolDownTimer = Mathf.Max(other.coolDownTimer, coolDown * coolDownMult);
                            }
                        }
                    }
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Deactivation is the same as consumption.
    /// </summary>
    public void                     Deactivate(float coolDownMult, GadgetWheel wheel) {
        Consume(coolDownMult, wheel);
    }

    /// <summary>
    /// Ends a use by clearing the active bit and counting one more use. Active state 3 becomes 4.
    /// Called on an inactive slot at state 2 it also gives 4, so every call consumes a use.
    /// </summary>
    public void Consume(float coolDownMult, GadgetWheel wheel) {
        // step to off state
        state                           = (state + 2) & ~(int)1;

        if(anyRemaining) {
            coolDown                    = constData.coolDown;   // For cool drug and pain killers, need to get the updated values from the case of ReduceCoolDown
            coolDownTimer               = coolDown * coolDownMult;
        }

        // schedule cooldown on other gadgets

        if(wheel != null) {
            // Same shared-cooldown rule as in Activate.
            for(int i = 0; i < wheel.slots.Length; i++) {
                GadgetSlot other    = wheel.slots[i];
                if(other               != null && other != this && (other.constData.sharedCooldown & constData.sharedCooldown) != 0) {
                    other.coolDown  = (other.coolDownTimer > coolDown * coolDownMult)  ? other.coolDown : coolDown;
                    other.coolDownTimer = Mathf.Max(other.coolDownTimer, coolDown * coolDownMult);
                }
            }
        }
        // With the timer at zero, numRemaining no longer subtracts a use in progress.
        timer                           = 0;
    }

    /// <summary>
    /// With count 0, anyRemaining is false, so the slot can no longer activate. Duration 0 ends an
    /// active timeboxed use on the next wheel update.
    /// </summary>
    public void                     Disable() {
        count                           = 0;
        duration                        = 0f;
    }
}

/// <summary>
/// Fixed-size array of one agent's slots. Entries may be null, and the update and cooldown loops
/// skip them.
/// </summary>
[Serializable]
public class GadgetWheel {
    public        GadgetSlot[]      slots;
    public        bool              disabled;       // set when gadgets cannot be activated (e.g. in dead ragdoll state)
    
    public GadgetWheel(int count) {
        slots                           = new GadgetSlot[count];
    }

    public GadgetWheel() { }

    public void                     WarmUp() {
        for(int i = 0, iMax = slots.Length; i != iMax; ++i) {
            GadgetSlot slot             = slots[i];
            if(slot != null) {
                slot.WarmUp();
            }
        }
    }

    /// <summary>
    /// Compares by reference, so passing null returns true if any entry is empty.
    /// </summary>
    public bool AlreadyAssigned(GadgetSlot slot) {
        for(int i = 0; i < slots.Length; i++)
            if(slots[i] == slot)
                return true;
        return false;
    }

    // gadget system update pump
    public void                     Update(GadgetController controller, float dt) {
        // Per-frame pump: every slot's cooldown counts down to zero, the wheel's disabled flag is
        // copied onto every slot, and active slots advance their timers.
        for(int i = 0, iMax = slots.Length; i != iMax; ++i) {
            GadgetSlot slot             = slots[i];
            if(slot != null) {

                // update countdown timers for cooldown and active duration
                slot.coolDownTimer      = Mathf.Max(slot.coolDownTimer - dt, 0);
                // Copied on every update, so setting a slot's disabled flag directly lasts only
                // until the next update.
                slot.disabled           = disabled;

                // update active slots
                if(slot.isActive) {
                    slot.timer          += dt;

                    // automatically deactivate timeboxed gadgets
                    if((slot.mode & GadgetMode.Timeboxed) != 0 && slot.timer >= slot.duration) {
                        // Deactivation goes through the controller by slot index rather than
                        // through the slot directly.
                        controller.DeactivateGadget(i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the slot when Activate accepts, or null for an out-of-range index or a refused
    /// activation. The slot at a valid index must not be null.
    /// </summary>
    public GadgetSlot               ActivateSlot(GadgetActivationData gad, float coolDownMult) {
        if(gad.index < 0 || gad.index >= slots.Length) return null;
        GadgetSlot slot = slots[gad.index];
        if(!slot.Activate(gad.flags, coolDownMult, this)) return null;
        return slot;
    }

    /// <summary>
    /// Returns the slot whenever the index is in range, even if it was not active and nothing
    /// changed.
    /// </summary>
    public GadgetSlot               DeactivateSlot(GadgetActivationData gad, float coolDownMult) {
        if(gad.index < 0 || gad.index >= slots.Length) return null;
        GadgetSlot slot                 = slots[gad.index];
        if(slot.isActive)
            slot.Deactivate(coolDownMult, this);
        return slot;
    }
}

/// <summary>
/// Extension methods that route an agent's gadget activation and deactivation through its
/// gadgetWheel. Each Begin method returns the slot to pass to the matching End method, or null when
/// there is nothing to end.
/// </summary>
public static class GadgetAgentAux {
    public static void              UpdateGadgets(this GadgetAgent agent, GadgetController controller, float dt) {
        agent.gadgetWheel.Update(controller, dt);
    }

    public static GadgetSlot        BeginActivateGadget(this GadgetAgent agent, GadgetActivationData gad, float coolDownMult) {
        return agent.gadgetWheel.ActivateSlot(gad, coolDownMult);
    }

    /// <summary>
    /// slot must be the non-null result of BeginActivateGadget. Replicated gadgets report the
    /// activation through SetGadgetActive unless they are deferred and not forced.
    /// </summary>
    public static void              EndActivateGadget(this GadgetAgent agent, GadgetSlot slot, GadgetActivationData gad) {
        // consume and send activation broadcast if this activation is replicated 
        if((slot.mode & GadgetMode.Replicated) != 0) {

            // make sure to remember forced activations when they are deferred and only if the deactivation is also remembered
            if((slot.mode & GadgetMode.Deferred) == 0 || (gad.flags & GadgetActivationFlags.Force) != 0) 
                agent.SetGadgetActive(gad);
        }

        // consume immediate activation pulse if this gadget is transient
        if((slot.mode & GadgetMode.Transient) != 0) {
            // Activate has already consumed a transient gadget, so a surprise slot goes back to
            // its container right away.
            slot.DeactivateSurprise();
        }
    }

    /// <summary>
    /// Returns null for transient gadgets, which Activate already consumed, so no End step follows.
    /// </summary>
    public static GadgetSlot BeginDeactivateGadget(this GadgetAgent agent, GadgetActivationData gad, float coolDownMult) {
        GadgetSlot slot                 = agent.gadgetWheel.DeactivateSlot(gad, coolDownMult);
        if((slot.mode & GadgetMode.Transient) != 0)
            return null;
        return slot;
    }

    /// <summary>
    /// Replicated gadgets report the change through SetGadgetActive. A surprise slot returns to its
    /// container for the next roll.
    /// </summary>
    public static void EndDeactivateGadget(this GadgetAgent agent, GadgetSlot slot, GadgetActivationData gad) {
        if((slot.mode & GadgetMode.Replicated) != 0)
            agent.SetGadgetActive(gad);
        slot.DeactivateSurprise();
    }

    /// <summary>
    /// Stores the owner and slot index in the object's Scriptable vars, and switches to replicated
    /// collision when the instance is not local. Returns the same object for chaining, untouched if
    /// it has no Scriptable.
    /// </summary>
    public static GameObject        InitializeGadgetInstance(this GameObject o, int gadgetIndex, GameObject owner, bool isLocal) {
        var scr                         = o.GetComponent<Scriptable>();
        if(scr != null) {
            scr.vars["owner"]           = new ParseNode() { token = ParseToken.Any, value = owner };
            scr.vars["gadgetIndex"]     = new ParseNode() { token = ParseToken.Int, value = gadgetIndex };
            scr.UseReplicatedCollision(!isLocal);
        }
        return o;
    }
}

/// <summary>
/// GadgetWheel.Update calls DeactivateGadget with a slot index when a timeboxed gadget expires.
/// </summary>
public interface GadgetController
{
    void ActivateGadget(int index, GadgetActivationFlags flags);
    void DeactivateGadget(int index);
}
