/*
 * Drives a computer-controlled sniper. On the local instance, each frame it picks a target, turns
 * the observed transform toward it or a wander point, counts down reloads and fires the rifle or
 * gadgets. To pick a target it copies Thief.thieves and orders the copy with one of the thief
 * comparers, or shuffles it, as the bot definition's priority says. It then takes the first thief
 * that is alive, in game, hit by a raycast and within the look angle. When none qualifies it may
 * choose a trap spot instead; the settingTrap flag then pauses retargeting and steers both looking
 * and shooting toward trapLocation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Tutorial;

internal class ThiefCompareClosest : IComparer<Thief>
{
    /// <summary>
    /// Finds each thief's smallest squared distance to any CoverPoint exit and compares those, so a
    /// sort puts thieves nearest an exit first. With no exits both stay at float.MaxValue and
    /// compare as 0. Squared distances keep the same order as real ones, so no square root is
    /// needed.
    /// </summary>
    public int Compare(Thief a, Thief b)
    {
        float closestA = float.MaxValue;
        float closestB = float.MaxValue;

        for(int i = 0; i < CoverPoint.exits.Count; i++)
		{
		    float distA;
            distA = (a.transform.position - CoverPoint.exits[i].transform.position).sqrMagnitude;
            if(distA < closestA)
            {
                closestA = distA;
            }
		    
            float distB;
            distB = (b.transform.position - CoverPoint.exits[i].transform.position).sqrMagnitude;
            if(distB < closestB)
            {
                closestB = distB;
            }
		}
        
        return closestA.CompareTo(closestB);
    }
}

internal class ThiefCompareLowRank : IComparer<Thief>
{
    /// <summary>
    /// Compared against squared distances, so 120 means about 10.95 world units from an exit.
    /// </summary>
    private readonly float DANGER_ESCAPE_SQR_DIST = 120.0f;
    
    /// <summary>
    /// Worked example: a.rank 2, b.rank 5, closestA 200, closestB 50. The first branch is taken and
    /// the ranks differ. b is closer and within 120, so the result is 1 and b sorts ahead of a
    /// despite its higher rank. With closestB 150 instead, the result is -1 and the lower rank goes
    /// first.
    /// </summary>
    public int Compare(Thief a, Thief b)
    {
        float closestA = float.MaxValue;
		float closestB = float.MaxValue;
		
		for(int i = 0; i < CoverPoint.exits.Count; i++)
		{
		    float distA;
			distA = (a.transform.position - CoverPoint.exits[i].transform.position).sqrMagnitude;
			if(distA < closestA)
			{
				closestA = distA;
			}
		    
		    float distB;
			distB = (b.transform.position - CoverPoint.exits[i].transform.position).sqrMagnitude;
			if(distB < closestB)
			{
				closestB = distB;
			}
		}
		
		if(a.rank <= b.rank)
		{
		    // Returns 1 (a after b) only when b is strictly closer to an exit than a and within
		    // DANGER_ESCAPE_SQR_DIST; equal ranks with neither thief escaping compare as 0,
		    // otherwise a goes first.
		    if(a.rank == b.rank && !((closestA < closestB) && (closestA <= DANGER_ESCAPE_SQR_DIST)) && !((closestB < closestA) && (closestB <= DANGER_ESCAPE_SQR_DIST)))
		    {
		        return 0;
		    }
		    return (closestB < closestA) && (closestB <= DANGER_ESCAPE_SQR_DIST) ? 1 : -1;
		}
		else
		{
			// a outranks b here, so a goes after b unless a is strictly closer to an exit and
			// within DANGER_ESCAPE_SQR_DIST.
			return (closestA < closestB) && (closestA <= DANGER_ESCAPE_SQR_DIST) ? -1 : 1;
		}
    }
}

internal class ThiefCompareHighRank : IComparer<Thief>
{
    /// <summary>
    /// Squared distance, as in the low-rank comparer: about 10.95 units.
    /// </summary>
    private readonly float DANGER_ESCAPE_SQR_DIST = 120.0f;
    
    /// <summary>
    /// Worked example: a.rank 5, b.rank 2, closestA 300, closestB 80. The a.rank &gt;= b.rank
    /// branch returns 1 because b is strictly closer and within 120, so b goes first. If closestB
    /// were 130 it would return -1 and the higher rank would lead.
    /// </summary>
    public int Compare(Thief a, Thief b)
    {
        float closestA = float.MaxValue;
        float closestB = float.MaxValue;
        
        for(int i = 0; i < CoverPoint.exits.Count; i++)
        {
            float distA;
            distA = (a.transform.position - CoverPoint.exits[i].transform.position).sqrMagnitude;
            if(distA < closestA)
            {
                closestA = distA;
            }
            
            float distB;
            distB = (b.transform.position - CoverPoint.exits[i].transform.position).sqrMagnitude;
            if(distB < closestB)
            {
                closestB = distB;
            }
        }
        
        if(a.rank >= b.rank)
        {
            // This mirrors the low-rank comparer. A thief of equal or higher rank keeps its place
            // unless the other thief is closer to an exit and within the danger distance; equal
            // ranks with neither thief escaping compare as 0.
            if(a.rank == b.rank && !((closestA < closestB) && (closestA <= DANGER_ESCAPE_SQR_DIST)) && !((closestB < closestA) && (closestB <= DANGER_ESCAPE_SQR_DIST)))
            {
                return 0;
            }
            return (closestB < closestA) && (closestB <= DANGER_ESCAPE_SQR_DIST) ? 1 : -1;
        }
        else
        {
            // a ranks below b here, so a goes after b unless a is strictly closer to an exit
            // and within the danger distance. The higher rank therefore comes first.
            return (closestA < closestB) && (closestA <= DANGER_ESCAPE_SQR_DIST) ? -1 : 1;
        }
    }
}

public class SniperBot : Shooter
{
    /// <summary>
    /// Selects which ordering UpdateTarget applies to the thief list before taking the first
    /// shootable thief; Random shuffles the list instead of sorting it.
    /// </summary>
    public enum TargetPriority
    {
        Piggy,
        Closest,
        LowRank,
        HighRank,
        Random
    };

    public Transform shootNode;

    /// <summary>
    /// Scales the random shot offset built in UpdateShooting together with rifle recoil, rifle
    /// accuracy and def.shotHaze.
    /// </summary>
    private readonly float MAX_HAZE_OFFSET_SCALAR          = 2.5f;
    private readonly float INITIAL_SHOOT_TIME              = 4f;
    private readonly float WANDER_MIN_TIME                 = 2f;
    private readonly float WANDER_MAX_TIME                 = 5f;
    /// <summary>
    /// At or above this target speed, the look-accuracy dot needed to fire is cut by
    /// ACCURACY_MODIFIER (85%).
    /// </summary>
    private readonly float TARGET_SPEED_FOR_ACCURACY       = 4f;
    private readonly float ACCURACY_MODIFIER               = 0.85f;
    /// <summary>
    /// Rifle recoil is divided by this, so a recoil of 110 gives the full haze factor.
    /// </summary>
    private readonly float MAX_RIFLE_RECOIL                = 110f;
    /// <summary>
    /// A dot of 0.998 between look direction and trap direction is roughly a 3.6 degree cone.
    /// </summary>
    private readonly float TRAP_PLACE_MIN_DOT              = 0.998f;
    /// <summary>
    /// Compared with a squared distance, so thumper shots must land at least 5 units from the
    /// previous one.
    /// </summary>
    private readonly float MIN_THUMPER_DISTANCE            = 25f;
    /// <summary>
    /// Also squared: the ray must hit within 2 units of a ground-hogging thief.
    /// </summary>
    private readonly float THUMPER_CHECK_DISTANCE          = 4f;

    /// <summary>
    /// Current target. It is cleared and re-chosen only when retargetTimer runs out, and the choice
    /// may be a non-thief Pawn from Targetable.targets.
    /// </summary>
    private Pawn targetPawn;
    /// <summary>
    /// A CoverPoint transform the scope drifts toward while the target is missing or standing
    /// still; it is cleared once reached.
    /// </summary>
    private Transform alternateLookTarget;
    private float retargetTimer;
    private float shootTimer;
    private int shotCount;
    private float reloadTimer;
    private float wanderTimer;
    /// <summary>
    /// Refreshed each frame from the target or the wander point. When neither exists it keeps the
    /// last value, which seeds the next wander point.
    /// </summary>
    private Vector3 lastTargetLocation;
    /// <summary>
    /// Randomized between the def's min and max when a new target or wander point is chosen, and
    /// used as the Slerp speed per second.
    /// </summary>
    private float lookAtRotationRate;

    /// <summary>
    /// Comparer instances are created once and reused on every retarget sort.
    /// </summary>
    private ThiefComparePiggy comparePiggy        = new ThiefComparePiggy();
    private ThiefCompareClosest compareClosest    = new ThiefCompareClosest();
    private ThiefCompareLowRank compareLowRank    = new ThiefCompareLowRank();
    private ThiefCompareHighRank compareHighRank  = new ThiefCompareHighRank();

    /// <summary>
    /// Set through SetSniperDef or, if still null, resolved lazily in Update from the persona,
    /// season, level or rank.
    /// </summary>
    private SniperBotDef def;

    /// <summary>
    /// Wheel index of each gadget kind, or -1 when no slot holds it; Start fills these.
    /// </summary>
    private int scopeSlot = -1;
    private int trapSlot = -1;
    private int ammoSlot = -1;
    private int thumperSlot = -1;

    /// <summary>
    /// Kept in step by OnGadgetActivated and OnGadgetDeactivated, so UpdateTarget does not fire the
    /// scope gadget again while it is active.
    /// </summary>
    private bool scopeActive;
    private bool settingTrap;
    private Vector3 trapLocation;
    /// <summary>
    /// Starts at the origin, so the first thumper shot near the origin must still be 5 units away
    /// from it.
    /// </summary>
    private Vector3 lastThumperSpot = Vector3.zero;

    /// <summary>
    /// Shots and visibility rays start from shootNode, which must be assigned.
    /// </summary>
    public override Vector3 shootingPosition
    {
        get { return shootNode.position; }
    }
    
    public void SetSniperDef(SniperBotDef d)
    {
        def = d;
    }

    /// <summary>
    /// Aim direction used by the dot checks is the forward axis of observedTransform, which
    /// UpdateTargetLook rotates.
    /// </summary>
    public override Vector3 LookDir ()
    {
        return observedTransform.forward;
    }

    protected void OnDestroy()
    {
        if(gameController != null)
        {
            gameController.RemoveSniper(this);
        }
    }

    protected void Start()
    {
        // Registers with the game controller using the first instantiation value as an int, and
        // keeps the player record that supplies persona, gadgets and gear.
        gamePlayer = gameController.AddSniper(this, (int) photonView.instantiationData[0]);
        gamePlayer.persona.SetDevName(gameObject);

        // Three wheel slots, each filled only if its persona count is positive. Ammo and Trap are
        // matched directly; any other gadget type counts as a scope. If two slots share a kind,
        // the later index wins.
        gadgetWheel = new GadgetWheel(3);
        if(gamePlayer.persona.gadgetCount0 > 0)
        {
            gadgetWheel.slots[0] = new GadgetSlot(Constants.FindGadget(gamePlayer.persona.gadgetID0),
                                                 gamePlayer.persona.gadgetCount0);
            GadgetType type = gadgetWheel.slots[0].constData.type;
            if(type == GadgetType.Ammo)
            {
                ammoSlot = 0;
            }
            else if(type == GadgetType.Trap)
            {
                trapSlot = 0;
                // A thumper also counts as a trap, so trapSlot equals thumperSlot. UpdateTarget
                // relies on that to keep thumpers out of trap placement.
                if(gadgetWheel.slots[0].constData.tag == "thumper")
                {
                    thumperSlot = 0;
                }
            }
            else
            {
                scopeSlot = 0;
            }
        }
        if(gamePlayer.persona.gadgetCount1 > 0)
        {
            gadgetWheel.slots[1] = new GadgetSlot(Constants.FindGadget(gamePlayer.persona.gadgetID1),
                                                 gamePlayer.persona.gadgetCount1);
            GadgetType type = gadgetWheel.slots[1].constData.type;
            if(type == GadgetType.Ammo)
            {
                ammoSlot = 1;
            }
            else if(type == GadgetType.Trap)
            {
                trapSlot = 1;
                if(gadgetWheel.slots[1].constData.tag == "thumper")
                {
                    thumperSlot = 1;
                }
            }
            else
            {
                scopeSlot = 1;
            }
        }
        if(gamePlayer.persona.gadgetCount2 > 0)
        {
            gadgetWheel.slots[2] = new GadgetSlot(Constants.FindGadget(gamePlayer.persona.gadgetID2),
                                                 gamePlayer.persona.gadgetCount2);
            GadgetType type = gadgetWheel.slots[2].constData.type;
            if(type == GadgetType.Ammo)
            {
                ammoSlot = 2;
            }
            else if(type == GadgetType.Trap)
            {
                trapSlot = 2;
                if(gadgetWheel.slots[2].constData.tag == "thumper")
                {
                    thumperSlot = 2;
                }
            }
            else
            {
                scopeSlot = 2;
            }
        }
        // Called only after all three slots are assigned.
        gadgetWheel.WarmUp();

        // Builds the rifle from the persona's gear id on a clone. Mods are cleared first, so only
        // the persona's mod list applies.
        rifle = Constants.FindSniperRifle(gamePlayer.persona.gearID).Clone();
        rifle.ClearMods();
        if(gamePlayer.persona.gearMods != null)
        {
            for(int i = 0, n = gamePlayer.persona.gearMods.Count; i < n; ++i)
            {
				// Null or empty mod names in the persona list are skipped.
				if(!String.IsNullOrEmpty(gamePlayer.persona.gearMods[i]))
                {
                    rifle.AddMod(Constants.FindRifleMod(gamePlayer.persona.gearMods[i]));
                }
            }
        }
        // Stats are recomputed once after all mods are added, so later reads of recoil, accuracy,
        // ammoClip and reloadTime include them.
        rifle.UpdateStats();

        // Delay before the first shot may be taken.
        shootTimer = INITIAL_SHOOT_TIME;
    }

    protected void Update()
    {
        // Nothing runs outside play state or while a tutorial screen is up, including def
        // resolution.
        if(gameController.state != GameState.Play || TutorialScreen.IsRunningScreen())
        {
            return;
        }

        if(def == null) // From Editor.
        { 
            def = gamePlayer.persona.botDef as SniperBotDef;
            if(def == null) // If persona's botDef is null or some junk.
            {
                // Without a current season the def comes from the persona's level; with one, from
                // its rank.
                def = Constants.GetCurrentSeason() == null ? Constants.Sniper.FindBotDefForlevel(gamePlayer.persona.level) : Constants.Sniper.FindBotDefForRank(gamePlayer.persona.rank);
            }
        }

        // Base update runs on every instance; only the local instance decides targets and fires.
        base.Update();

		if(!isLocal)
		{
			return;
		}
        
        // The order matters: the target chosen this frame feeds the look step, and the look
        // direction is what the shooting step's dot test reads.
        UpdateTarget();
        UpdateTargetLook();
        UpdateReload();
        UpdateShooting();
    }

    /// <summary>
    /// Decides whether the bot may pick thief t now. The local thief is skipped while the tutorial
    /// "taunting" flag is set. A ground-hogging thief needs a thumper plus a floor hit near it and
    /// away from the last thumper spot. Any other thief needs a ray to the head whose first hit is
    /// on a pawn layer.
    /// </summary>
    private bool CanShootTarget(Thief t)
    {
        bool tutorialTauntOverride = TutorialManager.instance != null && TutorialScreen.instance.IsFlagSet("taunting");

        if(tutorialTauntOverride && t == gameController.localThief.thief)
        {
            return false;
        }

        if(t.isGroundHoggin)
        {
            if(thumperSlot == -1)
            {
                return false;
            }

            Vector3 to = t.position;
            Ray ray = new Ray(shootNode.position, (to - shootNode.position).normalized);
            RaycastHit hit;

            if(ShootRaycast(ray, out hit))
            {
                // Both values are squared: the hit must be within 2 units of the thief and at
                // least 5 units from lastThumperSpot.
                if((hit.point - t.position).sqrMagnitude <= THUMPER_CHECK_DISTANCE && // the floor is visible from the target's position
                   (hit.point - lastThumperSpot).sqrMagnitude >= MIN_THUMPER_DISTANCE) // the canister is far enough away from the last spot
                {
                    return true;
                }
            }
        }
        else
        {
            Vector3 to = t.ragdoll.head.transform.position;
            Ray ray = new Ray(shootNode.position, (to - shootNode.position).normalized);
            RaycastHit hit;

            if(ShootRaycast(ray, out hit))
            {
                Collider collider = hit.collider;
                GameObject col = collider.gameObject;
                // pawnLayers is a layer bitmask; the shift tests the hit object's layer bit.
                if((gameController.pawnLayers & (1 << col.layer)) != 0)
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// While settingTrap is true, retargeting is paused and the old targetPawn is kept. Otherwise,
    /// when retargetTimer runs out, the target is cleared and re-chosen. The last lines then
    /// refresh lastTargetLocation every frame.
    /// </summary>
    private void UpdateTarget()
    {
        // Take a break on target-finding while setting up a trap.
        if(!settingTrap)
        {
            if((retargetTimer -= Time.deltaTime) <= 0)
            {
                Pawn oldTarget = targetPawn;
                targetPawn = null;
                // The interval is added to the overshoot instead of replacing it, which keeps the
                // average period. Example: min 1, max 3, value 0.5 adds 2 seconds.
                retargetTimer += def.minRetargetTime + UnityEngine.Random.value * (def.maxRetargetTime - def.minRetargetTime);

                // Sorting a copy leaves the order of Thief.thieves itself untouched.
                List<Thief> thieves = new List<Thief>(Thief.thieves);

                switch(def.priority)
                {
                    case TargetPriority.Piggy:
                        thieves.Sort(comparePiggy);
                        break;
                    case TargetPriority.Closest:
                        thieves.Sort(compareClosest);
                        break;
                    case TargetPriority.LowRank:
                        thieves.Sort(compareLowRank);
                        break;
                    case TargetPriority.HighRank:
                        thieves.Sort(compareHighRank);
                        break;
                    case TargetPriority.Random:
                        // shuffle the thieves into a random order
                        for(int i = thieves.Count; i > 1;)
                        {
                            i--;
                            int newIndex = UnityEngine.Random.Range(0, thieves.Count);
                            Thief temp = thieves[newIndex];
                            thieves[newIndex] = thieves[i];
                            thieves[i] = temp;
                        }
                        break;
                }

                // The sorted order decides the target: the first thief that is alive, in game,
                // shootable and within def.minSwitchByLookingAngle wins.
                for(int i = 0; i < thieves.Count; i++)
                {
                    Thief t = thieves[i];
                    if(t.health > 0 && t.inGame && CanShootTarget(t) && IsLookingAt(t, def.minSwitchByLookingAngle))
                    {
                        targetPawn = t;
                        break;
                    }
                }

                // At this point, no thief is shootable.
                if(targetPawn == null)
                {
                    // Trap placement needs a trap slot that is not the thumper, charges left, and
                    // a roll under def.trapAggression. The scope branch below is tried only when
                    // this condition fails.
                    if(trapSlot != -1 && trapSlot != thumperSlot && !settingTrap && gadgetWheel.slots[trapSlot].anyRemaining && UnityEngine.Random.value <= def.trapAggression)
                    {
                        for(int i = 0; i < thieves.Count; i++)
                        {
                            // Take the first thief that's in game and check whether
                            // it is practically standing on a CoverPoint.
                            Thief t = thieves[i];
                            // Only the first in-game thief in sorted order is examined; the break
                            // below runs whether or not a trap spot was found.
                            if(t.inGame)
                            {
                                CoverPoint cp = CoverPoint.FindClosest(t.transform.position);
                                // The thief must stand within 1 unit of its nearest CoverPoint,
                                // and that point needs at least one destination.
                                if(cp.destinations.Length > 0 && (cp.GroundPosition - t.transform.position).sqrMagnitude <= 1) // 1x1 range.
                                {
                                    // Pick a random destination, and randomly pick a position between the CoverPoints.
                                    Vector3 exit = cp.destinations[UnityEngine.Random.Range(0, cp.destinations.Length)].GroundPosition;
                                    NavMeshHit navHit;
                                    // Snaps a random point on the segment to the nav mesh,
                                    // searching up to 100 units in all areas (mask -1).
                                    if(NavMesh.SamplePosition(Vector3.Lerp(cp.GroundPosition, exit, UnityEngine.Random.Range(0.0f, 1.0f)), out navHit, 100.0f, -1))
                                    {
                                        // Verify that we are not shooting through some other object when placing a trap.
                                        Ray ray = new Ray(shootNode.position, (navHit.position - shootNode.position).normalized);
                                        RaycastHit floorHit;

                                        if(ShootRaycast(ray, out floorHit))
                                        {
                                            Collider collider = floorHit.collider;
                                            GameObject col = collider.gameObject;
                                            if((gameController.floorLayers & (1 << col.layer)) != 0)
                                            {
                                                // The floor hit must lie within about 0.32 units
                                                // (squared 0.1) of the sampled point, so the trap
                                                // spot is in plain view.
                                                if((navHit.position - floorHit.point).sqrMagnitude <= 0.1f)
                                                {
                                                    trapLocation = navHit.position;
                                                    settingTrap = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else if(scopeSlot != -1 && !scopeActive && UnityEngine.Random.value <= def.scopeAggression)
                    {
                        // Pawn no-target branch, squeeze scope if available.
                        ActivateGadget(scopeSlot, GadgetActivationFlags.None);
                    }
                }

                // Fallback target: the root Pawn of the first registered Targetable, if it has
                // one.
                if(targetPawn == null && Targetable.targets.Count > 0)
                {
                    var go = EffectorAux.GetRootEffector(Targetable.targets[0].gameObject);
                    if(go != null)
                    {
                        targetPawn = go.GetComponent<Pawn>();
                    }
                }

                if(targetPawn != null)
                {
                    if(oldTarget != targetPawn)
                    {
                        // Only a change of target re-rolls the look rate; keeping the same target
                        // keeps the current rate.
                        lastTargetLocation = targetPawn.GetAITarget().position;
                        // wobble the look target rotation rate as each new target is discovered.
                        lookAtRotationRate = def.minLookAtRotationRate + UnityEngine.Random.value * (def.maxLookAtRotationRate - def.minLookAtRotationRate);
                    }
                }
            }
        }
        // Runs every frame, even during trap setup, so the wander logic always has a current
        // anchor point.
        if(targetPawn != null)
        {
            lastTargetLocation = targetPawn.transform.position;
        }
        else if(alternateLookTarget != null)
        {
            lastTargetLocation = alternateLookTarget.position;
        }
        // Else no target, use last known position.
    }

    private void UpdateTargetLook()
    {
        // During trap setup the look turns toward trapLocation at Slerp factor 4 times deltaTime,
        // for example 8% of the remaining angle per frame at 0.02 s.
        if(settingTrap)
        {
            // Snap to the trap's location.
            Quaternion current = observedTransform.rotation;
            observedTransform.LookAt(trapLocation);
            Quaternion target = observedTransform.rotation;
            // Slerp for a smoother look-at (visually).
            Quaternion look = Quaternion.Slerp(current, target, 4.0f * Time.deltaTime);
            observedTransform.rotation = look;
        }
        else
        {
            // A non-taunting thief moving slower than 0.1 counts as motionless and may let the
            // scope wander off it. A moving or taunting target re-arms the 2 to 5 second wander
            // timer instead.
            bool motionless = false;
            Transform aim = null;
            if(targetPawn != null)
            {
                aim = targetPawn.GetAITarget();
                if(targetPawn is Thief)
                {
                    Thief targeted = targetPawn as Thief;
                    if(!targeted.isTaunting && targeted.speed < 0.1f)
                    {
                        motionless = true;
                    }
                    else
                    {
                        // reset the wander timer so if the target
                        // suddenly stops, we don't wander too abruptly.
                        wanderTimer = WANDER_MIN_TIME + UnityEngine.Random.value * (WANDER_MAX_TIME - WANDER_MIN_TIME);
                    }
                }
            }
        
            // If target is null or motionless, rotate scope towards a
            // Transform instead.  When wanderTimer hits 0, find a new Transform.
            if(motionless || targetPawn == null)
            {
                // Once the timer reaches zero it stays at or below zero until a wander point is
                // reached, so this branch is entered every frame until then. The target pawn's aim
                // is replaced by the wander point.
                if((wanderTimer -= Time.deltaTime) <= 0)
                {
                    if(alternateLookTarget != null)
                    {
                        aim = alternateLookTarget;

                        // we're here because the wander timer reached 0, but that doesn't mean the
                        // bot's actually at the destination - if the dot is high enough, the bot's
                        // close enough that a reset and re-pick will look natural
                        Vector3 toAlternateLook = (alternateLookTarget.position - observedTransform.transform.position).normalized;
                        float alternateDot = Vector3.Dot(toAlternateLook, LookDir());
                        // About 2 degrees off. Reaching it re-arms the timer and clears the point,
                        // so a new one is picked after the next countdown.
                        if(alternateDot >= 0.9994f) //equivalent to 2deg
                        {
                            wanderTimer = WANDER_MIN_TIME + UnityEngine.Random.value * (WANDER_MAX_TIME - WANDER_MIN_TIME);
                            alternateLookTarget = null;
                        }
                    }
                    else
                    {
                        // The wander point is a random destination of the CoverPoint nearest
                        // lastTargetLocation.
                        CoverPoint cp = CoverPoint.FindClosest(lastTargetLocation);
                        
                        if(cp.destinations.Length > 0) //otherwise it's dead
                        {
                            // pick a random destination to look at
                            CoverPoint destination = cp.destinations[UnityEngine.Random.Range(0, cp.destinations.Length)];
                        
                            aim = destination.transform;
                            alternateLookTarget = aim;
                            lookAtRotationRate = def.minLookAtRotationRate + UnityEngine.Random.value * (def.maxLookAtRotationRate - def.minLookAtRotationRate);
                            // rotate towards the alternate 4x slower, it's not important to get there as
                            // fast as possible, and this avoids wackiness
                            lookAtRotationRate /= 4;
                        }
                    }
                }
            }
        
            if(aim != null) // Actively aiming at a target or a guard spot.
            {
                // Snap to the aim point.
                Quaternion current = observedTransform.rotation;
                observedTransform.LookAt(aim);
                Quaternion target = observedTransform.rotation;
                // Slerp for a smoother look-at (visually).
                float normRate = lookAtRotationRate;
                // Quaternion.Slerp clamps its factor to 0..1. Example: rate 8 at dt 0.016 closes
                // 12.8% of the remaining angle this frame. With no target and an unexpired timer,
                // aim stays null and the rotation is left as it is.
                Quaternion look = Quaternion.Slerp(current, target, normRate * Time.deltaTime);
                observedTransform.rotation = look;
            }
            // Else nothing to target, don't care where we look.
        }
    }

    /// <summary>
    /// _reloading is set in UpdateShooting when the clip empties; here it is cleared and the shot
    /// count reset once reloadTime has passed.
    /// </summary>
    private void UpdateReload()
    {
        if(_reloading)
        {
            if((reloadTimer -= Time.deltaTime) <= 0)
            {
                _reloading = false;
                shotCount = 0;
            }
        }
    }

    /// <summary>
    /// Either places a pending trap once the look is aligned, or fires at targetPawn when the shot
    /// timer, look accuracy and a raycast allow. Thumpers are used for ground-hogging thieves.
    /// </summary>
    private void UpdateShooting()
    {
        if(settingTrap)
        {
            Vector3 to = trapLocation - observedTransform.transform.position;
            
            Vector3 toDir = to.normalized;
            float dot = Vector3.Dot(toDir, LookDir());
            
            // Waits until the look is within the ~3.6 degree cone; the look step keeps turning
            // toward trapLocation meanwhile.
            if(dot >= TRAP_PLACE_MIN_DOT)
            {
                // Trap is set only when we get close so the thief doesn't
                // arrive right away due to slow movement speed.  A trap
                // targeted placement is less important than the odd timing.

                ActivateGadget(trapSlot, GadgetActivationFlags.None);

                // The trap gadget is activated first and then a shot is fired toward the spot;
                // settingTrap is cleared so retargeting resumes next frame.
                Vector3 trapTarget = trapLocation;
                Ray trapRay = new Ray(shootNode.position, (trapTarget - shootNode.position).normalized);
                Shoot(trapRay, rifle, _impact);
                // _impact is reset to 255 after each Shoot call.
                _impact = 255;

                settingTrap = false;
            }
        }
        else // No trap to set, shoot at the target if there is one.
        {
            if(targetPawn == null)
            {
                return;
            }

            if(canFire)
            {
                // The timer is not re-armed when the look check below fails, so it stays expired
                // and the shot is retried on the next frame.
                if((shootTimer -= Time.deltaTime) <= 0)
                {
                    // Fast targets lower the threshold and widen the cone. Example: 0.99 becomes
                    // 0.99 - 0.8415 = 0.1485.
                    float dot = def.minShootDOTAccuracy;

                    float speed = targetPawn.speed;
                    if(speed >= TARGET_SPEED_FOR_ACCURACY)
                    {
                        // reduce accuracy if the target is moving too much
                        dot -= dot * ACCURACY_MODIFIER;
                    }

                    if(!IsLookingAt(targetPawn, dot))
                    {
                        return;
                    }

                    shootTimer = def.minShootTime + UnityEngine.Random.value * (def.maxShootTime - def.minShootTime);

                    // A ground-hogging thief is only ever hit with the thumper; if it has no
                    // charges left, nothing is fired at that thief.
                    if(targetPawn is Thief && (targetPawn as Thief).isGroundHoggin)
                    {
                        // valid piggy target, let's thump him
                        if(thumperSlot != -1 && gadgetWheel.slots[thumperSlot].anyRemaining)
                        {
                            Vector3 to = targetPawn.position;
                            float thumperTargetAccuracy = UnityEngine.Random.value;
                            // Vector3.Lerp clamps its factor to 0..1, so this 1 to 3 multiplier
                            // can only move the shot closer to the exact aim point.
                            if(inSixteen || inEight || isStunned)
                            {
                                thumperTargetAccuracy *= UnityEngine.Random.Range(1.0f, 3.0f);
                            }
                            // Example: shotHaze 1, recoil 55, accuracy at half of maxRifleAccuracy
                            // gives 1 × 0.5 × 2.5 × 0.5 = 0.625.
                            float shotHazeOffset = def.shotHaze * (rifle.recoil / MAX_RIFLE_RECOIL) * MAX_HAZE_OFFSET_SCALAR *
                                (1.0f - rifle.accuracy / Constants.maxRifleAccuracy);
                            // x and z are offset within plus or minus the haze; y lies between
                            // -1.8 and +0.2 times it, so misses tend to fall low.
                            to += new Vector3(
                                (UnityEngine.Random.value - 0.5f) * 2.0f * shotHazeOffset,
                                (UnityEngine.Random.value - 0.9f) * 2.0f * shotHazeOffset,
                                (UnityEngine.Random.value - 0.5f) * 2.0f * shotHazeOffset);
                            to = Vector3.Lerp(to, targetPawn.GetAITarget().position, thumperTargetAccuracy);
                            Ray ray = new Ray(shootNode.position, (to - shootNode.position).normalized);
                            ActivateGadget(thumperSlot, GadgetActivationFlags.None);
                            // Recorded so that CanShootTarget rejects the next thumper spot if it
                            // lands within 5 units of this one.
                            lastThumperSpot = to;
                            Shoot(ray, rifle, _impact);
                            _impact = 255;
                        }
                    }
                    else
                    {
                        Vector3 to = targetPawn.GetAITarget().position;
                        Ray ray = new Ray(shootNode.position, (to - shootNode.position).normalized);
                        RaycastHit hit;

                        // Fires only if the ray to the aim point first hits a pawn-layer collider
                        // whose root Pawn is in game; that Pawn can differ from targetPawn.
                        if(ShootRaycast(ray, out hit))
                        {
                            Collider collider = hit.collider;
                            GameObject col = collider.gameObject;
                            if((gameController.pawnLayers & (1 << col.layer)) != 0)
                            {
                                Pawn pawn = EffectorAux.GetRootEffector<Pawn>(collider);
                                if(pawn != null && pawn.inGame)
                                {
                                    float targetAccuracy = UnityEngine.Random.value;
                                    if(inSixteen || inEight || isStunned)
                                    {
                                        targetAccuracy *= UnityEngine.Random.Range(1.0f, 3.0f);
                                    }
                                    float shotHazeOffset = def.shotHaze * (rifle.recoil / MAX_RIFLE_RECOIL) * MAX_HAZE_OFFSET_SCALAR *
                                        (1.0f - rifle.accuracy / Constants.maxRifleAccuracy);
                                    to += new Vector3(
                                        (UnityEngine.Random.value - 0.5f) * 2.0f * shotHazeOffset,
                                        (UnityEngine.Random.value - 0.9f) * 2.0f * shotHazeOffset,
                                        (UnityEngine.Random.value - 0.5f) * 2.0f * shotHazeOffset);
                                    to = Vector3.Lerp(to, targetPawn.GetAITarget().position, targetAccuracy);

                                    // Until the first thief match gate is cleared, shots at the
                                    // local thief are pushed diagonally by up to 2 units each way
                                    // on x and z.
                                    bool tutorialAccuracyAdj = TutorialManager.instance != null && !TutorialManager.instance.IsGateCleared(TutorialGate.FirstThiefMatchComplete);
                                    if(tutorialAccuracyAdj && pawn is Thief && gameController.localThief.thief == (Thief) pawn)
                                    {
                                        to += new Vector3(1.0f, 0.0f, 1.0f) * UnityEngine.Random.Range(-2.0f, 2.0f);
                                    }

                                    ray = new Ray(shootNode.position, (to - shootNode.position).normalized);

                                    // The ammo gadget is used only against thieves, on a
                                    // def.ammoAggression roll, and before the shot so it can
                                    // affect it.
                                    if(ammoSlot != -1 && gadgetWheel.slots[ammoSlot].anyRemaining && UnityEngine.Random.value <= def.ammoAggression && targetPawn is Thief)
                                    {
                                        ActivateGadget(ammoSlot, GadgetActivationFlags.None);
                                    }

                                    Shoot(ray, rifle, _impact);

                                    // After ammoClip shots, firing waits for reloadTime through
                                    // UpdateReload.
                                    shotCount++;
                                    if(shotCount >= rifle.ammoClip)
                                    {
                                        _reloading = true;
                                        reloadTimer = rifle.reloadTime;
                                    }
                                    _impact = 255;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tracks the scope state so UpdateTarget does not trigger it again while it is active.
    /// </summary>
    protected override void OnGadgetActivated(int index)
    {
        if(index == scopeSlot)
        {
            scopeActive = true;
        }
    }

    protected override void OnGadgetDeactivated(int index)
    {
        if(index == scopeSlot)
        {
            scopeActive = false;
        }
    }
}
