/*
 * A destructible disguise prop worn by a thief. On enable it reads its net id and owning thief
 * from the agent parameters, parents itself to the thief's reference bone, swaps in override
 * animation clips and, for the local thief, hides the chosen body portions. Explosions are
 * requested by sending a Disguise game signal tagged with the net id and are applied in OnSignal.
 * Exploding restores the animator, detaches the prop, shows the exploded visuals and, when this is
 * the thief's active disguise, ends it. While intact, LateUpdate keeps the prop on the hips; once
 * exploded, it counts down and returns to the pool.
 */
using System;
using UnityEngine;

public class DisguiseGadget : Destructible, Signals
{
    public const int EXPLODE = 0;
    public const int EXPLODE_SHOT = 1;

    /// <summary>
    /// The flags can combine, so Lower | Upper (3) hides the whole body.
    /// </summary>
    [Flags]
    public enum BodyFlags
    {
        Lower = 1,
        Upper = 2
    };

    [EnumFlags]
    public BodyFlags hideBodyPortion;

    public bool onHips;
    public bool useHipRotation;

    public float rotationOffsetX;
    public float rotationOffsetY;
    public float rotationOffsetZ;

    /// <summary>
    /// Built once in Awake from the three Euler angles in degrees.
    /// </summary>
    private Quaternion rotationOffset;

    public GameObject normalState;
    public GameObject explodeState;

    public Collider collision;
    public Rigidbody rigidbody;
    public AnimationClipPair[] animationOverrides;

    private AnimatorOverrideController animatorController;

    private bool exploded = false;
    /// <summary>
    /// Seconds left before an exploded prop returns to the pool; OnExplode sets this to 5.
    /// </summary>
    private float explodeTime = 2.0f;

    static DisguiseGadget()
    {
        SignalGrid.WarmUp<DisguiseGadget>();
    }

    public Thief thief { get; private set; }

    public short netID { get; private set; }

    private void HideThiefBody(bool hide)
    {
        // Body parts are hidden only for the local thief, with each flag bit tested separately.
        if (thief.isLocal)
        {
            if ((((int)BodyFlags.Lower) & ((int)hideBodyPortion)) != 0)
            {
                thief.HideLowerBody(hide);
            }
            if ((((int)BodyFlags.Upper) & ((int)hideBodyPortion)) != 0)
            {
                thief.HideUpperBody(hide);
            }
        }
    }

    protected void Awake()
    {
        rotationOffset = Quaternion.Euler(rotationOffsetX, rotationOffsetY, rotationOffsetZ);
    }

    protected unsafe void OnEnable()
    {
        base.OnEnable();

        SignalGrid.Add<DisguiseGadget>(this);

        if (null == agentParam)
            Brameren.Debug.LogError("OnEnable: no agent param");

        // Bit 4 of the first int flags a net id and bit 8192 flags a link; a missing one is
        // logged, but setup carries on.
        if (0 == ((*agentParam) & 4))
            Brameren.Debug.LogErrorf("OnEnable: no net id param");

        if (0 == ((*agentParam) & 8192))
            Brameren.Debug.LogErrorf("OnEnable: no link param");

        // The net id is read as an int 8 bytes into the parameter block and truncated to 16 bits.
        netID = (short)(*(int*)((byte*)agentParam + 8));

        if (null != agentLink)
        {
            thief = (Thief)agentLink;
        }

        InitialiseTransform();

        normalState.SetActive(true);
        explodeState.SetActive(false);

        if (null != rigidbody)
        {
            rigidbody.isKinematic = true;
        }
        collision.enabled = true;

        exploded = false;

        if (null != animationOverrides)
        {
            // The override controller is made once and kept across pooled re-enables, wrapping
            // whatever controller the thief had at the first enable.
            if (null == animatorController)
            {
                animatorController = new AnimatorOverrideController();
                animatorController.runtimeAnimatorController = thief.animator.runtimeAnimatorController;
                animatorController.clips = animationOverrides;
            }

            thief.animator.runtimeAnimatorController = animatorController;
        }

        HideThiefBody(true);
    }

    protected void OnDisable()
    {
        SignalGrid.Remove<DisguiseGadget>(this);
    }

    public void OnSignal(int data)
    {
        // Only the low 8 bits select the action: 0 is a plain explosion and 1 a shot one; any
        // other value does nothing.
        if (0 == (data & 255)) OnExplode(false);
        if (1 == (data & 255)) OnExplode(true);
    }

    public void ExplodeShot()
    {
        // The action code goes in the bits from 16 up and the net id in the low bits.
        gameController.Signal(GameSignal.Disguise, (EXPLODE_SHOT << 16) | netID);
    }

    public void Explode()
    {
        gameController.Signal(GameSignal.Disguise, (EXPLODE << 16) | netID);
    }

    private void OnExplode(bool wasShot = false)
    {
        // A repeated explosion is ignored once the prop has exploded.
        if (exploded)
            return;

        if (null != animatorController)
        {
            thief.animator.runtimeAnimatorController = animatorController.runtimeAnimatorController;
        }

        // Detaching from the bone stops the prop following the thief, so it can fall or stay put.
        transform.parent = null;
        health = 0;

        exploded = true;
        explodeTime = 5f;

        normalState.SetActive(false);
        explodeState.SetActive(true);

        if (null != rigidbody)
        {
            // The fall starts 2 units above the thief, with gravity on and an upward impulse of 2.
            transform.position = thief.transform.position + new Vector3(0f, 2f, 0f);
            rigidbody.useGravity = true;
            rigidbody.isKinematic = false;
            rigidbody.AddForce(new Vector3(0f, 2f, 0f), ForceMode.Impulse);
        }
        else
        {
            if (useHipRotation)
            {
                transform.rotation = Quaternion.identity;
            }

            collision.enabled = false;
        }

        // The local sniper's destroyed-disguise count for the slot's product goes up by 1 only for
        // a shot explosion, and only while the thief has a disguise slot.
        if (wasShot && null != gameController.localSniper && thief.disguiseIndex != -1)
        {
            GadgetSlot slot = thief.gadgetWheel.slots[thief.disguiseIndex];
            gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.disguisesDestroyed, slot.productID, 1);
        }

        // The disguise is ended only when the thief is local and this object is the cookie in the
        // thief's disguise slot.
        if (thief.disguiseIndex != -1 && thief.gadgetWheel.slots[thief.disguiseIndex].cookie == gameObject && thief.isLocal)
        {
            HideThiefBody(false);

            ThiefController controller = thief.controller;
            controller.ExitDisguise();
            controller.SetAgentMode(AgentMode.None);
        }
    }

    public override bool OnAreaEffectEnter(Constants.AreaEffectDef def, Vector3 pos, int mul)
    {
        // The || short-circuits, so the thief receives the effect only when the base class returns
        // false.
        return base.OnAreaEffectEnter(def, pos, mul) || thief.OnAreaEffectEnter(def, pos, mul);
    }

    public override bool OnAreaEffectExit(Constants.AreaEffectDef def)
    {
        return base.OnAreaEffectExit(def) || thief.OnAreaEffectExit(def);
    }

    public override void OnDestruct()
    {
        base.OnDestruct();
        // Destruction by damage is broadcast through the network signal as a shot explosion.
        ExplodeShot();
    }

    protected virtual void LateUpdate()
    {
        if (exploded)
        {
            // After the 5 seconds set in OnExplode, the prop returns to the pool; until then it is
            // no longer repositioned.
            if ((explodeTime -= Time.deltaTime) <= 0.0f)
            {
                Brameren.ObjectPoolAux.DestroyPooled(gameController, gameObject);
            }
        }
        else
        {
            UpdateTransform();
        }
    }

    private void InitialiseTransform()
    {
        transform.parent = thief.referenceBone;
        transform.localScale = Vector3.one;

        if (onHips)
        {
            Transform hips = thief.hipBone;
            // The hip bone's local position is applied relative to the reference bone.
            transform.localPosition = hips.localPosition;

            if (useHipRotation)
            {
                transform.localRotation = hips.localRotation * rotationOffset;
            }
            else
            {
                // Cancelling the reference bone's own local rotation leaves the prop oriented to
                // the reference bone's parent, turned by rotationOffset.
                transform.localRotation = Quaternion.Inverse(thief.referenceBone.localRotation) * rotationOffset;
            }
        }
        else
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
    }

    private void UpdateTransform()
    {
        // Props not on the hips need no per-frame update, because InitialiseTransform left them at
        // the reference bone's origin.
        if (onHips)
        {
            Transform hips = thief.hipBone;
            transform.localPosition = hips.localPosition;

            if (useHipRotation)
            {
                transform.localRotation = hips.localRotation * rotationOffset;
            }
            else
            {
                transform.localRotation = Quaternion.Inverse(thief.referenceBone.localRotation) * rotationOffset;
            }
        }
    }
}
