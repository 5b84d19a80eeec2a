/*
 * Drives an AI-controlled thief as a set of parallel coroutines, each acting only while the shared
 * state field holds its value. In cover, the bot picks the next cover point and decides whether to
 * run, taunt, use a gadget or defuse a trap. While running, it handles slides, tip-toeing,
 * sprinting and dodging; taunting and tip-toeing hand control back to cover or running when their
 * exit conditions hold. Three background loops refresh cached sniper attention, time pressure and
 * nearby-trap fields at jittered intervals for the deciders to read. Startup launches all seven
 * coroutines, and a kill or escape stops them until a revive restarts them.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;

public class ThiefBot : ThiefController
{
    #region Constants
    /// <summary>
    /// Dot-product thresholds handed to the sniper's IsLookingAt. The closer to 1, the more exactly
    /// the aim must point at this thief, so the 0.9999 check is the tighter of the two.
    /// </summary>
    private const float LOOKING_AT_ME_CLOSELY_DOT = 0.9999f;
    private const float LOOKING_AT_ME_DOT = 0.99f;

    /// <summary>
    /// Range of random delays between sniper-state polls, which keeps the poll out of step with the
    /// decision coroutines.
    /// </summary>
    private const float LOOKING_AT_ME_MIN_REACTION_TIME = 0.01f;
    private const float LOOKING_AT_ME_MAX_REACTION_TIME = 0.4f;

    /// <summary>
    /// Seconds, picked at random in this range, during which no bot may use another distract gadget
    /// after one is used.
    /// </summary>
    private const float MIN_DISTRACT_TIME = 2.0f;
    private const float MAX_DISTRACT_TIME = 7.0f;

    /// <summary>
    /// Seconds held back from the end of the match: time pressure is measured against duration
    /// minus this margin, so it reaches 1 that many seconds early.
    /// </summary>
    private const float TIME_PRESSURE_MIN_MARGIN = 10.0f;
    private const float TIME_PRESSURE_MIN_REACTION_TIME = 0.01f;
    private const float TIME_PRESSURE_MAX_REACTION_TIME = 0.4f;
    /// <summary>
    /// Shapes the time-pressure curve: the raw value is raised to 1 / log10(1.4), about 6.84. So
    /// 0.5 becomes roughly 0.009 and 0.9 roughly 0.49, keeping pressure low until late.
    /// </summary>
    private const float PRESSURE_FACTOR = 1.4f;

    /// <summary>
    /// Probability that a single defuse attempt goes ahead when a defusable trap is in range.
    /// </summary>
    private const float TRAP_DEFUSE_CHANCE = 0.5f;

    /// <summary>
    /// Seconds between trap scans when not tip-toeing, and the extra wait a coroutine yields after
    /// a successful defuse.
    /// </summary>
    private const float TRAP_UPDATE_TIME = 2.0f;
    private const float DEFUSE_TIME_COST = 1.0f;

    /// <summary>
    /// Cover scoring weights used by SelectNextCoverPoint; occupied destinations are scaled by
    /// OCCUPIED_WEIGHT plus LOOKING_AT_ME_DOT times time pressure.
    /// </summary>
    private const float DISTANCE_WEIGHT = 100.0f;
    private const float DISTANCE_TO_EXIT_WEIGHT = 20.0f;
    private const float COVER_DESTRUCTIBLE_WEIGHT = 0.5f;
    private const float OCCUPIED_WEIGHT = 0.01f;
    private const float IN_PANIC_WEIGHT = 3.0f;

    /// <summary>
    /// Random pause ranges after a gadget attempt succeeds, after one fails, and at the end of each
    /// in-cover pass.
    /// </summary>
    private const float MIN_WAIT_AFTER_GADGET = 0.1f;
    private const float MAX_WAIT_AFTER_GADGET = 3.0f;
    
    private const float MIN_WAIT_AFTER_GADGET_FAIL = 0.1f;
    private const float MAX_WAIT_AFTER_GADGET_FAIL = 3.0f;

    private const float MIN_WAIT_AFTER_UPDATE = 0.3f;
    private const float MAX_WAIT_AFTER_UPDATE = 2.0f;

    /// <summary>
    /// Stamina thresholds are lowered by this margin times the bot's run aggression, and scaled by
    /// STAMINA_RELOAD_MULT while the sniper reloads.
    /// </summary>
    private const float STAMINA_AGGRESSION_MARGIN = 0.05f;
    private const float STAMINA_RELOAD_MULT = 0.9f;

    /// <summary>
    /// Stamina fractions the bot wants before leaving cover: half in panic while watched, 0.9
    /// otherwise, each reduced by the aggression margin.
    /// </summary>
    private const float MIN_PANIC_STAMINA = 0.5f;

    private const float MIN_BASIC_STAMINA = 0.9f;
    private const float MIN_LOOKED_AT_STAMINA = 0.9f;

    /// <summary>
    /// Stamina or health fraction below which the matching boost gadget is tried.
    /// </summary>
    private const float MIN_STAMINA_FOR_GADGET = 0.9f;
    private const float MIN_HEALTH_FOR_GADGET = 0.8f;

    /// <summary>
    /// Drop gadgets are only tried before the bot has entered this many covers, and distract
    /// gadgets before it has entered six.
    /// </summary>
    private const int MAX_COVER_POINTS_FOR_DROP = 3;
    private const int MAX_COVER_POINTS_FOR_DISTRACT = 6;

    /// <summary>
    /// Each cover score is multiplied by one plus a random value in this range times the def's
    /// destination fuzz.
    /// </summary>
    private const float MIN_DESTINATION_FUZZ = -2.0f;
    private const float MAX_DESTINATION_FUZZ = 2.0f;

    /// <summary>
    /// Base scores compared in DoRunning to choose between sprinting and dodging; either must reach
    /// its minimum value to be acted on.
    /// </summary>
    private const float SPRINT_WEIGHT = 10.0f;
    private const float DODGE_WEIGHT = 10.0f;

    /// <summary>
    /// Dodge cooldown bounds. The minimum also applies right after a run starts, and is how long a
    /// dodge lasts before EndJump.
    /// </summary>
    private const float MIN_DODGE_DELAY = 0.4f;
    private const float MAX_DODGE_DELAY = 6.0f;

    private const float MIN_SLIDE_DELAY = 0.1f;

    private const float SPRINT_MARGIN = 1.0f;
    private const float MIN_SPRINT_DELAY = 0.3f;

    private const float MIN_SPRINT_VAL = 1.0f;
    private const float MIN_DODGE_VAL = 1.0f;

    /// <summary>
    /// Multiplies sprint and dodge scores while the sniper is looking closely at, or looking at,
    /// this thief.
    /// </summary>
    private const float LOOKING_CLOSELY_SCALE = 3.0f;
    private const float LOOKING_SCALE = 2.0f;

    /// <summary>
    /// A trap counts as close enough to tip-toe past when the thief is within its trigger radius
    /// times this factor.
    /// </summary>
    private const float TRAP_DETECTION_MARGIN = 3.0f;

    /// <summary>
    /// Base chance per check of dropping a disguise while running; the rest of the probability
    /// scales with time pressure.
    /// </summary>
    private const float CHANCE_TO_LEAVE_DISGUISE = 0.05f;

    private const float MIN_TIME_TO_LEAVE_DISGUISE = 0.5f;
    private const float MAX_TIME_TO_LEAVE_DISGUISE = 2.0f;

    /// <summary>
    /// A taunt ends when the sniper watches the thief while stamina is at least 80%, or when
    /// adrenaline is full.
    /// </summary>
    private const float MAX_STAMINA_PCT_TO_QUIT = 0.8f;
    private const float MAX_ADRENALINE_PCT_TO_QUIT = 1.0f;

    private const float MIN_SLIDE_TIME = 0.30f;

    /// <summary>
    /// Seconds to hold tip-toes before checking whether the avoided trap has been cleared.
    /// </summary>
    private const float MIN_TIP_TOES_TIME = 0.3f;
    private const float MAX_TIP_TOES_TIME = 2.0f;
    #endregion

    /// <summary>
    /// Gadget categories the bot reasons about. Each value indexes both gadgets[] and the def's
    /// gadgetAggression, and NUM_TYPES sizes the array.
    /// </summary>
    public enum GadgetType
    {
        STAMINA,
        HEALTH,
        DISGUISE,
        DISTRACT,
        DROP,
        TRAP,
        OTHER,
        NUM_TYPES
    }

    /// <summary>
    /// Which decision coroutine is active; each Do* loop keeps running but acts only while this
    /// matches its own state.
    /// </summary>
    private enum State
    {
        AtStart,
        InCover,
        Running,
        Taunting,
        TipToes
    }

    /// <summary>
    /// The Conditional attribute strips calls to this method unless VERBOSE_THIEF_BOT is defined,
    /// so their arguments are not evaluated in other builds either.
    /// </summary>
    [Conditional("VERBOSE_THIEF_BOT")]
    void Spew(string text) { }

    /// <summary>
    /// Tuning for this bot; CanAct returns false until it is set, so the bot stays idle without it.
    /// </summary>
    private ThiefBotDef def;
    private State state;

    /// <summary>
    /// Cached by UpdateSniperState and read by the decision coroutines, so they can lag the sniper
    /// by around 0.4 seconds.
    /// </summary>
    private bool sniperLookingAtMe = false;
    private bool sniperLookingCloselyAtMe = false;
    private bool sniperReloading = false;
    /// <summary>
    /// Kept in 0..1 by UpdateTimePressure. invTimePressure is 1 minus it and shrinks stamina
    /// thresholds as time runs out.
    /// </summary>
    private float timePressure = 0.0f;
    private float invTimePressure = 1.0f;

    /// <summary>
    /// Set once in Start; used as the speed and drain in the stamina-versus-distance estimates for
    /// cover scoring and sprinting.
    /// </summary>
    private float sprintSpeed;
    private float sprintStaminaDrain;

    /// <summary>
    /// Written by UpdateNearestTrap. nearbyTrapDist ends as a plain distance; nearbyTrapDOT is the
    /// dot of the direction to the trap with the thief's forward, where 1 means dead ahead.
    /// </summary>
    private SniperTrap nearbyTrap;
    private float nearbyTrapDist;
    private float nearbyTrapDOT;

    /// <summary>
    /// Set once the bot leaves a disguise while running; afterwards DoInCover stops trying disguise
    /// gadgets.
    /// </summary>
    private bool noMoreDisguises = false;

    /// <summary>
    /// Wheel slot index for each GadgetType, or -1 when none is equipped; filled by UpdateGadgets.
    /// </summary>
    private int[] gadgets = new int[(int)GadgetType.NUM_TYPES];
    /// <summary>
    /// Allows at most one gadget per cover stay; EnterInCover clears it.
    /// </summary>
    private bool usedGadget = false;

    /// <summary>
    /// Static, so the distract cooldown and the one-drop rule are shared by every ThiefBot; Start
    /// clears usedDrop each time any bot starts.
    /// </summary>
    private static float noDistractUntilAfter = 0.0f;
    private static bool usedDrop = false;

    /// <summary>
    /// Cover score multipliers indexed by the destination's height value 0, 1 or 2.
    /// </summary>
    private readonly float[] COVER_HEIGHT_WEIGHT = new float[] { 0.8f, 1.0f, 1.1f };

    public void SetThiefBotDef(ThiefBotDef d)
    {
        def = d;
    }

    /// <summary>
    /// Unsubscribes the handlers added in Start, so the thief no longer calls into a destroyed bot.
    /// </summary>
    protected void OnDestroy()
    {
        if (thief != null)
        {
            thief.OnThiefKilled -= OnThiefKilled;
            thief.OnThiefRevived -= OnThiefRevived;
            thief.OnThiefEscaped -= OnThiefEscaped;
        }
    }

    /// <summary>
    /// Subscribes to the thief's lifecycle events before Startup, so kill, revive and escape drive
    /// the coroutines. sprintSpeed is agent.speed scaled by the walkSpeed parameter, read once
    /// here.
    /// </summary>
    protected void Start()
    {
        base.Start();

        thief.OnThiefKilled += OnThiefKilled;
        thief.OnThiefRevived += OnThiefRevived;
        thief.OnThiefEscaped += OnThiefEscaped;

        sprintSpeed = agent.speed * GameController.parameters.walkSpeed;
        sprintStaminaDrain = sprintingDrain;

        usedDrop = false;

        Startup();
    }

    /// <summary>
    /// Starts the four state coroutines and three sensing loops, and re-reads the gadget slots.
    /// Revival calls it again after a kill has stopped every coroutine.
    /// </summary>
    void Startup()
    {
        StartCoroutine(DoInCover());
        StartCoroutine(DoRunning());
        StartCoroutine(DoTaunting());
        StartCoroutine(DoTipToes());
        StartCoroutine(UpdateSniperState());
        StartCoroutine(UpdateTimePressure());
        StartCoroutine(UpdateNearestTrap());

        state = State.AtStart;

        UpdateGadgets();
    }

    /// <summary>
    /// StopAllCoroutines ends every loop Startup began, even one mid-wait; AtStart is a state no
    /// decision coroutine acts on.
    /// </summary>
    void Shutdown()
    {
        StopAllCoroutines();

        state = State.AtStart;
    }

    private void OnThiefKilled()
    {
        Shutdown();
    }

    private void OnThiefRevived()
    {
        Startup();
    }

    private void OnThiefEscaped()
    {
        Shutdown();
    }

    /// <summary>
    /// Reaching a destination puts the bot in InCover and counts a new cover entry.
    /// </summary>
    public override void Arrived()
    {
        base.Arrived();

        EnterInCover(false);
    }

    /// <summary>
    /// Gate for the decision coroutines: the bot acts only in play and in game, with a def
    /// assigned. It must not be teleporting, knocked out, frozen, working, or using or preparing a
    /// gadget.
    /// </summary>
    private bool CanAct()
    {
        return (!inTeleport && thief.gameController.state == GameState.Play && thief.inGame && thief.knockoutState == 0 && !thief.isFrozen && !thief.isWorking &&
                !thief.isUsingGadget && prepGadget == -1 && def != null);
    }

    /// <summary>
    /// Polls the sniper at a random 0.01–0.4 s interval. The cached values keep their last reading
    /// while the game is not in play or there is no sniper.
    /// </summary>
    private IEnumerator UpdateSniperState()
    {
        while (true)
        {
            if (thief.gameController.sniper != null && GameController.instance.state == GameState.Play)
            {
                sniperLookingAtMe = thief.gameController.sniper.IsLookingAt(thief, LOOKING_AT_ME_DOT);
                sniperLookingCloselyAtMe = thief.gameController.sniper.IsLookingAt(thief, LOOKING_AT_ME_CLOSELY_DOT);
                sniperReloading = thief.gameController.sniper.reloading;
            }

            // avoid a synchronized update with the AI coroutines
            float time = Random.Range(LOOKING_AT_ME_MIN_REACTION_TIME, LOOKING_AT_ME_MAX_REACTION_TIME);
            yield return new WaitForSeconds(time);
        }
    }

    /// <summary>
    /// Recomputes time pressure from scratch each pass, so the curve applied at the end is never
    /// compounded. Clock pressure is elapsed play time over duration minus 10 s; for example,
    /// duration 180 and timer 85 give 0.5.
    /// </summary>
    private IEnumerator UpdateTimePressure()
    {
        while (true)
        {
            if (GameController.instance.state == GameState.Play)
            {
                timePressure = Mathf.Clamp01(GameController.instance.gamePlayTimer / (GameController.parameters.duration - TIME_PRESSURE_MIN_MARGIN));

                // If no exit is active, closestExitDist stays at float.MaxValue and the distance
                // term is skipped, leaving only the clock-based pressure.
                if (coverPoint != null)
                {
                    // find the closest exit
                    float closestExitDist = float.MaxValue;
                    for (int i = 0; i < CoverPoint.exits.Count; ++i)
                    {
                        CoverPoint exit = CoverPoint.exits[i];
                        if (exit != null && exit.isActiveAndEnabled)
                        {
                            float dist = (coverPoint.transform.position - exit.transform.position).magnitude;
                            if (dist < closestExitDist)
                            {
                                closestExitDist = dist;
                            }
                        }
                    }

                    // Distance pressure rises toward 1 when the time left is shorter than the walk
                    // to the nearest exit. For example, 40 units at speed 4 needs about 10 s; with
                    // 5 s left, pressure is 1 - 0.5 = 0.5. The larger of clock and distance
                    // pressure is kept.
                    float timeToWalk = closestExitDist / (defaultAgentSpeed * GameController.parameters.walkSpeed) + TIME_PRESSURE_MIN_REACTION_TIME;
                    float timeLeft = GameController.parameters.duration - TIME_PRESSURE_MIN_MARGIN - GameController.instance.gamePlayTimer;
                    float distTimePressure = 1.0f - Mathf.Clamp01(timeLeft / timeToWalk);
                    if (closestExitDist < float.MaxValue) timePressure = Mathf.Max(distTimePressure, timePressure);
                }

                // The power curve and invTimePressure are applied even when no cover point is
                // known.
                timePressure = Mathf.Pow(timePressure, 1 / Mathf.Log10(PRESSURE_FACTOR));
                invTimePressure = 1.0f - timePressure;
            }

            yield return new WaitForSeconds(Random.Range(TIME_PRESSURE_MIN_REACTION_TIME, TIME_PRESSURE_MAX_REACTION_TIME));
        }
    }

    /// <summary>
    /// Scans traps each pass, comparing squared distances against the square of the larger defuse
    /// range, and skips traps already defused or tagged thumper. It rescans every frame while the
    /// thief is on tip-toes, otherwise every two seconds.
    /// </summary>
    private IEnumerator UpdateNearestTrap()
    {
        while (true)
        {
            if (GameController.instance.state == GameState.Play)
            {
                var range = Mathf.Max(GameController.parameters.trapDefuseRange, gadgetDefuseRange);
                range *= range;

                nearbyTrap = null;
                float closestDist = float.MaxValue;
                var traps = SignalGrid.List<SniperTrap>();
                for (int i = 0; i < traps.Count; ++i)
                {
                    var t = traps[i];
                    float dist = (t.transform.position - thief.position).sqrMagnitude;
                    if (!t.defused && t.tag != "thumper" && dist <= range && dist < closestDist)
                    {
                        nearbyTrap = t;
                        nearbyTrapDist = dist;
                        nearbyTrapDOT = Vector3.Dot((t.transform.position - thief.position).normalized, thief.transform.forward);
                    }
                }
                // Turns the stored squared distance into a plain distance for the tip-toe range
                // check in DoRunning.
                nearbyTrapDist = Mathf.Sqrt(nearbyTrapDist);
            }

            if (thief.onTipToes)
            {
                yield return null;
            }
            else
            {
                yield return new WaitForSeconds(TRAP_UPDATE_TIME);
            }
        }
    }

    /// <summary>
    /// Returns a one-second wait after a defuse, else null. Coroutines yield the result, and
    /// yielding null waits a single frame. The distance is re-measured because the cached scan can
    /// be up to two seconds old.
    /// </summary>
    private WaitForSeconds AttemptToDefuseNearbyTrap()
    {
        if (nearbyTrap != null && nearbyTrap.isActive && nearbyTrap.canDefuse)
        {
            float maxRange = Mathf.Max(GameController.parameters.trapDefuseRange, gadgetDefuseRange);
            if (Random.value <= TRAP_DEFUSE_CHANCE)
            {
                float dist = (nearbyTrap.transform.position - thief.position).magnitude;
                if (dist <= maxRange)
                {
                    nearbyTrap.Defuse();
                    nearbyTrap = null;
                    return new WaitForSeconds(DEFUSE_TIME_COST);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Maps the first three wheel slots to categories by data type or tag; when two slots share a
    /// category, the later slot index wins. It runs only from Startup, so later changes to the
    /// wheel are not seen.
    /// </summary>
    void UpdateGadgets()
    {
        for (int i = 0; i < (int)GadgetType.NUM_TYPES; ++i)
        {
            gadgets[i] = -1;
        }

        for (int i = 0; i < 3; ++i)
        {
            GadgetSlot slot = thief.gadgetWheel.slots[i];
            if (slot == null)
            {
                continue;
            }

            if (slot.constData.tag == "staminaboost" || slot.constData.tag == "staminease")
            {
                gadgets[(int)GadgetType.STAMINA] = i;
            }
            else if (slot.constData.tag == "healthboost" || slot.constData.tag == "health")
            {
                gadgets[(int)GadgetType.HEALTH] = i;
            }
            else if (slot.constData is DisguiseGadgetData || slot.constData is GroundhogGadgetData)
            {
                gadgets[(int)GadgetType.DISGUISE] = i;
            }
            else if (slot.constData.tag == "jammer" || slot.constData.tag == "decoy" || slot.constData.tag == "launch")
            {
                gadgets[(int)GadgetType.DISTRACT] = i;
            }
            else if (slot.constData is ParachuteGadgetData || slot.constData.tag == "buddy")
            {
                gadgets[(int)GadgetType.DROP] = i;
            }
            else if (slot.constData.tag == "trapdetect" || slot.constData.tag == "emp" || slot.constData.tag == "hotpants")
            {
                gadgets[(int)GadgetType.TRAP] = i;
            }
            else
            {
                gadgets[(int)GadgetType.OTHER] = i;
            }
        }
    }

    /// <summary>
    /// Runs a chain of gates, each checked only if the earlier ones passed. They are the aggression
    /// roll, pending prep and groundhog state, one gadget per cover, the shared distract cooldown,
    /// and an equipped, activatable slot. Then come the one-drop rule, an active game jam for
    /// jammers, and a time-pressure roll for slowing disguises. Only when all pass is the gadget
    /// prepared and true returned.
    /// </summary>
    private bool AttemptToUseGadget(GadgetType type)
    {
        bool canUse = true;

        // def.gadgetAggression acts as a per-type probability: with 0.3, any roll above 0.3 (70%
        // of the time) refuses.
        if (prepGadget != -1 || Random.value > def.gadgetAggression[(int)type] || thief.isGroundHoggin)
        {
            canUse = false;
        }
        
        if (canUse)
        {
            if (usedGadget)
            {
                canUse = false;
            }
        }

        if (canUse)
        {
            if (type == GadgetType.DISTRACT && (noDistractUntilAfter >= Time.timeSinceLevelLoad))
            {
                canUse = false;
            }
        }

        int index = (int)type;
        int gadgetIx = 0;
        if (canUse)
        {
            gadgetIx = gadgets[index];
            if (gadgetIx == -1)
            {
                canUse = false;
            }
        }

        GadgetSlot gadgetSlot = null;
        bool isDrop = false;
        if (canUse)
        {
            gadgetSlot = thief.gadgetWheel.slots[gadgetIx];
            isDrop = gadgetSlot.constData is ParachuteGadgetData;

            if (gadgetSlot == null || !gadgetSlot.canActivate)
            {
                canUse = false;
            }
        }

        if (canUse)
        {
            if (usedDrop && isDrop)
            {
                canUse = false;
            }
        }

        if (canUse)
        {
            if (gameController.gameJamCount > 0 && gadgetSlot.constData.tag == "jammer")
            {
                canUse = false;
            }
        }

        if (canUse)
        {
            // Slowing disguises are used with chance invTimePressure / slowGadgetTimePressureMult;
            // for example, 0.8 / 2 gives 40%, and the chance falls as time runs short.
            if (type == GadgetType.DISGUISE && gadgetSlot.constData.tag == "disguise" && gadgetSlot.constData.speedMul < 1.0f)
            {
                if (Random.value >= (invTimePressure / def.slowGadgetTimePressureMult))
                {
                    canUse = false;
                }
            }
        }

        if (canUse)
        {
            GadgetSlot slot = GetGadget(gadgetIx);
            if (!slot.canActivate)
            {
                return false;
            }

            GadgetData data = slot.constData;
            int srpisei;
            // If the slot picks a surprise variant, the thief switches to it and constData is
            // re-read, so the prepared data matches.
            if ((srpisei = slot.SelectSurprise(-1)) >= 0)
            {
                thief.SelectSurprise(gadgetIx, srpisei);
                data = slot.constData;
            }
            PrepGadget(gadgetIx, data);
            canUse = true;

            usedGadget = canUse;

            // Only parachute-type drops set the shared usedDrop flag; a distract starts a 2–7 s
            // cooldown for every bot.
            if (isDrop)
            {
                usedDrop = true;
            }
            else if (type == GadgetType.DISTRACT)
            {
                noDistractUntilAfter = Time.timeSinceLevelLoad + Random.Range(MIN_DISTRACT_TIME, MAX_DISTRACT_TIME);
            }
        }

        return canUse;
    }

    /// <summary>
    /// Skips the base per-frame update while teleporting.
    /// </summary>
    protected void Update()
    {
        if (!inTeleport)
        {
            base.Update();
        }
    }

    /// <summary>
    /// Counts cover arrivals; distract is tried only while this is below six, and drop only while
    /// it is below three.
    /// </summary>
    private int numCoversEntered = 0;

    /// <summary>
    /// Returning from a taunt does not count as a new cover. Clearing usedGadget lets
    /// AttemptToUseGadget succeed once more during this stay.
    /// </summary>
    private void EnterInCover(bool fromTaunt)
    {
        if (!fromTaunt)
        {
            if (thief.isDodging)
            {
            }

            ++numCoversEntered;
        }

        state = State.InCover;

        usedGadget = false;
    }

    /// <summary>
    /// Chosen by SelectNextCoverPoint; the target for InitRunning and for the sprint distance
    /// estimate.
    /// </summary>
    CoverPoint nextCover;

    /// <summary>
    /// Static map from each thief to the cover it last chose, shared by all bots so each can
    /// down-weight destinations that others want.
    /// </summary>
    internal static readonly Dictionary<Thief, CoverPoint> thiefDesiredDestinations = new Dictionary<Thief, CoverPoint>(4);

    /// <summary>
    /// Scores each active destination of the current cover and keeps the highest; in panic it
    /// starts from the cover closest to the thief. Returns false only with no thief or no starting
    /// cover. It returns true with nextCover null when no destination is active, and records that
    /// null in the shared map too.
    /// </summary>
    private bool SelectNextCoverPoint()
    {
        if (thief == null)
        {
            return false;
        }

        nextCover = null;

        var cur = coverPoint;
        if (thief.isInPanic)
        {
            cur = CoverPoint.FindClosest(thief.position) ?? cur;
        }

        if (cur == null)
        {
            return false;
        }

        int count = cur.destinations.Length;
        if (count > 0)
        {
            float coverVal = 0.0f;
            float maxCoverVal = float.MinValue;

            // Reduced to distances, the base score is 100 × secondsOfStamina × sprintSpeed /
            // distance², so nearer covers score far higher. For example, secondsOfStamina 2,
            // sprintSpeed 5 and distance 10 give secondsToCover 2, ratio 1 and score 10.
            float secondsOfStamina = stamina / sprintStaminaDrain / sprintSpeed;

            CoverPoint destination = null;
            if (cur.destinations != null)
            {
                for (int i = 0; i < cur.destinations.Length; ++i)
                {
                    destination = cur.destinations[i];
                    if (destination == null || !destination.gameObject.activeSelf)
                    {
                        continue;
                    }

                    float distance = (cur.transform.position - destination.transform.position).magnitude;
                    float secondsToCover = distance / sprintSpeed;
                    float percentOfStamina = (secondsOfStamina / secondsToCover);

                    coverVal = (1.0f / distance) * DISTANCE_WEIGHT * percentOfStamina;
                    coverVal *= COVER_HEIGHT_WEIGHT[(int)destination.height];
                    coverVal *= (destination.destructible) ? COVER_DESTRUCTIBLE_WEIGHT : 1.0f;

                    // Squared distance from the destination to the nearest active exit. It stays
                    // at float.MaxValue when no exit is active, which makes the exit terms
                    // negligible.
                    float closestDist = float.MaxValue;
                    if (CoverPoint.exits != null)
                    {
                        for (int e = 0; e < CoverPoint.exits.Count; ++e)
                        {
                            var exit = CoverPoint.exits[e];
                            if (exit != null && exit.isActiveAndEnabled)
                            {
                                float dist = (destination.transform.position - exit.transform.position).sqrMagnitude;
                                if (dist < closestDist)
                                {
                                    closestDist = dist;
                                }
                            }
                        }
                    }

                    if (thief.isInPanic && closestDist != 0.0f)
                    {
                        coverVal += 1.0f / (closestDist * IN_PANIC_WEIGHT);
                    }

                    // A zero squared distance means the destination sits on an exit; that bonus
                    // grows with time pressure, up to 20.
                    if (closestDist != 0.0f)
                    {
                        coverVal += 1.0f / closestDist * DISTANCE_TO_EXIT_WEIGHT;
                    }
                    else
                    {
                        coverVal += DISTANCE_TO_EXIT_WEIGHT * timePressure;
                    }

                    // Each other thief wanting this destination, and a lease held by another pawn,
                    // multiply the score by 0.01 + 0.99 × timePressure. That is 0.01 early and no
                    // penalty at full pressure. Final destinations skip this penalty.
                    if (destination.type != CoverType.FinalDestination)
                    {
                        // check to see if nobody is there
                        foreach (var c in thiefDesiredDestinations)
                        {
                            if (c.Key != thief)
                            {
                                if (c.Value == destination)
                                {
                                    coverVal *= OCCUPIED_WEIGHT + LOOKING_AT_ME_DOT * timePressure;
                                }
                            }
                        }

                        int leasedThiefId = -1;
                        if (gameController.GetLease(destination.coverID, out leasedThiefId))
                        {
                            if (leasedThiefId != thief.pawnID)
                            {
                                coverVal *= OCCUPIED_WEIGHT + LOOKING_AT_ME_DOT * timePressure;
                            }
                        }
                    }

                    // amp of a little bit of random fuzz
                    coverVal += coverVal * Random.Range(MIN_DESTINATION_FUZZ, MAX_DESTINATION_FUZZ) * def.destinationFuzz;

                    if (coverVal > maxCoverVal)
                    {
                        maxCoverVal = coverVal;
                        nextCover = destination;
                    }
                }
            }
        }

        thiefDesiredDestinations[thief] = nextCover;

        return true;
    }

    /// <summary>
    /// Main decision loop, run every 0.3–2 s. In the tutorial with bots held, the bot only taunts
    /// while a running screen is up. Otherwise, in cover and able to act, it picks a next cover,
    /// then branches on panic, whether a next cover exists, and how closely the sniper watches.
    /// Stamina tests compare staminaPCT with a threshold times invTimePressure, so rising pressure
    /// lets the bot leave with less stamina. Gadget or-chains stop at the first attempt that
    /// succeeds.
    /// </summary>
    private IEnumerator DoInCover()
    {
        while (true)
        {
            // Taunting needs high cover or none, and no gadget being prepared.
            bool canTaunt = CanTaunt(false) && (coverPoint == null || coverPoint.height == CoverHeight.High) && (-1 == prepGadget);
            
            if(Tutorial.TutorialManager.instance != null
                && Tutorial.TutorialScreen.instance.IsFlagSet("holdBots"))
            {
                if (state == State.InCover && Tutorial.TutorialScreen.IsRunningScreen() && CanTaunt(false) && (Random.value < def.tauntAggression))
                {
                    EnterTaunting();
                }
            }
            else
            {
                if (state == State.InCover && CanAct() && !Tutorial.TutorialScreen.IsRunningScreen())
                {
                    // Retries every frame until a starting cover exists; a true result can still
                    // leave nextCover null.
                    while (!SelectNextCoverPoint())
                    {
                        yield return null;
                    }

                    float staminaPCT = stamina / maxStamina;
                    float healthPCT = thief.health / thief.maxHealth; // Needed as this isn't updated until full refactor changes HP


                    // Panic mode mean don't play around, just go past to the next cover
                    if (thief.isInPanic)
                    {
                        // In panic, a close look sends the bot running at once, with no stamina
                        // test and no gadget.
                        if (sniperLookingCloselyAtMe && nextCover != null)
                        {
                            EnterRunning();
                        }
                        else if (sniperLookingAtMe && nextCover != null)
                        {
                            // With runAggression 1, the bar is 0.5 - 0.05 × 0.5 = 0.475. With no
                            // time pressure the bot needs over 47.5% stamina, or over about 42.8%
                            // while the sniper reloads; unwatched in panic, the bar is 0.95.
                            float testStamina = MIN_PANIC_STAMINA - STAMINA_AGGRESSION_MARGIN * MIN_PANIC_STAMINA * def.runAggression;
                            if (staminaPCT > testStamina * invTimePressure || (sniperReloading && staminaPCT > testStamina * STAMINA_RELOAD_MULT * invTimePressure))
                            {
                                EnterRunning();
                            }
                        }
                        else if (nextCover != null)
                        {
                            float testStamina = 1.0f - STAMINA_AGGRESSION_MARGIN * def.runAggression;
                            if (staminaPCT > testStamina * invTimePressure || (sniperReloading && staminaPCT > testStamina * STAMINA_RELOAD_MULT * invTimePressure))
                            {
                                EnterRunning();
                            }
                        }
                    }
                    else
                    {
                        if (nextCover != null)
                        {
                            if (sniperLookingCloselyAtMe)
                            {
                                // With runAggression 1 the bar is 0.95, higher than when merely
                                // watched. The bot tries a gadget, waits 0.1–3 s either way, then
                                // runs; below the bar, nothing happens this pass.
                                float testStamina = 1.0f - STAMINA_AGGRESSION_MARGIN * def.runAggression;
                                if (staminaPCT > testStamina * invTimePressure || (sniperReloading && staminaPCT > testStamina * STAMINA_RELOAD_MULT * invTimePressure))
                                {
                                    if ((staminaPCT < MIN_STAMINA_FOR_GADGET && AttemptToUseGadget(GadgetType.STAMINA))
                                        || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (!inDisguise && !noMoreDisguises && AttemptToUseGadget(GadgetType.DISGUISE))
                                        || AttemptToUseGadget(GadgetType.OTHER))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                    EnterRunning();
                                }
                            }
                            else if (sniperLookingAtMe)
                            {
                                // With runAggression 1 the bar is 0.9 - 0.045 = 0.855 of max
                                // stamina.
                                float testStamina = MIN_BASIC_STAMINA - STAMINA_AGGRESSION_MARGIN * MIN_BASIC_STAMINA * def.runAggression;
                                if (staminaPCT > testStamina * invTimePressure || (sniperReloading && staminaPCT > testStamina * STAMINA_RELOAD_MULT * invTimePressure))
                                {
                                    if ((staminaPCT < MIN_STAMINA_FOR_GADGET && AttemptToUseGadget(GadgetType.STAMINA))
                                        || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (numCoversEntered < MAX_COVER_POINTS_FOR_DISTRACT && AttemptToUseGadget(GadgetType.DISTRACT))
                                        || (!inDisguise && !noMoreDisguises && AttemptToUseGadget(GadgetType.DISGUISE))
                                        || AttemptToUseGadget(GadgetType.OTHER))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                    EnterRunning();
                                }
                                else if (canTaunt && staminaPCT < testStamina)
                                {
                                    if (UnityEngine.Random.value < def.tauntAggression)
                                    {
                                        EnterTaunting();
                                    }
                                    else if (AttemptToUseGadget(GadgetType.OTHER)
                                        || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (numCoversEntered < MAX_COVER_POINTS_FOR_DROP && AttemptToUseGadget(GadgetType.DROP)))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                }
                                else
                                {
                                    // Setting usedGadget afterwards blocks any further gadget for
                                    // this cover stay, whether or not one was used.
                                    if (AttemptToUseGadget(GadgetType.OTHER)
                                        || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (numCoversEntered < MAX_COVER_POINTS_FOR_DROP && AttemptToUseGadget(GadgetType.DROP)))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                    usedGadget = true;
                                }
                            }
                            else
                            {
                                float testStamina = MIN_BASIC_STAMINA - STAMINA_AGGRESSION_MARGIN * MIN_BASIC_STAMINA * def.runAggression;
                                // Unwatched, the test uses >= and has no allowance for the sniper
                                // reloading.
                                if (staminaPCT >= testStamina * invTimePressure)
                                {
                                    // Gadgets
                                    if ((staminaPCT < MIN_STAMINA_FOR_GADGET && AttemptToUseGadget(GadgetType.STAMINA))
                                        || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (numCoversEntered < MAX_COVER_POINTS_FOR_DISTRACT && AttemptToUseGadget(GadgetType.DISTRACT))
                                        || (!inDisguise && !noMoreDisguises && AttemptToUseGadget(GadgetType.DISGUISE))
                                        || AttemptToUseGadget(GadgetType.OTHER))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                    EnterRunning();
                                }
                                else if (canTaunt)
                                {
                                    if (UnityEngine.Random.value < def.tauntAggression)
                                    {
                                        EnterTaunting();
                                    }
                                    else if (AttemptToUseGadget(GadgetType.OTHER)
                                        || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (numCoversEntered < MAX_COVER_POINTS_FOR_DROP && AttemptToUseGadget(GadgetType.DROP)))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                }
                                else
                                {
                                    // Low stamina and no taunt: a trap gadget is tried only when a
                                    // trap was found nearby.
                                    if ((healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                        || (numCoversEntered < MAX_COVER_POINTS_FOR_DISTRACT && AttemptToUseGadget(GadgetType.DISTRACT))
                                        || (nearbyTrap != null && AttemptToUseGadget(GadgetType.TRAP))
                                        || AttemptToUseGadget(GadgetType.OTHER))
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                    }
                                    else
                                    {
                                        yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                    }
                                }
                            }
                        }
                        else if (sniperLookingAtMe)
                        {
                            // check stamina
                            if (canTaunt && staminaPCT < MIN_BASIC_STAMINA - STAMINA_AGGRESSION_MARGIN * MIN_BASIC_STAMINA * def.runAggression)
                            {
                                if (UnityEngine.Random.value < def.tauntAggression)
                                {
                                    EnterTaunting();
                                }
                                else if (AttemptToUseGadget(GadgetType.OTHER)
                                    || (healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                    || (numCoversEntered < MAX_COVER_POINTS_FOR_DROP && AttemptToUseGadget(GadgetType.DROP)))
                                {
                                    yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                                }
                            }
                            else
                            {
                                // With no next cover and either enough stamina or no taunt
                                // available, the pass is spent trying to defuse a trap.
                                yield return AttemptToDefuseNearbyTrap();
                            }
                        }
                        else if (canTaunt)
                        {
                            EnterTaunting();
                        }
                        else
                        {
                            if ((healthPCT < MIN_HEALTH_FOR_GADGET && AttemptToUseGadget(GadgetType.HEALTH))
                                || (numCoversEntered < MAX_COVER_POINTS_FOR_DISTRACT && AttemptToUseGadget(GadgetType.DISTRACT))
                                || (nearbyTrap != null && AttemptToUseGadget(GadgetType.TRAP))
                                || AttemptToUseGadget(GadgetType.OTHER))
                            {
                                yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET, MAX_WAIT_AFTER_GADGET));
                            }
                            else
                            {
                                yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_GADGET_FAIL, MAX_WAIT_AFTER_GADGET_FAIL));
                                // After the failed-gadget wait, falls back to a defuse attempt,
                                // which adds one second on success or one frame otherwise.
                                yield return AttemptToDefuseNearbyTrap();
                            }
                        }
                    }
                }
                else if (canTaunt && Tutorial.TutorialScreen.IsRunningScreen())
                {
                    // Reached when the main branch was skipped, for example while a tutorial
                    // running screen is up.
                    EnterTaunting();
                }
            }

            // Jittered pause between passes.
            yield return new WaitForSeconds(Random.Range(MIN_WAIT_AFTER_UPDATE, MAX_WAIT_AFTER_UPDATE));
        }
    }

    /// <summary>
    /// Ignored while a gadget is being prepared, so the bot stays in cover and DoInCover retries
    /// later. Resetting attemptedSlide allows one slide roll per run, and clearing the tip-toe flag
    /// ends any tip-toe.
    /// </summary>
    private void EnterRunning()
    {

        if (thief.isDodging)
        {

        }

        if (prepGadget != -1) return;
        state = State.Running;
        attemptedSlide = false;

        thief.SetThiefFlags(ThiefFlags.TipToe, false);

        InitRunning();
    }

    private SniperTrap avoidingTrap;

    /// <summary>
    /// Starts travel to nextCover and holds off dodging for 0.4 s and sprinting for 0.3 s from now.
    /// </summary>
    private void InitRunning()
    {
        TravelTo(nextCover);

        noDodgingUntilAfter = Time.timeSinceLevelLoad + MIN_DODGE_DELAY;
        noSprintingUntilAfter = Time.timeSinceLevelLoad + MIN_SPRINT_DELAY;
    }

    private float noDodgingUntilAfter = 0.0f;
    private float noSprintingUntilAfter = 0.0f;

    private float noTipToeUntilAfter = 0.0f;

    private bool attemptedSlide = false;

    private float noLeaveDisguiseUntilAfter = 0.0f;

    /// <summary>
    /// Per-frame driver while running. tryToSprint is cleared every frame, so sprinting continues
    /// only while the sprint branch keeps choosing it. The order of priority is a slide roll once
    /// per run, then tip-toeing near a passable trap, then sprint versus dodge, with a defuse
    /// attempt when neither wins.
    /// </summary>
    private IEnumerator DoRunning()
    {
        while (true)
        {
            tryToSprint = false;
            if (state == State.Running && CanAct() && !Tutorial.TutorialScreen.IsRunningScreen())
            {
                // While the thief still reports being in cover, travel is re-issued each frame,
                // which also restarts the dodge and sprint delays.
                if (inCover) InitRunning();

                // Checked every 0.5–2 s, and only disguises backed by DisguiseGadgetData are left.
                // The chance is 0.05 + 0.95 × timePressure × slowGadgetTimePressureMult; for
                // example, pressure 0.5 and multiplier 1 give 0.525.
                if (inDisguise && Time.timeSinceLevelLoad >= noLeaveDisguiseUntilAfter)
                {
                    var slot = thief.gadgetWheel.slots[thief.disguiseIndex];
                    var dsg = slot.constData as DisguiseGadgetData;
                    if (dsg != null && Random.value <= (CHANCE_TO_LEAVE_DISGUISE + (1.0f - CHANCE_TO_LEAVE_DISGUISE) * timePressure * def.slowGadgetTimePressureMult))
                    {
                        ExitDisguise();
                        noMoreDisguises = true;
                    }
                    noLeaveDisguiseUntilAfter = Time.timeSinceLevelLoad + Random.Range(MIN_TIME_TO_LEAVE_DISGUISE, MAX_TIME_TO_LEAVE_DISGUISE);
                }

                // attemptedSlide is set even when the roll fails, so each run gets a single slide
                // chance.
                if (canSlide && !attemptedSlide)
                {
                    if (Random.value <= def.slideAggression)
                    {
                        Slide();
                        yield return new WaitForSeconds(MIN_SLIDE_DELAY);
                    }

                    attemptedSlide = true;
                }
                else if (!sprinting && nearbyTrap != null && nearbyTrapDist <= nearbyTrap.triggerRadius * TRAP_DETECTION_MARGIN && canTipToe &&
                         nearbyTrap.canTipToePast && noTipToeUntilAfter <= Time.timeSinceLevelLoad)
                {
                    if (Random.value <= def.tipToeAggression)
                    {
                        EnterTipToes();
                    }
                }
                else
                {
                    // 3 under a close look, 2 when watched, otherwise 1; scales both the sprint
                    // and dodge scores.
                    float lookingAtMeScale = sniperLookingCloselyAtMe ? LOOKING_CLOSELY_SCALE : (sniperLookingAtMe ? LOOKING_SCALE : 1.0f);

                    float shouldSprint = 0.0f;
                    if (CanSprint() && noSprintingUntilAfter <= Time.timeSinceLevelLoad)
                    {
                        // The score is a full 10 with adrenaline, or when stamina outlasts the
                        // trip scaled by invTimePressure. Otherwise it scales with the
                        // stamina-to-trip ratio; for example, ratio 0.5 while watched gives 10 × 2
                        // × 0.5 = 10.
                        float distanceToCover = (thief.position - nextCover.transform.position).magnitude + SPRINT_MARGIN;
                        float secondsToCover = distanceToCover / sprintSpeed;
                        float secondsOfStamina = (stamina / sprintStaminaDrain) / sprintSpeed;

                        // can we sprint at all that high?
                        if ((adrenaline > 0.01f) || (secondsOfStamina > secondsToCover * invTimePressure))
                        {
                            shouldSprint = SPRINT_WEIGHT;
                        }
                        else
                        {
                            shouldSprint = SPRINT_WEIGHT * lookingAtMeScale * (secondsOfStamina / secondsToCover);
                        }

                        float facingCoverDOT = Vector3.Dot(thief.transform.forward, (nextCover.transform.position - thief.position).normalized);
                        // Facing away from the cover makes the score zero or negative, so there is
                        // no sprint. A trap dead ahead (dot 1) zeroes it, and one directly behind
                        // (dot -1) doubles it.
                        shouldSprint *= facingCoverDOT * (1.0f - (nearbyTrap != null ? nearbyTrapDOT : 0.0f)) * def.sprintAggression;
                    }

                    // Dodge scores 10 × lookingAtMeScale × dodgeAggression when the thief moves
                    // faster than 1, can dodge, is not already dodging and is past the cooldown;
                    // otherwise 0. For example, unwatched, a sprint score of 9 against a dodge of
                    // 5 chooses sprint.
                    float shouldDodge = DODGE_WEIGHT * (agent.speed > MIN_SPRINT_VAL && CanDodge() && !thief.isDodging && Time.timeSinceLevelLoad > noDodgingUntilAfter ? 1.0f : 0.0f) * lookingAtMeScale;
                    shouldDodge *= def.dodgeAggression;

                    if (shouldSprint > shouldDodge && shouldSprint >= MIN_SPRINT_VAL)
                    {
                        tryToSprint = true;
                    }
                    else if (shouldSprint <= shouldDodge && shouldDodge >= MIN_DODGE_VAL)
                    {
                        // After winning the comparison, the jump still needs a second roll against
                        // dodgeAggression.
                        if (UnityEngine.Random.value < def.dodgeAggression)
                        {
                            TryToJump();
                        }

                        // A dodge lasts 0.4 s before EndJump. A new 0.4–6 s cooldown then starts
                        // even if no jump happened.
                        if (thief.isDodging)
                        {
                            yield return new WaitForSeconds(MIN_DODGE_DELAY);
                            thief.EndJump();
                        }

                        noDodgingUntilAfter = Time.timeSinceLevelLoad + UnityEngine.Random.Range(MIN_DODGE_DELAY, MAX_DODGE_DELAY);
                    }
                    else
                    {
                        yield return AttemptToDefuseNearbyTrap();
                    }
                }
            }

            yield return null;
        }
    }

    private void EnterTaunting()
    {
        state = State.Taunting;
    }

    /// <summary>
    /// Polls every 0.3 s. On a tutorial running screen, it taunts for one random span, returns to
    /// cover and idles 1–3 s. Otherwise it keeps taunting in random spans until the sniper looks
    /// closely, watches while stamina is at least 80%, adrenaline is full, or taunting is no longer
    /// allowed.
    /// </summary>
    private IEnumerator DoTaunting()
    {
        while (true)
        {
            if (state == State.Taunting && CanAct())
            {
                if (Tutorial.TutorialScreen.IsRunningScreen())
                {
					Taunt(true);
					float minTime = def.minTauntSeconds;
                    // Max is clamped to at least min so the random range is never reversed.
                    float maxTime = Mathf.Max(minTime, def.maxTauntSeconds);
                    yield return new WaitForSeconds(UnityEngine.Random.Range(minTime, maxTime));
					Taunt(false);
					yield return new WaitForSeconds(0.3f);
                    EnterInCover(true);
                    yield return new WaitForSeconds(UnityEngine.Random.Range(1.0f, 3.0f));
				}
				else
				{
					float staminaPCT = stamina / maxStamina;
					if (sniperLookingCloselyAtMe || (sniperLookingAtMe && staminaPCT >= MAX_STAMINA_PCT_TO_QUIT) ||
						(adrenaline / thief.maxAdrenaline) >= MAX_ADRENALINE_PCT_TO_QUIT || !CanTaunt(false))
					{
						Taunt(false);
						yield return new WaitForSeconds(0.3f);
						EnterInCover(true);
					}
					else
					{
						Taunt(true);
						float minTime = def.minTauntSeconds;
						float maxTime = Mathf.Max(minTime, def.maxTauntSeconds);
						yield return new WaitForSeconds(UnityEngine.Random.Range(minTime, maxTime));
					}
				}
            }

            yield return new WaitForSeconds(0.3f);
        }
    }

    /// <summary>
    /// Remembers the trap to wait out and clears sprinting; tipToesStarted makes DoTipToes hold for
    /// a random span first.
    /// </summary>
    private void EnterTipToes()
    {
        state = State.TipToes;
        thief.SetThiefFlags(ThiefFlags.TipToe, true);
        avoidingTrap = nearbyTrap;
        tryToSprint = false;
        tipToesStarted = true;

    }

    private bool tipToesStarted = false;

    /// <summary>
    /// Checks every frame while tip-toeing. After the initial 0.3–2 s hold, it resumes running once
    /// the avoided trap is gone or defused, or the thief is outside its trigger radius.
    /// EnterRunning then clears the tip-toe flag.
    /// </summary>
    private IEnumerator DoTipToes()
    {
        while (true)
        {
            if (state == State.TipToes && CanAct() && !Tutorial.TutorialScreen.IsRunningScreen())
            {
                if (tipToesStarted)
                {
                    // Tip toe for a bit
                    tipToesStarted = false;
                    yield return new WaitForSeconds(UnityEngine.Random.Range(MIN_TIP_TOES_TIME, MAX_TIP_TOES_TIME));
                }

                if (avoidingTrap == null || avoidingTrap.defused || ((thief.position - avoidingTrap.transform.position).magnitude > avoidingTrap.triggerRadius))
                {
                    avoidingTrap = null;
                    EnterRunning();
                }
            }

            yield return null;
        }
    }
}
