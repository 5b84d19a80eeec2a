/*
 * Drives one networked thief character in a Photon match. On spawn it loads the persona's stats,
 * gadgets, bag and mask, then attaches a player or bot controller on the owning client. Each frame
 * it moves the character, leaks stolen money from the bag, runs knockout, prop and EMP timers, and
 * plays footsteps from foot IK raycasts. Shared state is kept as ThiefFlags bits: setters edit
 * newFlags, ApplyFlags sends the pending bits by RPC, and rpcApplyFlags3 compares them with the
 * published flags to drive the animator, effects, shaders and colliders. Damage passes through
 * AdjustDamage, ResolveDamage and OnHealthChange, and a knockout state machine spans
 * UpdateKnockout and OnSignal.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brameren;

using Type = System.Type;
using BF = System.Reflection.BindingFlags;
using Debug = Brameren.Debug;

[SelectionBase]
public partial class Thief : Pawn, GadgetAgent, Signals, Movable
{
	/// <summary>
	/// Number of loadout slots filled from the persona in Start. The gadget wheel holds 3 plus
	/// kMaxAdditionalGadgets slots, so slots 0 to 2 hold the loadout and slots 3 to 11 hold
	/// additional gadgets from rpcAddAdditionalGadget. Several loops use the literal 3 instead of
	/// this constant.
	/// </summary>
	public const  int kMaxGadgets 	          = 3;
	public const  int kMaxAdditionalGadgets   = 9;

	/// <summary>
	/// Animator layer indices; isInDodgeAnim reads the current state of kBaseLayer.
	/// </summary>
	public const  int kBaseLayer 	          = 0;
	public const  int kUpperBodyLayer 		  = 1;
	
	/// <summary>
	/// rpcJump loads kMaxTimeBetweenDodges into dodgeTimer, so dodgeTimeout stays false for two
	/// seconds after a roll starts. DropParachutes reuses kMinTimeBetweenDodges as its 1.5 second
	/// radio pause.
	/// </summary>
	public const  float kMinTimeBetweenDodges = 1.5f;
	public const  float kMaxTimeBetweenDodges = 2.0f;

	/// <summary>
	/// Knockout states stored in knockoutState and also used as signal codes in OnSignal. Once
	/// UpdateKnockout has acted it negates the state, so 1 becomes -1. No case matches a negative
	/// value, so the step does not repeat while it waits for the next signal.
	/// </summary>
	public const  int KNOCKOUT_NONE 		  = 0;
	public const  int KNOCKOUT_DOWN 		  = 1;
	public const  int KNOCKOUT_RECOVER 		  = 2;
	public const  int KNOCKOUT_STANDUP		  = 3;

	/// <summary>
	/// Further OnSignal codes. They share one code space with knockout states 0 to 3, so a new code
	/// needs a value not already taken.
	/// </summary>
	public const  int TRIGGERED_TRAP		  = 4;
	public const  int BAG_SHOT				  = 5;
	public const  int STAMINA_DRAINED		  = 6;
	public const  int BIG_HEADED			  = 7;

	/// <summary>
	/// Animator parameter hashes computed once. The flag, jump, damage and revive handlers set
	/// parameters through these instead of looking up names on each call.
	/// </summary>
	static public readonly int kBarrelWalkID         = Animator.StringToHash("BarrelWalk");
	static public readonly int kBoogie               = Animator.StringToHash("Boogie");
	static public readonly int kCoverWalkID          = Animator.StringToHash("CoverWalk");
	static public readonly int kDeathID              = Animator.StringToHash("Death");
	static public readonly int kDeathChoiceID        = Animator.StringToHash("DeathChoice");
	static public readonly int kDistChoiceID         = Animator.StringToHash("DistChoice");
	static public readonly int kExitLRID             = Animator.StringToHash("ExitLR");
	static public readonly int kFaceDown             = Animator.StringToHash("FaceDown");
	static public readonly int kFaceUp               = Animator.StringToHash("FaceUp");
	static public readonly int kHandsUpID            = Animator.StringToHash("HandsUp");
	static public readonly int kHitID                = Animator.StringToHash("Hit");
	static public readonly int kInjured              = Animator.StringToHash("Injured");
	static public readonly int kLinkTypeID           = Animator.StringToHash("LinkType");
	static public readonly int kPanicID              = Animator.StringToHash("Panic");
	static public readonly int kRollID               = Animator.StringToHash("Roll");
	static public readonly int kSlideID              = Animator.StringToHash("Slide");
    static public readonly int kExhaustedID          = Animator.StringToHash("Exhausted");
	static public readonly int kSpeedID              = Animator.StringToHash("Speed");
	static public readonly int kStartLinkID          = Animator.StringToHash("StartLink");
	static public readonly int kTauntLftID           = Animator.StringToHash("TauntLft");
	static public readonly int kTauntRgtID           = Animator.StringToHash("TauntRgt");
	static public readonly int kTramHitPerpID        = Animator.StringToHash("TramHitPerp");
	static public readonly int kWalkieTalkie         = Animator.StringToHash("WalkieTalkie");
	static public readonly int kWorkID               = Animator.StringToHash("Work");
	static public readonly int kCaltropsID           = Animator.StringToHash("Caltrops");
	static public readonly int kStartHoggingID       = Animator.StringToHash("StartHog");
	static public readonly int kFinishHogging        = Animator.StringToHash("StopHog");
	static public readonly int kTipToe               = Animator.StringToHash("TipToe");
	static public readonly int kPrepChoice           = Animator.StringToHash("GadgetPrepChoice");
	static public readonly int kPrepGadget           = Animator.StringToHash("PrepGadget");
	
	static public readonly int kTauntPrep            = Animator.StringToHash("TauntPrep");
	static public readonly int kTauntToSprint        = Animator.StringToHash("TauntToSprint");
	static public readonly int kTauntPrepLeft        = Animator.StringToHash("TauntPrepLft");
	static public readonly int kTauntPrepRight       = Animator.StringToHash("TauntPrepRgt");
	static public readonly int kTauntNoCover         = Animator.StringToHash("TauntNoCover");

	/// <summary>
	/// Inspector-serialized entry that names an animation clip, a controller function and an event
	/// time.
	/// </summary>
	[System.Serializable]
	public struct AnimEventAction
	{
		public string clipName;
		public string controllerFunction;
		public float eventTime;
	}
	
	/// <summary>
	/// One character collider and whether it belongs to the upper body. Start appends the bag
	/// collider with upperBody true. Concealment and escape switch every entry in colliders on or
	/// off together.
	/// </summary>
	[System.Serializable]
	public struct CollidingPart
	{
		public Collider collider;
		public bool upperBody;
	}
	
	/// <summary>
	/// Every thief that has finished Start, in spawn order; OnDestroy removes it. FindWithPawnID
	/// and rpcThrowTo search it linearly.
	/// </summary>
	static public List<Thief> thieves = new List<Thief>();
	
	/// <summary>
	/// Static constructor, so SignalGrid is prepared for the Thief type before any instance
	/// registers in Awake.
	/// </summary>
	static Thief()
	{
		SignalGrid.WarmUp<Thief>();
	}
	
	/// <summary>
	/// Linear search that returns the first thief with this pawn ID, or null when none is
	/// registered, so callers must check for null.
	/// </summary>
	public static Thief FindWithPawnID(int pawnID)
	{
		for (int i = 0, iC = thieves.Count; i < iC; i++)
		{
			if (thieves[i].pawnID == pawnID)
			{
				return(thieves[i]);
			}
		}
		return(null);
	}
	
	public delegate void ThiefEvent();
	
	/// <summary>
	/// -1 means not yet loaded. Start copies customers from the persona, and the rank getter fills
	/// _rank on first read.
	/// </summary>
	internal int customers = -1;
	internal int _rank = -1;
	
	// Potion/Disguise stats
	public float potionPrepTime = 2.0f;
	public float disguisePrepTime = 2.0f;
	public float buttonPrepTime = 2.0f;
	public float throwPrepTime = 2.0f;
	
	// PowerUp Modifiers
	private float _disguiseMoneyLeakRateMult = 1.0f; // Lose more money leak
	
	public bool calloutDetected = false; // will become true when thief calls out an ability
	public bool soundDetected = false;
	
	/// <summary>
	/// True while a parachute or EMP slot index is set, or while any of the five preparation bits
	/// is in the published flags. Pending bits in newFlags do not count until they are applied.
	/// </summary>
	public bool isUsingGadget { get { return (this.parachuteIndex >= 0 || this.empIndex >= 0 || ((ThiefFlags.PrepDisguise | ThiefFlags.PrepPotion | ThiefFlags.PrepButton | ThiefFlags.PrepThrowLeft | ThiefFlags.PrepThrowRight) & this.flags) != 0); } }
	
	/// <summary>
	/// A callout needs the thief still in the game and at least one detection flag raised.
	/// </summary>
	public bool canCallout { get { return (this.inGame && (this.calloutDetected || this.soundDetected)); } }
	
	/// <summary>
	/// The getter reads the published flags, but the private setter only edits newFlags. A write
	/// therefore shows in the getter only after the next ApplyFlags round trip through
	/// rpcApplyFlags3.
	/// </summary>
	public bool isBombed {
		get { return((this.flags & ThiefFlags.Bombed) != 0); }
		private set{ this.SetThiefFlags(ThiefFlags.Bombed, value); }
	}
	
	internal int displayStamina = 0;
	
	/// <summary>
	/// Adds one rule to the base check: a SniperTrap listener is ignored while the thief is trap
	/// immune or on tiptoe. Every other listener gets the base result.
	/// </summary>
	public override bool canTriggerAreas(GameAgent listener)
	{
		return(base.canTriggerAreas(listener) && ((listener is SniperTrap) == false || (((ThiefFlags.TrapImmune | ThiefFlags.TipToe) & this.flags) == 0)));
	}

	public override Vector3 centerOfMassApprox { get { return(this.hipBone.position); } }
	
	/// <summary>
	/// Reads the persona rank once and caches it in _rank, with -1 meaning the cache is empty. A
	/// persona whose rank is itself -1 is looked up again on every read.
	/// </summary>
	public int rank { get { if (this._rank == -1) { this._rank = this.gamePlayer.persona.rank; } return(this._rank); } }
	
	/// <summary>
	/// Optional. Update treats a missing component as always visible.
	/// </summary>
	public Visibility visibility;
	
	/// <summary>
	/// Reads straight from the bag component, so it throws when Start attached no bag.
	/// </summary>
	public Transform footballSlot { get { return(this._bagComponent.footballSlot); } }
	public Transform bagAttachmentBone;
	/// <summary>
	/// Set only when Start attaches a bag. It is the bag instance root, used as ragdoll bone 11 and
	/// as the origin of the money shower on death.
	/// </summary>
	Transform _bagBone;
	ThiefBag _bagComponent;
	
	public Transform damageBone;
	public Transform referenceBone;
	public Transform hipBone;
	public Transform headBone;
	
	public GadgetWheel gadgetWheel { get; set; } // 9 Additional slots available
	
	public Football football; // The spot football attachment
	public BombDetonator detonator; // The spot detonator attachment
	/// <summary>
	/// Edge detector for the detonator. Update compares isArmed with this value to catch each arm
	/// and disarm once, and times the armed span from detonatorStartTime.
	/// </summary>
	bool detonatorArmedLastFrame = false;
	float detonatorStartTime = 0.0f;
	
	internal GameObject disease; // The bub disease attachment, if relevant
	
	/// <summary>
	/// The base leak rate, raised by bag shots in OnSignal and scaled by the disguise multiplier.
	/// Update drops the effective rate to 0 while the thief is in cover and not taunting.
	/// </summary>
	public float moneyLeakRate { get { return(this._moneyLeakRate * this._disguiseMoneyLeakRateMult); } }
	public float maxAdrenaline { get; private set; }

	/// <summary>
	/// GiveMoneyTo increments these on the receiving and the giving thief respectively.
	/// </summary>
	public int cashGiftsReceived { get; private set; }
	public int cashGiftsMade { get; private set; }
	
	/// <summary>
	/// Raising escaped fires OnThiefEscaped once, on the change from false to true. Setting the
	/// same value again, or clearing it, fires nothing. Once it is true, inGame reports false.
	/// </summary>
	internal bool escaped
	{
		get { return(this._escaped); }
		set
		{
			if (value != this._escaped)
			{
				this._escaped = value;
				if (this.escaped && this.OnThiefEscaped != null)
				{
					this.OnThiefEscaped();
				}
			}
		}
	}
	
	/// <summary>
	/// Update counts _stunnedTime down from the stun effect duration that bullet hits set.
	/// </summary>
	public bool isStunned { get { return(this._stunnedTime > 0.0f); } }
	
	// Combat
	public int bulletHits { get; private set; }
	/// <summary>
	/// OnHealthChange tallies these for non-replayed hits: near misses when anim is 255, hits with
	/// nonzero damage, and lethal headshots received.
	/// </summary>
	public int bulletNearMisses { get; private set; }
	public int headShotsReceived { get; private set; }
	
	
	internal Constants.ThiefMask maskInfo;
	internal UpgradableBag bagInfo;
	
	internal FoleySound maskFoley = null;
	internal AudioSource maskFoleySource = null;
	internal AudioSource workFoleySource = null;
	internal SpotEffectWithFade zipLineSFX = null;

	/// <summary>
	/// Source of roll variants. Jump draws from it and sends the result as the animator distance
	/// choice.
	/// </summary>
	public WeightedDecayRandom dodgeRandom;
	
	public Ragdoll ragdoll;
	/// <summary>
	/// Ragdoll settle tracking in LateUpdate. Every half second the hip position is compared with
	/// groundCheckPos, each near-still sample increments groundRestCount, and a missing floor sets
	/// underGround. UpdateKnockout treats 3 rests or underGround as settled, and rpcRevive resets
	/// all four fields.
	/// </summary>
	public Vector3 groundCheckPos = Vector3.zero;
	public float groundCheckTimer = 0.0f;
	public int groundRestCount = 0;
	public bool underGround = false;
	
	public FoleyAsset escapeFoley;
	public FoleySound prepGadgetFoley;
	public FoleySound tauntFoley;
	public FoleySound deathGruntFoley;
	public FoleySound bulletDamageGruntFoley;
	public FoleySound poisonDamageGruntFoley;
	public FoleySound diseaseDamageGruntFoley;
	public FoleySound explosionDamageGruntFoley;
	
	/// <summary>
	/// The bag collider is appended in Start, so this list must exist on the prefab. Hiding the
	/// body or escaping disables every entry.
	/// </summary>
	public List<CollidingPart> colliders;
	
	/// <summary>
	/// Shader concealment vector. x is 1 while the lower body is hidden, y while the upper body is
	/// hidden, and z when the mask asset does not show the head. UpdateCharacterRenderer pushes it
	/// to the character material.
	/// </summary>
	private Vector4 _concealmentMask = Vector4.zero;
	public Renderer characterRenderer;
	private Renderer maskRenderer;
	
	// Colliders To Toggle When Disguised
	public Collider transformedCollider;
	
	public List<AnimEventAction> animEvents;
	
	/// <summary>
	/// Boogie effect attachment. It is created when the Boogie bit turns on only if none exists,
	/// and destroyed when the bit turns off.
	/// </summary>
	internal GameObject boogieFxInstance = null;
	
	// Networked Toggle Variables
	internal int activeGadgets = 0;
	
	private float _moneyLeakRate;
	public ObscureInt stolenMoney; // How much money this thief has
	
	/// <summary>
	/// Seconds accumulated toward the next money leak burst in Update. One burst interval is the
	/// reciprocal of the bag's leak rate.
	/// </summary>
	internal float emissionTicker = 0.0f;
	
	public bool hasFootball = false;
	
	internal bool isVisible;
	
	internal ThiefController controller;
	internal Animator animator;
	
	/// <summary>
	/// Bit set for foot contact in OnAnimatorIK: 1 is right foot grounded, 2 is left foot grounded,
	/// and 4 and 8 skip the next right and left footstep. Awake sets it to 15, so each foot's first
	/// landing only clears its skip bit and makes no sound.
	/// </summary>
	internal int feetOnFloor;
	
	internal ThiefFlags flags; // published flags
	internal ThiefFlags newFlags; // development flags
	/// <summary>
	/// Requests a full resend. ApplyFlags turns it into bit 7 of the link byte, which
	/// rpcApplyFlags3 reads as forced, and then clears it.
	/// </summary>
	internal bool flushFlags = false;
	/// <summary>
	/// dodgeFlag is true from a roll start until its end RPC. dodgeTimeout stays false until
	/// dodgeTimer runs out, and during that time OnAnimatorMove steers toward the nav target in
	/// Pursue mode.
	/// </summary>
	internal bool dodgeFlag = false;
	internal bool dodgeTimeout;
	internal float dodgeTimer;
	
	/// <summary>
	/// The plain fields hold published values and the new* fields hold pending ones. ApplyFlags and
	/// SetGadgetActive choose a larger RPC variant only when a pair differs.
	/// </summary>
	internal int linkType;
	internal int newLinkType;
	internal int diseaseHash;
	internal int newDiseaseHash;

	/// <summary>
	/// The gadget preparation animation choice, worked out in rpcApplyFlags3. Values are 1
	/// disguise, 3 potion, 4 button, 100 and 101 for entering a right or left throw, -100 and -101
	/// for leaving it, and 0 for none.
	/// </summary>
	internal int prepChoice = 0;
	
	private bool _escaped;
	
	// Death Interpolate Logic
	internal float deathTime = 0.0f;
	/// <summary>
	/// Length of the death heat fade in seconds. AckDied loads deathTime with it and Update counts
	/// deathTime down to zero.
	/// </summary>
	internal readonly float DEATH_TIME = 2.0f;
	
	private float _stunnedTime = 0.0f;
	
	/// <summary>
	/// Last effective leak rate sent to the bag. Update recomputes the drip emission only when the
	/// rate changes.
	/// </summary>
	internal float oldMoneyLeakRate;

	// Heat Shader Magic
	internal bool useHeatShader = false;
	/// <summary>
	/// Shader property IDs resolved once in Awake.
	/// </summary>
	private int _heatPropertyId;
	private int _concealmentMaskPropertyId;
	// Share between Primary Material and Special Anims
	private MaterialPropertyBlock _materialProperties;
	// Share between Primary Mask and Special Mask
	private MaterialPropertyBlock _maskMaterialProperties;
	
	/// <summary>
	/// The parachute owner's net ID, seed and time. DropParachutes copies them once before it
	/// starts dropping.
	/// </summary>
	internal short parachuteOwnerNetID = 0;
	internal int parachuteOwnerSeed = 0;
	internal float parachuteOwnerTime = 0.0f;

	internal GameObject injuredFx = null;
	
	/// <summary>
	/// EMP timing: empTimer counts down from empTime while the effect radius grows toward empRadius
	/// in UpdateEMP.
	/// </summary>
	internal float empTime;
	internal float empTimer;
	internal float empRadius;
	internal GameObject empFx;
	
	internal GameObject gadgetProp = null;
	/// <summary>
	/// While propAppearanceDelay is positive, the prop stays hidden and propTimer does not count
	/// down.
	/// </summary>
	private float propAppearanceDelay = 0.0f;
	private float propTimer = 0.0f;
	
	/// <summary>
	/// Speed saved when the animator is disabled for freezing, and restored when the thief thaws.
	/// </summary>
	protected Fixed16 preFrozenSpeed;
	
	public bool isMiniMe = false;
	/// <summary>
	/// Accumulated scale factors. ScaleBody and ScaleHead multiply into them, and only the scale
	/// applied to the transforms is capped by MAX_BODY_SCALE and MAX_HEAD_SCALE.
	/// </summary>
	private Fixed16 headScale = (Fixed16)1;
	public Fixed16 bodyScale = (Fixed16)1;
	private readonly float MAX_BODY_SCALE = 2.0f;
	private readonly float MAX_HEAD_SCALE = 5.0f;
	
	internal int workingCount = 0;
	
	/// <summary>
	/// Look-at IK target. OnAnimatorIK eases _lookWeightCurrent toward _lookWeightTarget.
	/// </summary>
	private Vector3 _lookPosition = Vector3.zero;
	private float _lookWeightTarget = 0.0f;
	private float _lookWeightCurrent = 0.0f;
	
	private CameraTweakVolume _tweakVolume = null;
	
	/// <summary>
	/// Holds the normal replicated transform while the hip bone is replicated in its place. Null
	/// means no swap is in effect.
	/// </summary>
	private Transform oldReplicated;
	
	internal bool steerOnTarget = false;
	
	/// <summary>
	/// Material variants fetched in PrepareMaterials and swapped in by SwitchShader and
	/// ResetShader.
	/// </summary>
	private Material _heatmapMaterial;
	private Material _frozenMaterial;
	private Material _frozenBagMaterial;
	private Material _frozenMaskMaterial;
	private Material _stdMaterial;
	private Material _stdBagMaterial;
	private Material _stdMaskMaterial;
	
	/// <summary>
	/// knockoutState takes the KNOCKOUT values, negated once UpdateKnockout has acted on them.
	/// knockoutTimer counts down in Update and must reach zero before UpdateKnockout runs.
	/// </summary>
	internal int knockoutState;
	internal float knockoutTimer;
	
	/// <summary>
	/// Gadget slot indices in use, with -1 meaning none. DropParachutes and UpdateEMP set their
	/// index back to -1 when they finish.
	/// </summary>
	internal int groundhogIndex = -1;
	internal int disguiseIndex = -1;
	internal int parachuteIndex = -1;
	internal int empIndex = -1;
	
	/// <summary>
	/// The setter fires the exit event for the old volume before storing the new one, and the enter
	/// event after. An unchanged value fires nothing, and moving straight from one volume to
	/// another fires both events.
	/// </summary>
	internal CameraTweakVolume TweakVolume
	{
		get { return(this._tweakVolume); }
		set
		{
			if (value != this._tweakVolume)
			{
				if (null != this._tweakVolume && this.OnThiefExitedCameraTweakVolume != null)
				{
					this.OnThiefExitedCameraTweakVolume();
				}
				
				this._tweakVolume = value;
				
				if (null != value && this.OnThiefEnteredCameraTweakVolume != null)
				{
					this.OnThiefEnteredCameraTweakVolume();
				}
			}
		}
	}
	
	internal CameraTweakVolume SpectatorTweakVolume { get; set; }
	
	#region Events
	internal ThiefEvent OnThiefKilled { get; set; }
	internal ThiefEvent OnThiefRevived { get; set; }
	internal ThiefEvent OnThiefEscaped { get; set; }
	
	internal ThiefEvent OnThiefEnteredCameraTweakVolume { get; set; }
	internal ThiefEvent OnThiefExitedCameraTweakVolume { get; set; }
	#endregion

	
	/// <summary>
	/// An escaped thief counts as out of the game even while the base still reports it as in.
	/// </summary>
	public override bool inGame { get	{ return(base.inGame && !this.escaped);	} }

	/// <summary>
	/// Pawn ID cast to 16 bits, used in RPC and signal payloads.
	/// </summary>
	public short netID { get { return((short)this.pawnID); } }
	
	#region Base Methods
	
	#region Generic
	/// <summary>
	/// Registers with SignalGrid, caches the animator, sets the distance choice to -1 (no roll),
	/// disables the nav agent and resolves shader IDs. dodgeTimeout starts true, so OnAnimatorMove
	/// does not steer toward a target before the first roll.
	/// </summary>
	protected void Awake ()
	{
		base.Awake();
		
		SignalGrid.Add(this);

		this.animator = GetComponent<Animator>();
		this.animator.SetInteger(kDistChoiceID, -1);
		
		// Disable navmesh until game is played
		GetComponent<NavMeshAgent>().enabled = false;
		
		this.feetOnFloor = 15;
		
		this._heatPropertyId = Shader.PropertyToID("heat");
		this._concealmentMaskPropertyId = Shader.PropertyToID("_ConcealmentMask");
		
		this._materialProperties = new MaterialPropertyBlock();
		this._maskMaterialProperties = new MaterialPropertyBlock();
		
		this.deathTime = 0.0f;
		this.dodgeTimeout = true;
	}

	/// <summary>
	/// Builds the thief from its persona. It registers with the game controller using the first
	/// instantiation data item, copies stats, fills the loadout slots, attaches the bag and mask,
	/// prepares materials and wires up the ragdoll. The order matters: PrepareMaterials reads the
	/// bag and mask renderers created here, and the ragdoll uses the bag transform as bone 11.
	/// </summary>
	protected void Start ()
	{
		// Scores, mods, gadgets
		this.gamePlayer = this.gameController.AddThief(this, (int)this.photonView.instantiationData[0]);
		this.gamePlayer.persona.SetDevName(this.gameObject);

		this.maskInfo = Constants.FindMask(this.gamePlayer.persona.maskID);
		
		this.bagInfo = Constants.FindThiefBag(this.gamePlayer.persona.gearID);
		
		// Health and maximum health both start at the persona value.
		this.health = this.gamePlayer.persona.health;
		this.maxHealth = this.health;
		
		this.maxAdrenaline = this.gamePlayer.persona.maxAdrenaline;
		
		this._moneyLeakRate =  this.gamePlayer.persona.moneyLeakRate;
		this.stolenMoney = new ObscureInt(this.gamePlayer.persona.stolenMoney);
		
		this.customers = this.gamePlayer.persona.customers;

		this.displayStamina = this.gamePlayer.persona.stamina;

		// The wheel holds 3 + 9 = 12 slots. Slots 0 to 2 take the persona loadout, and a loadout
		// entry with a zero count leaves its slot null.
		this.gadgetWheel = new GadgetWheel(3 + kMaxAdditionalGadgets);
		if (this.gamePlayer.persona.gadgetCount0 > 0) { this.gadgetWheel.slots[0] = new GadgetSlot(Constants.FindGadget(this.gamePlayer.persona.gadgetID0), this.gamePlayer.persona.gadgetCount0); }
		if (this.gamePlayer.persona.gadgetCount1 > 0) { this.gadgetWheel.slots[1] = new GadgetSlot(Constants.FindGadget(this.gamePlayer.persona.gadgetID1), this.gamePlayer.persona.gadgetCount1); }
		if (this.gamePlayer.persona.gadgetCount2 > 0) { this.gadgetWheel.slots[2] = new GadgetSlot(Constants.FindGadget(this.gamePlayer.persona.gadgetID2), this.gamePlayer.persona.gadgetCount2); }
		this.gadgetWheel.WarmUp();
		
		// Attach Bag
		if(this.bagInfo != null)
		{
			GameObject bagPrefab = this.gameController.FetchBagPrefab(this.bagInfo.prefabName);
			
			GameObject bagInstance = (GameObject)GameObject.Instantiate(bagPrefab);
			
			this._bagComponent = bagInstance.GetComponent<ThiefBag>();
			this._bagComponent.AttachTo(this.bagAttachmentBone, this);
			
			this._bagBone = bagInstance.transform;
			
			// The bag collider joins the colliders list, so concealment and escape disable it
			// together with the body.
			CollidingPart cp = default(CollidingPart);
			cp.collider = this._bagComponent._collider;
			cp.upperBody = true;
			
			this.colliders.Add(cp);
		}
		else
		{
			Debug.LogError("Thief bag is unspecified");
		}

        // The mask is optional. A missing asset logs a warning and leaves maskRenderer null, and
        // the shader code checks for null before using it.
        if (this.maskInfo != null && !string.IsNullOrEmpty(this.maskInfo.asset))
        {
            MaskAsset maskAsset = this.gameController.FetchMaskAsset(this.maskInfo.asset);
            if (maskAsset == null)
            {
                Debug.LogErrorf(this, LogMode.Warn, "Start: failed to load mask asset: {0}", this.maskInfo.asset);
            }
            else
            {
                /* Mask */
                GameObject maskObject = new GameObject(this.maskInfo.productID);
                MeshFilter maskMeshFilter = maskObject.AddComponent<MeshFilter>();
                MeshRenderer maskMeshRenderer = maskObject.AddComponent<MeshRenderer>();

                maskMeshFilter.mesh = maskAsset._mesh;

                // Creates a new material so that setting the texture does not change the asset's
                // shared base material.
                Material maskMaterial = new Material(maskAsset._baseMaterial);
                maskMaterial.mainTexture = maskAsset._texture;

                maskMeshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
#pragma warning disable 0618 // obsolete
                maskMeshRenderer.receiveShadows = false;
                maskMeshRenderer.useLightProbes = true;
#pragma warning restore 0618 // obsolete
                maskMeshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                maskMeshRenderer.material = maskMaterial;

                //Apply animation override
                if (maskAsset._animationOverrides != null && 0 < maskAsset._animationOverrides.Length)
                {
                    // Wraps the current controller in an override controller, so mask-specific
                    // clips replace the matching clips without changing the base controller.
                    RuntimeAnimatorController originalController = this.animator.runtimeAnimatorController;
                    AnimatorOverrideController overrideController = new AnimatorOverrideController();
                    overrideController.runtimeAnimatorController = originalController;
                    overrideController.clips = maskAsset._animationOverrides;

                    this.animator.runtimeAnimatorController = overrideController;
                }

                if (maskAsset.foley != null)
                {
                    this.maskFoley = (FoleySound)maskAsset.foley;
                }

                /* Attach the mask to the head */
                maskObject.transform.SnapToParent(this.animator.GetBoneTransform(HumanBodyBones.Head));
                // Gives the mask the body's layer, so layer-based rendering and raycast masks
                // treat it as part of the character.
                maskObject.layer = this.gameObject.layer;
                this.maskRenderer = maskMeshRenderer;
                this._concealmentMask.z = (maskAsset._showHead ? 0.0f : 1.0f);
            }
		}
		
		// Set up some materials
		this.PrepareMaterials();
		
		// Reevaluate mask and character shaders
		this.UpdateCharacterRenderer();

		// Other methods rely on this bone order: 0 hips, 2 and 4 lower legs, 5 chest, 10 head, 11
		// bag. ShowFx, OnHealthChange and GetAITarget index 0, 5 and 10 directly.
		this.ragdoll.bones = new List<RagdollBone>(12)
		{
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.Hips) }, // 0
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg) }, 
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg) },
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.RightUpperLeg) },
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.RightLowerLeg) }, // 4
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.Chest) }, // 5
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.LeftUpperArm) }, // 6
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.LeftLowerArm) }, // 7
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.RightUpperArm) }, // 8
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.RightLowerArm) }, // 9
			new RagdollBone { transform = this.animator.GetBoneTransform(HumanBodyBones.Head) }, // 10
			new RagdollBone { transform = this._bagBone }
		};
		this.ragdoll.leftLeg = this.ragdoll.bones[2];
		this.ragdoll.rightLeg = this.ragdoll.bones[4];
		this.ragdoll.head = this.ragdoll.bones[10];
		// Rigidbodies and joints are collected in the same order, so index i in each list matches
		// bone i. A bone without the component gives a null entry.
		this.ragdoll.rigidbodies = new List<Rigidbody>(this.ragdoll.bones.Select(delegate(RagdollBone x) { return(x.transform.GetComponent<Rigidbody>()); }));
		this.ragdoll.joints = new List<CharacterJoint>(this.ragdoll.bones.Select(delegate(RagdollBone x) { return(x.transform.GetComponent<CharacterJoint>()); }));
		// Fix weird collider
		this.ragdoll.joints[11].connectedBody = this.ragdoll.bones[5].transform.GetComponent<Rigidbody>();
		
		// Added last, so FindWithPawnID only finds thieves that have finished setup.
		thieves.Add(this);
	}

	/// <summary>
	/// Undoes the registrations in turn: the signal grid, the game controller, the static list,
	/// then the base cleanup.
	/// </summary>
	protected void OnDestroy()
	{
		SignalGrid.Remove<Thief>(this);
		
		if (this.gameController != null)
		{
			this.gameController.RemoveThief(this);
		}

		thieves.Remove(this);
		base.OnDestroy();
	}

	#endregion
	
	/// <summary>
	/// Zero when no bag is attached; otherwise the bag's own value.
	/// </summary>
	public float GetMoneyFxLeakRate() {
		float val = 0.0f;
		if (null != this._bagComponent)
			val = this._bagComponent.GetLeakRate();
		return val;
	}

	public bool CanSniperShootMe() { return(this.CanTheyShootMe(this.gameController.sniper.shootingPosition)); }
	
	/// <summary>
	/// Casts one ray from the shooter toward the head bone against the bullet layers. It returns
	/// true only when the nearest hit belongs to this thief's root object, so any other object in
	/// between blocks the shot.
	/// </summary>
	public bool CanTheyShootMe(Vector3 shootPos)
	{
		Vector3 targetPos = this.ragdoll.head.transform.position;
		Ray r = new Ray(shootPos, (targetPos - shootPos).normalized);
		// Check if can shoot me
		RaycastHit hit;
		
		if (Physics.Raycast(r, out hit, float.PositiveInfinity, this.gameController.bulletLayers) && EffectorAux.GetRootEffector(hit.collider) == this.gameObject) {
			return true;
		}

		return false;
	}
	
	/// <summary>
	/// Before the base serializes, swaps what is replicated. While the ragdoll is awake the hip
	/// bone is streamed instead of the usual transform, and when it sleeps the saved transform is
	/// restored. The oldReplicated checks make each swap happen once.
	/// </summary>
	protected override void OnPhotonSerializeView (PhotonStream s, PhotonMessageInfo i)
	{
		if (this.ragdoll != null)
		{
			if (this.ragdoll.awake && !this.oldReplicated)
			{
				this.oldReplicated = this.replicated;
				this.replicated = this.hipBone;
			}
			else if (!this.ragdoll.awake && this.oldReplicated)
			{
				this.replicated = this.oldReplicated;
				this.oldReplicated = null;
			}
		}
		base.OnPhotonSerializeView(s, i);
	}
	
	// Update is called once per frame
	protected void Update ()
	{
		// The Unity null check returns early for a destroyed object. Each frame runs in this
		// order: visibility, dodge cooldown, knockout timer, controller creation for the owner,
		// taunt audio, detonator edges, movement, money leak and death fade during play, prop and
		// EMP timers, stun countdown, and finally ApplyFlags.
		if(this == null) { return; }

		base.Update();
		
		this.isVisible = (this.visibility == null || this.visibility.isVisible);

		if(!this.dodgeTimeout)
		{
			// The dodge cooldown ends once dodgeTimer, set to 2 seconds by rpcJump, has run out.
			if((this.dodgeTimer -= Time.deltaTime) <= 0.0f)
			{
				this.dodgeTimeout = true;
			}
		}
		
		// The timer runs only while the thief is not frozen. A negated state is not NONE, so the
		// timer keeps falling and UpdateKnockout is called every frame, but it matches no case
		// until a signal sets a new state.
		if(this.isFrozen == false && this.knockoutState != KNOCKOUT_NONE) // State Controlled By Wake
		{
			if((this.knockoutTimer -= Time.deltaTime) <= 0.0f && this.controller != null) // Updates are managed by ThiefController
			{
				this.UpdateKnockout();
			}
        }

        // Only the owning client builds a controller, and only once. The local human gets a
        // ThiefPlayer seeded from the profile; any other thief owned here gets a ThiefBot whose
        // bag stats come from the persona's bag and gear mods.
        if (this.isLocal && this.gameController && this.controller == null)
		{
			GamePlayer player = GamePlayer.FindPlayerWithPawnID(this.pawnID);
			
			if(player == null)
			{
			}
			else if(player.isYou == true)
			{
				this.controller = this.gameObject.AddComponent<ThiefPlayer>();
				
				this.controller.thief = this;
				this.controller.stamina = this.gamePlayer.persona.stamina;
				this.controller.maxStamina = this.gamePlayer.persona.stamina;
				
				this.controller.bag = PlayerProfile.instance.upgradedBag;
				this.controller.mask = (Constants.ThiefMask)PlayerProfile.instance.mask.commodity;
				
				this.gameController.localThief = (ThiefPlayer)this.controller;
			}
			else
			{
				// Starts from a default Bag, applies the base bag's stats, then applies each
				// non-empty gear mod in list order. Unknown mod IDs are logged and skipped.
				Bag bag = new Bag();
				UpgradableBag upgBag = Constants.FindThiefBag(player.persona.gearID);
				
				if(upgBag != null)
				{
					upgBag.CalculateBagStats(ref bag);
				}
				
				List<string> gearModIDs = this.gamePlayer.persona.gearMods;
				if (gearModIDs != null)
				{
					for (int i = 0, iC = gearModIDs.Count; i < iC; i++)
					{
						if (!string.IsNullOrEmpty(gearModIDs[i]))
						{
							BagMod bagMod = Constants.FindBagMod(gearModIDs[i]);
							
							if(bagMod != null)
							{
								bagMod.ApplyModToBag(ref bag);
							}
							else { Debug.LogErrorf("FindBagMod {0} failed", gearModIDs[i]); }
						}
					}
				}
				
				this.controller = this.gameObject.AddComponent<ThiefBot>();
				
				this.controller.thief = this;
				this.controller.stamina = player.persona.stamina;
				this.controller.maxStamina = this.controller.stamina;
				
				this.controller.bag = bag;
				this.controller.mask = Constants.FindMask(this.gamePlayer.persona.maskID);
				
				// Uses the persona's bot definition when it has one, otherwise one chosen for the
				// persona's rank. If both are missing, the bot keeps its defaults and an error is
				// logged.
				ThiefBotDef botDef = (ThiefBotDef)player.persona.botDef;
				if(botDef == null)
				{
					botDef = Constants.Thief.FindBotDefForRank(player.persona.rank);
				}
				
				if(botDef != null)
				{
					((ThiefBot)this.controller).SetThiefBotDef(botDef);
				}
				else
				{
					Debug.LogErrorf("FindBotDefForRank {0} failed", player.persona.rank);
				}
				
				// A thief that spawns already dead has its controller cleared straight away.
				if(this.isAlive == false)
				{
					this.controller.ClearAll();
				}
			}
			
			this.gameController.AcquireLease(-1, this.pawnID); // Lock onto this new thief with a lease then force acquisition
			
			if (this.controller != null)
			{
				// Before play starts, the controller gets the spawn point's cover, chosen by
				// persona index. A thief joining later travels to the nearest cover point instead.
				if (this.gameController.state < GameState.Play) // if this is the begin of the game, set at best guess position
				{
					this.controller.coverPoint = this.gameController.thiefSpawnPoints[player.persona.index].GetComponent<CoverPoint>();
				}
				else // Thief joined mid-game, move to closest cover point
				{
					this.controller.TravelTo(CoverPoint.FindClosest(this.transform.position));
				}
			}
		}
		
		// Stops the looping taunt sound as soon as neither taunt bit is published, or the thief
		// leaves the game.
		if (this.maskFoleySource != null)
		{
			if (((ThiefFlags.TauntLft | ThiefFlags.TauntRgt) & this.flags) == 0 || this.inGame == false)
			{
				this.maskFoleySource.Stop();
				this.maskFoleySource = null;
			}
		}
		
		// Detonator edges. On arming, the start time is recorded, Bombed is raised and a popup
		// chosen by detectMotion is broadcast. On disarming, the armed span is added to the
		// player's bombArmedTime.
		if (this.controller && this.gameController && this.detonator != null)
		{
			if (this.detonator.isArmed)
			{
				if (!this.detonatorArmedLastFrame)
				{
					this.detonatorArmedLastFrame = true;
					this.detonatorStartTime = this.gameController.gameTimer;

					this.isBombed = true;

					this.ShowDamageEffect(this.detonator.detectMotion ? DamagePopup.SpriteType.Detonating13m : DamagePopup.SpriteType.Detonating2m);
				}
			}
			else
			{
				if(this.detonatorArmedLastFrame)
				{
					this.gamePlayer.bombArmedTime += this.gameController.gameTimer - this.detonatorStartTime;
					this.isBombed = false;
				}
				this.detonatorArmedLastFrame = false;
			}
		}
		
		// Locomotion is fed only while the thief is not frozen or injured, not knocked out, in
		// game and with the animator enabled. Freezing and ragdoll reactions disable the animator.
		if ((this.flags & (ThiefFlags.Frozen | ThiefFlags.Injured)) == 0 && this.knockoutState == KNOCKOUT_NONE && this.inGame && this.animator.enabled) // Don't move when injured or frozen
		{
			MoveController.Move(this, this.animator, (float)this.speed, (float)this.angle);
		}
		
		if(this.gameController != null && this.gameController.state == GameState.Play)
		{
			// The effective rate drives the bag drip. While the thief is in cover and not taunting
			// it is 0, so no money is lost.
			float moneyLeakRate = this.moneyLeakRate;
			
			// If thief is taunting or is in cover - reset money leak to 0.
			if (this.controller != null && (this.controller.inCover && !this.isTaunting))
			{
				moneyLeakRate = 0.0f;
			}
			
			if (this.oldMoneyLeakRate != moneyLeakRate)
			{
				// Emission scales with the leak as a share of ten percent of the persona's stolen
				// money. With 1000 stolen the reference is 100, so a leak of 25 gives 0.25, a
				// quarter of the way from minimum to maximum. With 0 stolen the ratio is infinite
				// and clamps to 1.
				float performanceRate = this.gamePlayer.persona.stolenMoney * 0.10f;
				float percentage = Mathf.Clamp01(moneyLeakRate / performanceRate);

				float emissionRate;
				if (moneyLeakRate != 0.0f)
				{
					emissionRate = (Constants.defaultMinMoneyDripEmissionRate) + (Constants.defaultMaxMoneyDripEmissionRate - Constants.defaultMinMoneyDripEmissionRate) * percentage;
					
				}
				else
				{
					emissionRate = 0.0f;
				}
				
				this._bagComponent.SetLeakRate(emissionRate);
				
				this.oldMoneyLeakRate = moneyLeakRate;
			}
			
			// Money leaves in bursts. Once the ticker passes one interval (0.25 s when the bag
			// reports a rate of 4), the whole moneyLeakRate is subtracted and the total is clamped
			// at zero. Subtracting one interval from the ticker carries the leftover time into the
			// next burst.
			if(this.inGame && this.gameController.pauseTimers == false && moneyLeakRate > 0.0f)
			{
				this.emissionTicker += Time.deltaTime; // Perform some math on burst rate
	
				if (this.emissionTicker >= (1.0f / this._bagComponent.GetLeakRate()))
				{
					this.stolenMoney -= (ObscureInt)moneyLeakRate;
					this.stolenMoney = ObscureInt.Clamp(this.stolenMoney, 0, int.MaxValue);
					
					this.emissionTicker -= (1.0f / this._bagComponent.GetLeakRate()); // Remove leak rate as burst, not steady rate
				}
			}
			
			this._bagComponent.ShowMoneyDrip(this.isVisible && this.stolenMoney.Value > 0 && this.inGame && !this.gameController.pauseTimers);
			
			// Death heat fade: deathTime falls from DEATH_TIME to 0, so the heat value runs from 1
			// to 0 over two seconds. It is pushed to the body, bag and mask.
			if (this.health <= 0)
			{
				this.deathTime = Mathf.Max(this.deathTime - Time.deltaTime, 0.0f);
				if (this.useHeatShader)
				{
					float normalizedTime = this.deathTime / this.DEATH_TIME;
					this._materialProperties.SetFloat(this._heatPropertyId, normalizedTime);

					this._maskMaterialProperties.SetFloat(this._heatPropertyId, normalizedTime);

					this.characterRenderer.SetPropertyBlock(this._materialProperties);
					this._bagComponent._renderer.SetPropertyBlock(this._materialProperties);
					if (this.maskRenderer != null) { this.maskRenderer.SetPropertyBlock(this._maskMaterialProperties); }
				}
			}

			if(null != this.gadgetProp)
			{
				this.UpdateProp();
			}
			
			if(this.empIndex >= 0)
			{
				this.UpdateEMP();
			}
		}
		
		// Stun countdown; isStunned stays true while this is positive.
		if(this._stunnedTime > 0.0f)
		{
			this._stunnedTime -= Time.deltaTime;
		}

		this.ApplyFlags(); // Make sure we flush any found flags so that Thief not interpolating (yet) updates properly
	}
	
	protected void LateUpdate()
	{
		// Runs after animation. While the ragdoll blends back, the root follows the hips offset,
		// eases toward the floor and turns by the rotation between the animated and sleeping
		// directions. While the ragdoll is loose, a settle check runs until it counts 5 rests or
		// finds the body below ground.
		if(this == null) { return; }

		base.LateUpdate();

		if (this.ragdoll.blending)
		{
			Vector3 position = this.transform.position + this.ragdoll.hipsSleepOffset;
			RaycastHit info;
			if (Physics.Raycast(position + Vector3.up, Vector3.down, out info, 5f, this.gameController.floorLayers))
			{
				position.y = Mathf.Lerp(position.y, info.point.y, this.ragdoll.blendTime);
			}
			this.transform.position = position;
			this.transform.rotation = this.transform.rotation * Quaternion.FromToRotation(this.ragdoll.animateDirection, this.ragdoll.sleepDirection);
			this.ragdoll.UpdateBlend();
		}
		else if (!this.underGround && this.ragdoll.awake && this.groundRestCount < 5)
		{
			// Every half second, a ray from 1 unit above the hips looks 100 units down. A hit
			// within 10 units (squared 100) counts as a rest if the hips moved less than about
			// 0.32 units (squared 0.1) since the last sample; otherwise the sample point moves. No
			// hit at all marks the thief underground.
			Vector3 a = this.hipBone.position + Vector3.up;
			if ((this.groundCheckTimer -= Time.deltaTime) <= 0.0f)
			{
				this.groundCheckTimer = 0.5f;
				RaycastHit info2;
				if (Physics.Raycast(a, Vector3.down, out info2, 100f, (int)this.gameController.floorLayers))
				{
					Vector3 a2 = a - info2.point;
					if (a2.sqrMagnitude < 100f)
					{
						if ((this.groundCheckPos - a).sqrMagnitude < 0.1f)
						{
							this.groundRestCount++;
						}
						else
						{
							this.groundCheckPos = a;
						}
					}
				}
				else
				{
					this.underGround = true;
				}
			}
		}
		// Keeps the injured marker at a fixed offset from the head bone after animation and
		// ragdoll have moved it.
		if (this.injuredFx != null)
		{
			this.injuredFx.transform.position = this.headBone.TransformPoint(new Vector3(-0.3f, 0.3f, 0f));
		}
	}
	
	/// <summary>
	/// Only stores the target; OnAnimatorIK blends toward it.
	/// </summary>
	internal void SetLookAt (Vector3 position, float weight)
	{
		this._lookPosition = position;
		this._lookWeightTarget = weight;
	}
	
	/// <summary>
	/// Forwarded to the controller; does nothing for a thief without one.
	/// </summary>
	public void OnGadgetPrepared()
	{
		if (this.controller != null)
		{
			this.controller.SetGadgetPrepared();
		}
	}

	/// <summary>
	/// Look weight closes a third of the remaining gap on each IK pass. While speed is above 0.5,
	/// the feet are probed on alternate frames, right on even and left on odd, so each frame casts
	/// at most one foot ray.
	/// </summary>
	protected void OnAnimatorIK(int layerIndex)
	{
		this._lookWeightCurrent = Mathf.Lerp(this._lookWeightCurrent, this._lookWeightTarget, 0.333f);
		this.animator.SetLookAtWeight(this._lookWeightCurrent);
		this.animator.SetLookAtPosition(this._lookPosition);
		if (this.inGame && this.animator.GetFloat(kSpeedID) > 0.5f)
		{
			if((Time.frameCount & 1) == 0)
			{
				Vector3 currentIKPosition = this.animator.GetIKPosition(AvatarIKGoal.RightFoot); // Getting IK for right foot
				Quaternion currentIKRotation = this.animator.GetIKRotation(AvatarIKGoal.RightFoot);
				Vector3 point = new Vector3(0f, -this.animator.rightFeetBottomHeight, 0f);
				// Hysteresis: a grounded foot stays grounded within 0.5 units, while an airborne
				// foot must come within 0.15 units to land. This prevents flicker at the
				// threshold.
				bool feetFlag = (this.feetOnFloor & 1) != 0;
				RaycastHit raycastHit;
				if(true != Physics.Raycast(currentIKPosition, currentIKRotation * point.normalized, out raycastHit, feetFlag ? 0.5f : 0.15f, (int)this.gameController.floorLayers))
				{
					// -2 has every bit set except 1, so this clears only the right-foot grounded
					// bit.
					this.feetOnFloor &= -2;
				}
				else if(false == feetFlag)
				{
					// Landing sets bit 1, then either consumes skip bit 4 (-5 clears only that
					// bit) or spawns a footstep effect and sound chosen by the floor's physics
					// material.
					this.feetOnFloor |= 1;
					if((this.feetOnFloor & 4) != 0)
					{
						this.feetOnFloor &= -5;
					}
					else
					{
						byte num;
						// A footstep needs the collider's physics material to be mapped in
						// physicMap; unmapped materials make no footstep. The visual effect spawns
						// only while the thief is visible, but the sound always plays.
						if(raycastHit.collider.sharedMaterial != null && this.gameController.physicMap.TryGetValue(raycastHit.collider.sharedMaterial, out num))
						{
							PhysicProperties physicProperties = GameController.assets.physicProperties[(int)num];
							GameObject footstepPrefab = physicProperties.footstepPrefab;
							FoleySound footstepFoley = physicProperties.footstepFoley;
							if(footstepPrefab != null && this.isVisible)
							{
								ObjectPoolAux.InstantiatePooled(this.gameController, footstepPrefab, raycastHit.point, Quaternion.identity, 1f);
							}
							if(footstepFoley != null)
							{
								AudioController audioController = this.gameController.audio;
								audioController.PlayFoleyAt(footstepFoley, raycastHit.point, 128, 1f);
							}
						}
					}
				}
			}
			else
			{
				Vector3 currentIKPosition2 = this.animator.GetIKPosition(AvatarIKGoal.LeftFoot);
				Quaternion currentIKRotation2 = this.animator.GetIKRotation(AvatarIKGoal.LeftFoot);
				Vector3 point2 = new Vector3(0f, -this.animator.leftFeetBottomHeight, 0f);
				bool feetFlag2 = (this.feetOnFloor & 2) != 0;
				RaycastHit raycastHit2;
				if(true != Physics.Raycast(currentIKPosition2, currentIKRotation2 * point2.normalized, out raycastHit2, feetFlag2 ? 0.5f : 0.15f, (int)this.gameController.floorLayers))
				{
					// Left-foot mirror of the right-foot block, using bit 2 and skip bit 8; -3 and
					// -9 clear them.
					this.feetOnFloor &= -3;
				}
				else if(false == feetFlag2)
				{
					this.feetOnFloor |= 2;
					if ((this.feetOnFloor & 8) != 0)
					{
						this.feetOnFloor &= -9;
					}
					else
					{
						byte num2;
						if(raycastHit2.collider.sharedMaterial != null && this.gameController.physicMap.TryGetValue(raycastHit2.collider.sharedMaterial, out num2))
						{
							PhysicProperties physicProperties2 = GameController.assets.physicProperties[(int)num2];
							GameObject footstepPrefab2 = physicProperties2.footstepPrefab;
							FoleySound footstepFoley2 = physicProperties2.footstepFoley;
							if(footstepPrefab2 != null && this.isVisible)
							{
								ObjectPoolAux.InstantiatePooled(this.gameController, footstepPrefab2, raycastHit2.point, Quaternion.identity, 1f);
							}
							if(footstepFoley2 != null)
							{
								AudioController audioController2 = this.gameController.audio;
								audioController2.PlayFoleyAt(footstepFoley2, raycastHit2.point, 128, 1f);
							}
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// A local, in-game, animated thief hit by a vehicle-layer object takes collision damage. The
	/// damage drops to 0 when the object's spline moves slower than 1. Otherwise, a perma-frozen
	/// ragdoll only plays a clink sound.
	/// </summary>
	public override void OnCollisionEffect(Collision c)
	{
		if (this.inGame && this.isLocal)
		{
			if (!this.ragdoll.awake && (1 << c.gameObject.layer & (int)this.gameController.vehicleLayers) != 0)
			{
				int damage = GameController.parameters.vehicularCollisionDamage;
				Spline spline;
				if ((spline = c.gameObject.GetComponent<Spline>()) != null && spline.speed < 1f)
				{
					damage = 0;
				}
				// The impulse is the normalized sum of contact normals, with y raised to at least
				// 0.5 in magnitude, times 20, plus 20 upward. A single normal (1,0,0) gives
				// (1,0.5,0), then (20,10,0), then (20,30,0). The vector is not normalized again
				// after y changes.
				Vector3 vector = Vector3.zero;
				for (int i = 0, iC = c.contacts.Length; i < iC; i++)
				{
					vector += c.contacts[i].normal;
				}
				vector = vector.normalized;
				vector.y = Mathf.Max(0.5f, Mathf.Abs(vector.y));
				vector *= 20f;
				vector.y += 20f;
				this.OnTakeDamage(DamageType.Collision, damage, vector);
			}
		}
		else if (this.ragdoll.permaFreeze)
		{
			// Plays a sound only for impacts whose relative speed squared is at least 0.1, at the
			// average contact point.
			if(c.relativeVelocity.sqrMagnitude >= 1e-001f)
			{
				Vector3 position = Vector3.zero;
				for(int i = 0, iC = c.contacts.Length; i < iC; ++i)
				{
					position += c.contacts[i].point;
				}
				position /= (float)c.contacts.Length;
				AudioController audio = this.gameController.audio;
				audio.PlayFoleyAt(GameController.assets.frozenCollisionFoley, position, 128, 1.0f);
			}
		}
	}
	
	/// <summary>
	/// Applies root motion through the nav agent on clients with a controller. Sliding copies the
	/// controller transform. Dodging, tiptoe and injured movement keep the agent's velocity but set
	/// its speed from the animation delta. Otherwise the animation delta becomes the agent velocity
	/// at default speed. Except when sliding, the agent's next position becomes the root position.
	/// </summary>
	protected void OnAnimatorMove ()
	{
		if(this.inGame && this.controller != null)
		{
			if(this.sliding)
			{
				this.transform.position = this.controller.transform.position;
			}
			else if(this.isDodging && this.isInDodgeAnim || this.onTipToes || (this.flags & ThiefFlags.Injured) != 0)
			{
				this.controller.agent.speed = (this.animator.deltaPosition / Time.deltaTime).magnitude;
				this.transform.position = this.controller.agent.nextPosition;
			}
			else
			{
				this.controller.agent.velocity = this.animator.deltaPosition / Time.deltaTime;
				this.controller.agent.speed = this.controller.defaultAgentSpeed;
				this.transform.position = this.controller.agent.nextPosition;
			}
			
			// During the dodge cooldown, or when steerOnTarget is set in Pursue mode, the root
			// turns toward the steering target at 468 degrees per second in the ground plane. A
			// zero direction fails the unit-length test and leaves the rotation unchanged.
			// steerOnTarget is cleared after one use. Otherwise the animator's root rotation is
			// used, except on tiptoe.
			if((false == this.dodgeTimeout || true == this.steerOnTarget) && this.controller.agentMode == ThiefController.NavAgentMode.Pursue)
			{
				Quaternion currentRotation = this.transform.rotation;
				Vector3 currentPosition = this.transform.position;
				Vector3 targetPosition = this.controller.agent.steeringTarget;
				currentPosition.y = 0f;
				targetPosition.y = 0f;
				Vector3 direction = (targetPosition - currentPosition).normalized;
				if(true == Mathf.Approximately(direction.sqrMagnitude, 1f))
				{
					Quaternion targetRotation = Quaternion.LookRotation(direction);
					this.transform.rotation = Quaternion.RotateTowards(currentRotation, targetRotation, 468.0f * Time.deltaTime);
				}
				this.steerOnTarget = false;
			}
			else if(false == this.onTipToes)
			{
				this.transform.rotation = this.animator.rootRotation;
			}
		}
	}
	
	/// <summary>
	/// Counts both the entering and using groundhog phases as underground.
	/// </summary>
	public override bool isUnderground { get { return(this.isGroundHoggin); } }

	/// <summary>
	/// The base or the controller may claim an area effect. The controller is asked only when the
	/// base declines.
	/// </summary>
	public override bool OnAreaEffectEnter (Constants.AreaEffectDef def, Vector3 p, int mul)
	{
		return(base.OnAreaEffectEnter(def, p, mul) || (this.controller != null && this.controller.OnAreaEffectEnter(def, p, mul)));
	}
	
	public override bool OnAreaEffectExit (Constants.AreaEffectDef def)
	{
		return(base.OnAreaEffectExit(def) || (this.controller != null && this.controller.OnAreaEffectExit(def)));
	}
	#endregion
	
	#region Gadgets
	
	/// <summary>
	/// Coroutine for the airdrop. It validates and clears parachuteIndex and plays the radio prop
	/// and flyby sound. After waiting 1.5 s and then 1 s, it drops pd.numLaunched chutes half a
	/// second apart at randomly chosen cover points.
	/// </summary>
	protected IEnumerator DropParachutes(ParachuteGadgetData pd)
	{
		// Validate Parachute Data
		if (this.parachuteIndex < 0 || this.parachuteIndex >= this.gadgetWheel.slots.Length)
		{
			this.parachuteIndex = -1;
			yield break;
		}
		
		// Retrieve And Cache Gadget Slot
		GadgetSlot slot = this.gadgetWheel.slots[this.parachuteIndex];
		// Cleared before any yield, so isUsingGadget stops reporting the parachute immediately.
		this.parachuteIndex = -1;
		
		if(pd == null)
		{
			Debug.LogErrorf("DropParachutes: {0} has no parachute gadget data", slot.humanReadableID);
			yield break;
		}
		
		Transform walkieTalkieBone = this.animator.GetBoneTransform(HumanBodyBones.RightHand);
		this.SpawnPropAndAttachTo(walkieTalkieBone, GameController.assets.airdropPrefab, 0, 1.6f);
		this.animator.SetBool(kWalkieTalkie, true);
		
		AudioController audio = this.gameController.audio;
		// The flyby plays on the dub bus at the audio controller's own position rather than at the
		// thief.
		audio.PlayAt(audio.dubBus, GameController.assets.airdropFlybyFoley, audio.transform.position, 128, 1.0f);

		// Act around radio before dropping
		yield return new WaitForSeconds(kMinTimeBetweenDodges); //eat time so messages have time to announce
		this.animator.SetBool(kWalkieTalkie, false);
		
		yield return new WaitForSeconds(1);

		// Cache A Few Things In Case Networked Values Update
		short netID = this.parachuteOwnerNetID;
		int seed = this.parachuteOwnerSeed;
		float time = this.parachuteOwnerTime;
		
		// Wait For All The Things..
		List<CoverPoint> cpList = new List<CoverPoint>();
		WaitForSeconds wait = new WaitForSeconds(0.5f);

		// The chute list is fetched once before the loop, and distances are measured against that
		// list.
		List<GadgetChute> chutes = SignalGrid.List<GadgetChute>();

		for(int i = 0; i < pd.numLaunched; ++i)
		{
			if(i > 0)
			{
				yield return wait;
			}
			
			CoverPoint cp = null;
			
			int numAttempts = 0;
			float closestOtherChute = 1000.0f;

			// Check the distance from current position to other chutes.
			// If the distance is less then 3 meters, pick a different cover point
			// to drop the parachute
			//
			do // Remove CoverPoints that are being destoryed, and duplicates
			{
				// Makes up to 10 random picks. A pick is rejected if it is not a Cover-type drop
				// point, was already used in this drop, or lies within 3 units of an existing
				// chute horizontally. When the attempts run out the chute is skipped, so fewer
				// than numLaunched may fall.
				cp = CoverPoint.all[PRandom.IntRange(0, CoverPoint.all.Count, ref seed)];

				Vector3 cpPos = cp.GroundPosition;
				cpPos.y = 0.0f;
				closestOtherChute = 1000.0f;
				for(int chuteIndex = 0; chuteIndex < chutes.Count; ++chuteIndex)
				{
					Vector3 chutPos = chutes[chuteIndex].transform.position;
					chutPos.y = 0.0f;
					float dist = Vector3.Distance(chutPos, cpPos);
					if(dist < closestOtherChute)
					{
						closestOtherChute = dist;
					}
				}

				++numAttempts;
			} while (numAttempts < 10 && (cp == null || cp.type != CoverType.Cover || !cp.dropPoint || cpList.Contains(cp) || closestOtherChute <= 3.0f));

			if (numAttempts >= 10)
			{
				continue;
			}
			
			cpList.Add(cp);
			
			// A Little Non-Scientific Spawn For Now
			Vector3 spot = cp.GroundPosition;
			
			// A between-covers drop lands 30 to 60 percent of the way toward a random neighbour of
			// the cover, snapped to the nav mesh within 100 units. A null or non-drop neighbour
			// skips this chute.
			if(pd.betweenCovers)
			{
				// Set Destination With Some Bad Randomization
				CoverPoint cp2 = cp.destinations[PRandom.IntRange(0, cp.destinations.Length, ref seed)];
				
				if (cp2 == null || cp2.dropPoint == false)
				{
					continue;
				}
				
				Vector3 spot2 = cp2.GroundPosition;
				
				NavMeshHit hit;
				if(NavMesh.SamplePosition(Vector3.Lerp(spot, spot2, PRandom.FloatRange(0.3f,0.6f, ref seed)), out hit, 100f, -1))
				{
					spot = hit.position;
				}
			}
			
			// netID is passed by ref so DropParachute can update it before the next chute.
			this.DropParachute(pd, ref netID, seed, time, spot);
		}
	}
	
	/// <summary>
	/// Spawns the decoy 2 units behind the cover's taunt position, with the cover's rotation,
	/// tagged with the mask product ID.
	/// </summary>
	internal void DeployDecoy(CoverPoint cover, string assetName, int health, float duration, Constants.CommodityQuality quality)
	{
		Vector3 spawnPos = cover.GetTauntPosition((int)this.gameController.floorLayers);
		spawnPos -= cover.transform.forward * 2.0f;
		
		this.SpawnInScene(assetName, spawnPos, cover.transform.rotation, health, duration, (int)quality, this.maskInfo.productID);
	}
	
	/// <summary>
	/// Works in two phases: count down the appearance delay and show the prop at zero, then count
	/// down propTimer and destroy the prop at zero. With the default infinite duration, the second
	/// phase never ends.
	/// </summary>
	private void UpdateProp()
	{
		if(0.0f < this.propAppearanceDelay)
		{
			if (0.0f >= (this.propAppearanceDelay -= Time.deltaTime))
			{
				this.gadgetProp.SetActive(true);
			}
		}
		else if ((this.propTimer -= Time.deltaTime) <= 0f)
		{
			this.DestroyProp();
		}
	}
	
	/// <summary>
	/// The EMP ring grows linearly: radius = empRadius * (1 - empTimer / empTime). With empTime 4,
	/// empRadius 10 and 1 s left, the radius is 7.5. Only the owning client defuses active traps
	/// inside the ring. Without an effect object the timer still runs, but nothing grows or is
	/// defused.
	/// </summary>
	private void UpdateEMP()
	{
		if((this.empTimer -= Time.deltaTime) < 0.0f) // Done
		{
			this.DestroyProp();
			
			if (this.empFx != null)
			{
				ObjectPoolAux.DestroyPooled(this.gameController, this.empFx.gameObject);
			}
			this.empFx = null;
			
			this.empIndex = -1;
		}
		else
		{
			if (this.empFx == null)
			{
				return;
			}
			
			float actualRadius = this.empRadius * (1.0f - this.empTimer / this.empTime);
			
			this.empFx.transform.localScale = Vector3.one * actualRadius;
			
			if(this.isLocal)
			{
				// DEFUSE TRAPS
				List<SniperTrap> traps = SignalGrid.List<SniperTrap>();
				for (int i = 0; i < traps.Count; i++)
				{
					SniperTrap t = traps[i];
					
					if (t.isActive)
					{
						if (Vector3.SqrMagnitude(t.transform.position - this.empFx.transform.position) < actualRadius * actualRadius)
						{
							t.Defuse();
						}
					}
				}
			}
		}
	}
	
	#endregion
	
	#region Prop Management
	/// <summary>
	/// Tells the other clients which surprise a slot picked; this call does not touch the caller's
	/// own slot.
	/// </summary>
	public void SelectSurprise (int index, int sIndex) { this.photonView.RPC("rpcSelectSurprise", PhotonTargets.Others, index, sIndex); }
	[PunRPC]
	protected void rpcSelectSurprise (int index, int sIndex)
	{
        if (this == null) { return; }
		// Ignores slot indices out of range and empty slots.
		if (index < 0 || index >= this.gadgetWheel.slots.Length || this.gadgetWheel.slots[index] == null) { return; }
		this.gadgetWheel.slots[index].SelectSurprise(sIndex);
	}
	
	/// <summary>
	/// Combined RPCs, so one message carries both the flag update and the gadget change. Flags are
	/// applied before the gadget state.
	/// </summary>
	[PunRPC] protected void rpcSetGadgetActiveAndApplyFlags (int gadBits, short timeBits, int data) { if(this == null) { return; } this.rpcApplyFlags(data); this.rpcSetGadgetActive(gadBits, timeBits); }
	[PunRPC] protected void rpcSetGadgetActiveAndApplyFlags2 (int gadBits, short timeBits, int data, byte param) { if(this == null) { return; } this.rpcApplyFlags2(data, param); this.rpcSetGadgetActive(gadBits, timeBits); }
	[PunRPC] protected void rpcSetGadgetActiveAndApplyFlags3 (int gadBits, short timeBits, int data, byte param, int hash) { if(this == null) { return; } this.rpcApplyFlags3(data, param, hash); this.rpcSetGadgetActive(gadBits, timeBits); }
	
	#region Gadget & Prop Management
	/// <summary>
	/// Only one prop exists at a time, so the previous one goes back to the pool first. A positive
	/// delay spawns the prop inactive for UpdateProp to reveal later. Duration defaults to never
	/// expiring.
	/// </summary>
	private void SpawnPropAndAttachTo(Transform attachTo, GameObject prefab, float delay, float duration = float.PositiveInfinity)
	{
		this.DestroyProp();
		this.gadgetProp = ObjectPoolAux.InstantiatePooled(this.gameController, prefab, attachTo.position, attachTo.rotation);

		this.gadgetProp.transform.SnapToParent(attachTo);
		this.gadgetProp.transform.localScale = Vector3.one;
		
		if(0.0f < delay)
		{
			this.propAppearanceDelay = delay;
			this.gadgetProp.SetActive(false);
		}
		
		this.propTimer = duration;
	}
	
	/// <summary>
	/// Returns the prop to the pool and clears any pending delay. propTimer is left as it is until
	/// the next spawn sets it.
	/// </summary>
	private void DestroyProp ()
	{
		if(null != this.gadgetProp)
		{
			ObjectPoolAux.DestroyPooled(this.gameController, this.gadgetProp);
			this.gadgetProp = null;
			this.propAppearanceDelay = 0.0f;
		}
	}
	
	/// <summary>
	/// Acts only when the thief is shrunk. It restores unit body and head scale and plays the grow
	/// effect. Explosions and collisions call it before throwing the ragdoll.
	/// </summary>
	public void ClearMiniMe()
	{
		if (this.isMiniMe)
		{
			this.isMiniMe = false;
			
			this.bodyScale = (Fixed16)1;
			this.transform.localScale = Vector3.one;
			
			this.headScale = (Fixed16)1;
			this.headBone.transform.localScale = Vector3.one;
			
			this.ShowFx(EffectType.MiniMeGrow);
		}
	}
	
	#endregion
	
	// RPC Interface to batch render update Gadget Status and Networked drop
	public void SetGadgetActive(GadgetActivationData gad)
	{
		// The game timer is packed into its Fixed16 bits so it can be sent as a short.
		short time = ((Fixed16)this.gameController.gameTimer).bits;
		
		// Only use one RPC capable of sending some 32bit and some 16bit data 
		if (this.diseaseHash != this.newDiseaseHash)
		{
			// Chooses the smallest RPC that carries every pending change. A disease hash change
			// needs the three-extra-argument variant, a link change the two-argument one and a
			// flag change the basic one. With nothing pending, only the gadget state is sent.
			this.photonView.RPC("rpcSetGadgetActiveAndApplyFlags3", PhotonTargets.All, gad.ToBits(), time, (int)this.newFlags, (byte)this.newLinkType, this.newDiseaseHash);
		}
		else if (this.linkType != this.newLinkType)
		{
			this.photonView.RPC("rpcSetGadgetActiveAndApplyFlags2", PhotonTargets.All, gad.ToBits(), time, (int)this.newFlags, (byte)this.newLinkType);
		}
		else if (this.flags != this.newFlags)
		{
			this.photonView.RPC("rpcSetGadgetActiveAndApplyFlags", PhotonTargets.All, gad.ToBits(), time, (int)this.newFlags);
		}
		else
		{
			this.photonView.RPC("rpcSetGadgetActive", PhotonTargets.All, gad.ToBits(), time);
		}
	}
	#endregion
	
	#region Flags
	/// <summary>
	/// Edits only the pending newFlags. The published flags, and every getter that reads them,
	/// change only after ApplyFlags sends them and rpcApplyFlags3 runs.
	/// </summary>
	public void SetThiefFlags(ThiefFlags flag, bool value)
	{
		if (value)
		{
			this.newFlags |= flag;
		}
		else
		{
			this.newFlags &= ~flag;
		}
	}
	
	// Crouch
	public bool isCrouching { get { return((this.flags & ThiefFlags.Crouch) != 0); } }
	/// <summary>
	/// The same pending-bit pattern as SetThiefFlags, one setter per named state.
	/// </summary>
	public void SetCrouchFlags (bool crouch) { if (crouch) { this.newFlags |= ThiefFlags.Crouch; } else { this.newFlags &= ~ThiefFlags.Crouch; } }
	
	// Panic
	public bool isInPanic { get { return((this.flags & ThiefFlags.Panic) != 0); } }
	public void SetPanicFlags (bool panic) { if (panic) { this.newFlags |= ThiefFlags.Panic; } else { this.newFlags &= ~ThiefFlags.Panic; } }

	// Work
	public bool isWorking { get { return((this.flags & (ThiefFlags.Work | ThiefFlags.PrepDisguise | ThiefFlags.PrepPotion | ThiefFlags.PrepButton | ThiefFlags.PrepThrowLeft | ThiefFlags.PrepThrowRight)) != 0); } }
	public void SetWorkFlags (bool work) { if (work) { this.newFlags |= ThiefFlags.Work; } else { this.newFlags &= ~ThiefFlags.Work; } }

	// Taunt
	public bool isTaunting { get { return((this.flags & (ThiefFlags.TauntLft | ThiefFlags.TauntRgt)) != 0); } }
	/// <summary>
	/// Starting a taunt sets the side bit, plus TauntNoCover when requested. Stopping clears both
	/// side bits and TauntNoCover together. rpcApplyFlags3 reads both side bits set at once as a
	/// taunt turning into a sprint.
	/// </summary>
	public void SetTauntFlags (bool taunt, bool noCover, CoverExitSide side) { if (taunt) { this.newFlags |= ((side == CoverExitSide.Left) ? ThiefFlags.TauntLft : ThiefFlags.TauntRgt) | (noCover ? ThiefFlags.TauntNoCover : 0); } else { this.newFlags &= ~(ThiefFlags.TauntLft | ThiefFlags.TauntRgt | ThiefFlags.TauntNoCover); } }
	
	// Slide
	public void SetSlideFlags (bool slide) { if (slide) { this.newFlags |= ThiefFlags.Slide; } else { this.newFlags &= ~ThiefFlags.Slide; } }
	public bool sliding { get { return((this.flags & ThiefFlags.Slide) != 0); } }

	// TipToe
	public bool onTipToes { get { return((this.flags & ThiefFlags.TipToe) != 0); } }
	
	// OF Special
	public bool inOffMeshLink { get { return(this.linkType != 0); } }
	
	/// <summary>
	/// Stored as pending. Only values 0 to 15 survive the 0x0F mask that rpcApplyFlags3 applies to
	/// the link byte.
	/// </summary>
	public void SetOffMeshLinkType(OffMeshLinkCurvesType type) { this.newLinkType = (int)type; }
	
	// Final Application
	[PunRPC] protected void rpcApplyFlags (int data) 				{ if (this == null) { return; } this.rpcApplyFlags3(data, (byte)this.linkType,diseaseHash); }
	/// <summary>
	/// The shorter variants pass the published link type and disease hash, so those stay the same.
	/// A stored link type is at most 15, so forced is never set on this path.
	/// </summary>
	[PunRPC] protected void rpcApplyFlags2 (int data, byte param) 	{ if (this == null) { return; } this.rpcApplyFlags3(data, param, this.diseaseHash); }
	/// <summary>
	/// Applies a published flag set. Each section acts only when a bit differs between the incoming
	/// and current flags, or on every pass when forced. Frozen, Poisoned, TrapImmune and Diseased
	/// react only to real changes. The incoming values are stored at the end, so every comparison
	/// sees the previous state.
	/// </summary>
	[PunRPC] protected void rpcApplyFlags3 (int data, byte param, int hash) 
	{
		if (this == null) { return; }
		
		ThiefFlags flags 	= (ThiefFlags)data;
		int linkType 		= param & 0x0F; // Use only first 4 bits, last 4 bits for FORCED UPDATE
		int diseaseHash     = hash;
		// For example, byte 131 carries link type 3 together with the force bit 128.
		bool forced 		= (param & 0x80) != 0;
		
		// Crouch
		if (((int)flags & (int)ThiefFlags.Crouch) != ((int)this.flags & (int)ThiefFlags.Crouch) || forced) { this.animator.SetBool(kCoverWalkID, ((flags & ThiefFlags.Crouch) != 0) == true); }
		
		// Panic
		if (((int)flags & (int)ThiefFlags.Panic) != ((int)this.flags & (int)ThiefFlags.Panic) || forced) { this.animator.SetBool(kPanicID, ((flags & ThiefFlags.Panic) != 0) == true); }
		
		// Work
		if (((int)flags & (int)ThiefFlags.Work) != ((int)this.flags & (int)ThiefFlags.Work) || forced) { bool state = (flags & ThiefFlags.Work) != 0; this.animator.SetBool(kWorkID, state == true); }
		
		// LeftTaunt
		if (((int)flags & (int)ThiefFlags.TauntLft) != ((int)this.flags & (int)ThiefFlags.TauntLft) || forced)
		{
			bool taunting = (flags & ThiefFlags.TauntLft) != 0;
			
			// Both side bits together mean the taunt is turning into a sprint.
			bool sprint = (flags & (ThiefFlags.TauntLft | ThiefFlags.TauntRgt)) == (ThiefFlags.TauntLft | ThiefFlags.TauntRgt);
			
			// Starting a taunt plays the mask's foley if it has one, otherwise the default taunt
			// sound. The source is kept so Update can stop it.
			if (taunting)
			{
				AudioController audio = this.gameController.audio;
				int handle = audio.PlayFoleyOn(this.maskFoley != null ? this.maskFoley : this.tauntFoley, this.transform, 128, 1.0f);
				this.maskFoleySource = audio.GetSource(handle);
				
				bool tauntNoCover = ((flags & ThiefFlags.TauntNoCover) != 0);
				this.animator.SetBool(kTauntNoCover, tauntNoCover == true);
			}
			
			this.animator.SetBool(kTauntToSprint, sprint == true);
			this.animator.SetBool(kTauntLftID, taunting == true);
			
			if (sprint)
			{
				this.animator.Update(0.0f); //From TauntToSprint to Sprint sometimes skips a frame.
			}
		}
		
		// RightTaunt
		if (((int)flags & (int)ThiefFlags.TauntRgt) != ((int)this.flags & (int)ThiefFlags.TauntRgt) || forced)
		{
			bool taunting = (flags & ThiefFlags.TauntRgt) != 0;
			
			bool sprint = (flags & (ThiefFlags.TauntLft | ThiefFlags.TauntRgt)) == (ThiefFlags.TauntLft | ThiefFlags.TauntRgt);
			
			if (taunting)
			{
				AudioController audio = this.gameController.audio;
				int handle = audio.PlayFoleyOn(this.maskFoley != null ? this.maskFoley : this.tauntFoley, this.transform, 128, 1.0f);
				this.maskFoleySource = audio.GetSource(handle);
				
				bool tauntNoCover = ((flags & ThiefFlags.TauntNoCover) != 0);
				this.animator.SetBool(kTauntNoCover, tauntNoCover == true);
			}
			
			this.animator.SetBool(kTauntToSprint, sprint == true);
			this.animator.SetBool(kTauntRgtID, taunting == true);
			
			if (sprint)
			{
				this.animator.Update(0.0f); //From TauntToSprint to Sprint sometimes skips a frame.
			}
		}

		// Slide
		if (((int)flags & (int)ThiefFlags.Slide) != ((int)this.flags & (int)ThiefFlags.Slide) || forced) 	
		{
			this.animator.SetBool(kSlideID, ((flags & ThiefFlags.Slide) != 0) == true);
		}
		
		// Exhausted
		if (((int)flags & (int)ThiefFlags.Exhausted) != ((int)this.flags & (int)ThiefFlags.Exhausted) || forced) 	
		{ 
			this.animator.SetBool(kExhaustedID, ((flags & ThiefFlags.Exhausted) != 0) == true);
		}
		
		// HandsUp
		if (((int)flags & (int)ThiefFlags.HandsUp) != ((int)this.flags & (int)ThiefFlags.HandsUp) || forced)
		{
			bool state = (flags & ThiefFlags.HandsUp) != 0;
			this.animator.SetBool(kHandsUpID, state == true);
			
			// Raising the hands shows the contained popup on every client that applies the change.
			if(state == true) // show damage effect
			{
				Vector3 damageIconPos = this.damageBone.transform.position - this.transform.position;
				this.gameController.damagePopups.AddSpriteEffect(this.gameObject, damageIconPos, DamagePopup.SpriteType.Contained);
			}
		}
		
		// TipToe
		if (((int)flags & (int)ThiefFlags.TipToe) != ((int)this.flags & (int)ThiefFlags.TipToe) || forced) 	
		{
			this.animator.SetBool(kTipToe, ((flags & ThiefFlags.TipToe) != 0) == true);
		}

		// Injured
		if (((int)flags & (int)ThiefFlags.Injured) != ((int)this.flags & (int)ThiefFlags.Injured) || forced) 	
		{ 
			this.animator.SetBool(kInjured, ((flags & ThiefFlags.Injured) != 0) == true);
			
			// Clearing Injured returns the injured marker to the pool.
			if ((flags & ThiefFlags.Injured) == 0 && this.injuredFx != null) 
			{ 
				ObjectPoolAux.DestroyPooled(this.gameController, this.injuredFx);
				this.injuredFx = null;
			}
		}

		// DoLink
		if (linkType != this.linkType || forced) 				
		{
			// Entering a zipline attaches a pooled looping sound. Leaving it fades the sound and
			// releases it after the fade. Any non-zero link also fires StartLink.
			if (linkType == (int)OffMeshLinkCurvesType.CURVED_TYPE_ZIPLINE) 
			{
				this.zipLineSFX = ObjectPoolAux.InstantiatePooled<SpotEffectWithFade>(this.gameController, GameController.assets.zipLineSFX);			
				this.zipLineSFX.transform.SnapToParent(this.transform);
			}
			else if (this.zipLineSFX != null)
			{
				float fadeTime = this.zipLineSFX.CueOut();
				ObjectPoolAux.DestroyPooled(this.gameController, this.zipLineSFX, fadeTime);
				this.zipLineSFX = null;
			}
			
			this.animator.SetInteger(kLinkTypeID, linkType); 
			if (linkType != (int)OffMeshLinkCurvesType.CURVED_TYPE_NONE)
			{
				this.animator.SetTrigger(kStartLinkID);
			}
		}
		
		// Frozen
		if (((int)flags & (int)ThiefFlags.Frozen) != ((int)this.flags & (int)ThiefFlags.Frozen)) 
		{
			if ((flags & ThiefFlags.Frozen) != 0)
			{
				this.animator.enabled = false;
				this.preFrozenSpeed = this.speed;
				this.speed.bits = 0; // don't run in place
				this.rpcShowDamageEffect((int)DamagePopup.SpriteType.BagShooting);
				this.SwitchShader(ThiefShaderMode.Frozen);
				this.ShowFx(EffectType.Frozen);
				StatHelper.ReportEffectStat(this.gameController, AreaEffectType.Freeze, this);
				
			}
			else
			{
				this.animator.enabled = true;
				this.flushFlags = true;
				this.speed = this.preFrozenSpeed;
				this.flags &= ~ThiefFlags.Bombed;
				this.ResetShader();
			}
			
		}
		
		// Boogie
		if (((int)flags & (int)ThiefFlags.Boogie) != ((int)this.flags & (int)ThiefFlags.Boogie) || forced) 	
		{ 
			// Boogie sets an animator bool and creates or removes the single boogie effect
			// instance.
			if ((flags & ThiefFlags.Boogie) != 0)
			{
				this.animator.SetBool(kBoogie, true);
				
				if (this.boogieFxInstance == null)
				{
					this.boogieFxInstance = this.InstantiateAttachment(GameController.assets.boogieFxPrefab, this.transform, true);
				}
				
				StatHelper.ReportEffectStat(this.gameController, AreaEffectType.Boogie, this);
			}
			else
			{
				this.animator.SetBool(kBoogie, false);
				
				if (this.boogieFxInstance != null)
				{
					this.DestroyAttachment(this.boogieFxInstance);
					this.boogieFxInstance = null;
				}
			}
		}
		
		// Poison and trap immunity show a popup only when the bit turns on; turning off has no
		// visual.
		if (((int)flags & (int)ThiefFlags.Poisoned) != ((int)this.flags & (int)ThiefFlags.Poisoned)) 
		{
			if ((flags & ThiefFlags.Poisoned) != 0)
			{
				this.rpcShowDamageEffect((int)DamagePopup.SpriteType.Poisoned);
				StatHelper.ReportEffectStat(this.gameController, AreaEffectType.Poison, this);
			}
		}
		
		if (((int)flags & (int)ThiefFlags.TrapImmune) != ((int)this.flags & (int)ThiefFlags.TrapImmune)) 
		{
			if ((flags & ThiefFlags.TrapImmune) != 0)
			{
				this.rpcShowDamageEffect((int)DamagePopup.SpriteType.BagSmack);
			}
		}
		
		#region Hide Props/Body Parts
		
		// HideLowerBody
		bool hideLowerBody = false;
		bool showLowerBody = false;
		// Concealment. Each change sets the matching shader-mask component, and any change
		// refreshes the renderer. Hiding disables every collider. Unhiding re-enables them only
		// when both hide bits end up clear and the thief has not escaped.
		if (((int)flags & (int)ThiefFlags.HideLowerBody) != ((int)this.flags & (int)ThiefFlags.HideLowerBody) || forced) 	
		{ 
			if ((flags & ThiefFlags.HideLowerBody) != 0)
			{
				hideLowerBody = true;
				this._concealmentMask.x = 1f;
			}
			else
			{
				this._concealmentMask.x = 0f;
				showLowerBody = true;
			}
        }
		
		// HideUpperBody
		if (((int)flags & (int)ThiefFlags.HideUpperBody) != ((int)this.flags & (int)ThiefFlags.HideUpperBody) || forced) 	
		{
			// Hiding the upper body also hides the bag and mask renderers.
			if ((flags & ThiefFlags.HideUpperBody) != 0)
			{
				hideLowerBody = true;
				this._concealmentMask.y = 1f;
				this._bagComponent._renderer.enabled = false;
				if (this.maskRenderer != null) { this.maskRenderer.enabled = false; }
			}
			else
			{
				showLowerBody = true;
				this._concealmentMask.y = 0f;
				this._bagComponent._renderer.enabled = true;
				if (this.maskRenderer != null) { this.maskRenderer.enabled = true; }
			}
		}
		
		if (hideLowerBody || showLowerBody)
		{
			this.UpdateCharacterRenderer();
		}
		
		// Change Collider Based On Concealment
		if (hideLowerBody) // HIDE
		{
			for (int i = 0; i < this.colliders.Count; ++i)
			{
				CollidingPart c = this.colliders[i];
				c.collider.enabled = false;
			}
		}
		else if (!this.escaped) // Check for other issues and show
		{
			ThiefFlags concealMask = (ThiefFlags.HideUpperBody | ThiefFlags.HideLowerBody);
			
			if ((flags & concealMask) == 0 && (this.flags & concealMask) != 0)
			{
				for (int i = 0; i < this.colliders.Count; ++i)
				{
					this.colliders[i].collider.enabled = true;
				}
			}
		}
		
		// HideProps
		if (((int)flags & (int)ThiefFlags.HideAttachments) != ((int)this.flags & (int)ThiefFlags.HideAttachments) || forced)
		{
			// Attachments show only when the bit is clear and the thief has not escaped. This
			// covers the football, the money drip and the detonator.
			bool state = ((flags & ThiefFlags.HideAttachments) == 0) && !this.escaped;
			
			if (this.football != null) { this.football.gameObject.SetActive(state); }
			
			this._bagComponent.ShowMoneyDrip(state);
			
			if (this.detonator != null) { this.detonator.Show(state); }
		}
		
		#endregion
		
		//disease
		if (((int)flags & (int)ThiefFlags.Diseased) != ((int) this.flags & (int) ThiefFlags.Diseased)) 
		{
			// The disease effect is created with the incoming hash on the rising edge, only if
			// none exists, and destroyed on the falling edge.
			if ((flags & ThiefFlags.Diseased) != 0)
			{
			    this.rpcShowDamageEffect((int) DamagePopup.SpriteType.Diseased);
				StatHelper.ReportEffectStat(this.gameController, AreaEffectType.Disease, this);
				if(this.disease == null)
			        this.CreateDisease(diseaseHash);
			}
		    else
			{
			    if(this.disease != null)
				    this.DestroyDisease();
			}
		}
		
		//caltrops
		if (((int)flags & (int)ThiefFlags.Caltrops) != ((int)this.flags & (int)ThiefFlags.Caltrops) || forced)
		{
			// The caltrops popup shows only on the rising edge, but the animator bool also follows
			// on forced passes.
			if ((flags & ThiefFlags.Caltrops) != 0 && (this.flags & ThiefFlags.Caltrops) == 0)
			{
				this.rpcShowDamageEffect((int)DamagePopup.SpriteType.Caltrops);
			}
			this.animator.SetBool(kCaltropsID, ((flags & ThiefFlags.Caltrops) != 0) == true);
		}
		
		//starting to enter groundhog
		ThiefFlags hogFlags = ThiefFlags.EnteringGroundhog | ThiefFlags.ExitingGroundhog;
		
		// Groundhog triggers fire on the rising edge of Entering (start burrowing) and of Exiting
		// (emerge). A bit clearing triggers nothing.
		if(((int)flags & (int)hogFlags) != ((int)this.flags & (int)hogFlags) || forced)
		{
			ThiefFlags enteringFlag = flags & ThiefFlags.EnteringGroundhog;
			
			if((int)enteringFlag != ((int)this.flags & (int)ThiefFlags.EnteringGroundhog) && (int)enteringFlag != 0)
			{

				this.animator.SetTrigger(kStartHoggingID);
			}

			ThiefFlags exitingFlag = flags & ThiefFlags.ExitingGroundhog;
			
			if((int)exitingFlag != ((int)this.flags & (int)ThiefFlags.ExitingGroundhog) && (int)exitingFlag != 0 )
			{
				this.animator.SetTrigger(kFinishHogging);
			}
		}
		
		//changed prep
		int newChoice = prepChoice;
		
		// AnyFlagsIntersect is true when the masked bit is the same in both sets, so each test
		// here asks whether that bit changed. Only the first changed bit in the order left throw,
		// right throw, button, potion, disguise is handled per call. Mathf.Max keeps a higher
		// choice already running: a potion (3) raised during a button (4) leaves 4.
		if(!AnyFlagsIntersect(flags, this.flags, ThiefFlags.PrepThrowLeft))
		{
			// A finished left throw turns 101 into -101 so the exit animation plays. Other preps
			// drop back to 0. A lower prep clearing while a higher one runs leaves the choice
			// unchanged.
			if ((flags & ThiefFlags.PrepThrowLeft) != 0) { newChoice = Mathf.Max(newChoice, 101); }
			else if (newChoice == 101) { /* Leave running */ newChoice = -101; }
		}
		else if(!AnyFlagsIntersect(flags, this.flags, ThiefFlags.PrepThrowRight))
		{
			if ((flags & ThiefFlags.PrepThrowRight) != 0) { newChoice = Mathf.Max(newChoice, 100); }
			else if (newChoice == 100) { /* Leave running */ newChoice = -100; }
		}
		else if(!AnyFlagsIntersect(flags, this.flags, ThiefFlags.PrepButton))
		{
			if ((flags & ThiefFlags.PrepButton) != 0) { newChoice = Mathf.Max(newChoice, 4); }
			else if (newChoice == 4) { newChoice = 0; }
		}
		else if(!AnyFlagsIntersect(flags, this.flags, ThiefFlags.PrepPotion))
		{
			if ((flags & ThiefFlags.PrepPotion) != 0) { newChoice = Mathf.Max(newChoice, 3); }
			else if (newChoice == 3) { newChoice = 0; }
		}
		else if(!AnyFlagsIntersect(flags, this.flags, ThiefFlags.PrepDisguise))
		{
			if ((flags & ThiefFlags.PrepDisguise) != 0) { newChoice = Mathf.Max(newChoice, 1); }
			else if (newChoice == 1) { newChoice = 0; }
		}

		// Negative choices leave the throw-prep pose, and choices of 100 and above enter it with
		// prep choice 2. Choices 1, 3 and 4 play the gadget prep animation. Every change except a
		// change to 0 plays the prep sound.
		if (this.prepChoice != newChoice)
		{
			if (newChoice <= -100)
			{
				this.animator.SetBool((newChoice == -101) ? kTauntPrepLeft : kTauntPrepRight, false); // exit
				this.animator.SetInteger(kPrepChoice, 0);
				this.gameController.audio.PlayFoleyAt(this.prepGadgetFoley, this.transform.position, 128, 1f);
			}
			else if (newChoice >= 100)
			{
				this.animator.SetBool((newChoice == 101) ? kTauntPrepLeft : kTauntPrepRight, true); // enter
				this.animator.SetInteger(kPrepChoice, 2); // hand left raised
				this.animator.SetTrigger(kTauntPrep);
				this.gameController.audio.PlayFoleyAt(this.prepGadgetFoley, this.transform.position, 128, 1f);
			}
			else if (newChoice != 0) // There's no default case here, so there's no default values
			{
				this.animator.SetInteger(kPrepChoice, newChoice);
				this.animator.SetTrigger(kPrepGadget);
				this.gameController.audio.PlayFoleyAt(this.prepGadgetFoley, this.transform.position, 128, 1f);
			}
			
			this.prepChoice = newChoice;
			
			// Side effects of the new choice: 0 drops any prop, 1 plays the disguise effect, and 3
			// or 4 put a delayed potion or button prop in the right or left hand. Throw choices
			// keep whatever prop exists.
			switch (this.prepChoice)
			{
				case 0: this.DestroyProp(); break;
				case 1: this.ShowFx(EffectType.Disguise); break;
				case 3:
				{
					Transform hand = this.animator.GetBoneTransform(HumanBodyBones.RightHand);
					if(null != hand)
					{
						this.SpawnPropAndAttachTo(hand, GameController.assets.potionPrefab, GameController.assets.potionAppearanceDelay);
					}
					this.ShowFx(EffectType.Potion);
					break;
				}
				case 4:
				{
					Transform hand = this.animator.GetBoneTransform(HumanBodyBones.LeftHand);
					if(null != hand)
					{
						this.SpawnPropAndAttachTo(hand, GameController.assets.buttonPrefab, GameController.assets.buttonAppearanceDelay);
					}
					this.ShowFx(EffectType.Button);
					break;
				}
			}
		}

		// Stored last, after every comparison above has used the previous values.
		this.flags 	  = flags;
		this.linkType = linkType;
		this.diseaseHash = diseaseHash;
	}

	/// <summary>
	/// True when the mask bit is set in both sets or in neither; negating it detects a change of
	/// that bit.
	/// </summary>
	private static bool AnyFlagsIntersect (ThiefFlags f1, ThiefFlags f2, ThiefFlags mask) { return((f1 & mask) != 0 == ((f2 & mask) != 0)); }
	
	/// <summary>
	/// Releases the pooled disease attachment and clears the field, so a later rising edge can
	/// create it again.
	/// </summary>
	private void DestroyDisease()
	{
		ObjectPoolAux.DestroyPooled(this.gameController, this.disease);
		this.disease = null;
	}
	#endregion

	#region Actions / Buttons / Abilities
	/// <summary>
	/// Publishes pending changes, only from the owning in-game client, using the smallest RPC. A
	/// disease hash change uses the three-argument form, a link change or flush request the
	/// two-argument form, and a plain flag change the one-argument form. With nothing pending, no
	/// RPC is sent. Update calls this every frame.
	/// </summary>
	public void ApplyFlags() // Called by controller
	{
		/*
		 * Flag state may get out of sync between clients and never recover unless forced to update.
		 * 
		 * In order to handle this a forced flag is passed.
		 * A Force-Per-Frame is too much load in the happy case, so a spare bit of the link type byte is used to perform the flush.
		 */
		
		int flushMask = (this.flushFlags == true) ? 128 : 0;
		
		// Cleared whether or not a message goes out, so a flush requested on a remote or
		// out-of-game thief is dropped.
		this.flushFlags = false;
		
		if(this.isLocal && this.inGame)
		{
			if (this.diseaseHash != this.newDiseaseHash)
			{
				this.photonView.RPC("rpcApplyFlags3", PhotonTargets.All, (int)this.newFlags, (byte)(this.newLinkType | flushMask), this.newDiseaseHash);
			}
			else if (this.linkType != this.newLinkType || flushMask != 0)
			{
				this.photonView.RPC("rpcApplyFlags2", PhotonTargets.All, (int)this.newFlags, (byte)(this.newLinkType | flushMask));
			}
			else if (this.flags != this.newFlags)
			{
				this.photonView.RPC("rpcApplyFlags", PhotonTargets.All, (int)this.newFlags);
			}
		}
	}
	
	#region Dodge
	/// <summary>
	/// A byte with bit 7 clear starts a roll: it becomes the animator distance choice and opens the
	/// two-second dodge cooldown. Bit 7 set, as in the 0xFF from EndJump, ends the roll and resets
	/// the choice to -1.
	/// </summary>
	[PunRPC] protected void rpcJump (byte index)
	{
		if(this == null) { return; }
		bool start = (0 == (index & 128));
		
		if(start)
		{
			this.animator.SetInteger(kDistChoiceID, (int)index);
			this.animator.SetTrigger(kRollID);
			this.dodgeFlag = true;
			this.dodgeTimeout = false;
			this.dodgeTimer = kMaxTimeBetweenDodges;
		}
		else
		{
			this.animator.SetInteger(kDistChoiceID, -1);
			this.dodgeFlag = false;
		}
	}
	/// <summary>
	/// Draws a roll variant locally and broadcasts it to all clients, this one included.
	/// </summary>
	public void Jump() 	   { byte jumpChoice = (byte)this.dodgeRandom.Draw(); if(this.inGame) { this.photonView.RPC("rpcJump", PhotonTargets.All, jumpChoice); } }
	public void EndJump()  { if (this.inGame && this.isDodging) { this.photonView.RPC("rpcJump", PhotonTargets.All, (byte)0xFF); } }
	/// <summary>
	/// True while the base layer's current state is the one named roll_01.
	/// </summary>
	public bool isInDodgeAnim { get { return(this.animator.GetCurrentAnimatorStateInfo(kBaseLayer).IsName("roll_01")); } }
	public bool isDodging { get { return(this.dodgeFlag); } }
	#endregion
	
	#region Damage Logic / Death Processing
	/// <summary>
	/// Lets an active disguise gadget take the hit instead of the thief. Locally, a slot counts as
	/// active when state bit 1 is set and its timer covers the lapse, or when its cooldown started
	/// within the lapse. Remotely, it counts when its bit is set in activeGadgets. The disguise's
	/// Destructible then receives the damage and the thief's damage becomes 0.
	/// </summary>
	protected override int AdjustDamage(DamageType type, int damage, Vector4 effect, float lapse)
	{
		// Gadget Damage Route check
		if (this.gadgetWheel != null && this.gadgetWheel.slots != null)
		{
			for (int i = 0, iS = this.gadgetWheel.slots.Length; i < iS; ++i)
			{
				GadgetSlot slot = this.gadgetWheel.slots[i];
			
				if (slot == null) 
				{ 
					continue; 
				}
				
				if ((this.isLocal && (((slot.state & 1) != 0 && slot.timer >= lapse) || (slot.coolDownTimer > 0 && (slot.coolDown - slot.coolDownTimer) < lapse)))
				    || (!this.isLocal && (this.activeGadgets & (1 << i)) != 0)
				    )
				{
					// GADGETS
					if (slot.tag == "disguise")
					{
						if(slot.cookie == null)
						{
							continue;
						}
						
						Destructible dct = slot.cookie.GetComponent<Destructible>();
						
						if(dct == null)
						{
							Debug.LogErrorf(this, "AdjustDamage: {0} -> no destructible for gadget '{1}'", this.gamePlayer, slot.humanReadableID);
							continue;
						}
						
						// While the decoy's health is in this range and the hit is not a headshot,
						// damage over time and underground explosions skip the decoy and keep
						// hitting the thief. The continue inside the switch moves on to the next
						// slot.
						if (dct.health >= 0 && dct.health <= 40950000 && type != DamageType.HeadShot)
						{
							switch (type)
							{
								case DamageType.DiseaseDOT:
								case DamageType.PoisonDOT:
								case DamageType.DOT:
								case DamageType.UndergroundExplosion:
									continue;
							}
						}

						dct.OnTakeDamage(type, damage, effect);
						damage = 0;
						// Gadget takes priority of damage
					}
				}
			}
		}

		return(damage);
	}

	/// <summary>
	/// Reacts to a health change, where a negative cookie marks a replay. Local or replayed changes
	/// play death or hit feedback. Non-replayed changes also update counters, popups, drops,
	/// ragdoll reactions and the controller acknowledgements.
	/// </summary>
	protected override void OnHealthChange (DamageType type, int damage, Vector4 effect, int newHealth, short anim, short cookie)
	{
		base.OnHealthChange(type, damage, effect, newHealth, anim, cookie);
		
		bool replayed = (cookie < 0); // Check if this is a replay

		if(replayed || this.isLocal) // Play FX and sounds
		{
			// Logic For Death
			if (newHealth == 0) // We're dead, play an anim and sound
			{
				this.animator.SetInteger(kDeathChoiceID, 1 + anim); // 0 is no death state
				this.animator.SetBool(kDeathID, true);
				this.gameController.audio.PlayFoleyOn(this.deathGruntFoley, this.transform, 128, 1f);
			}
			else // Logic for hit
			{
				// Bullet damage animation
				if (type == DamageType.Bullet)
				{
					GameAssets assets = GameController.assets;
					Transform stunBone;
				
					// The stun effect attaches to the bone set in the assets, mapped onto the
					// ragdoll list (5 chest, 10 head, 0 hips). Any other bone falls back to the
					// root.
					switch(assets.stunFxBone)
					{
						case HumanBodyBones.Chest:	stunBone = this.ragdoll.bones[5].transform; break;
						case HumanBodyBones.Head:	stunBone = this.ragdoll.bones[10].transform; break;
						case HumanBodyBones.Hips:	stunBone = this.ragdoll.bones[0].transform; break;
						default:					stunBone = this.transform; break;
					}

					GameObject hitFx = ObjectPoolAux.InstantiatePooled(this.gameController, assets.stunHitFxPrefab, stunBone.position, Quaternion.identity, assets.stunFxDuration);

					if(null != hitFx)
					{
						hitFx.transform.parent = stunBone;
						hitFx.transform.localScale = Vector3.one;
					}

					this._stunnedTime = assets.stunFxDuration;
					this.animator.SetTrigger(kHitID);
					this.gameController.audio.PlayFoleyOn(this.bulletDamageGruntFoley, this.transform, 128, 1f);

					this.SetWorkFlags(false); //interrupt work bits if being shot
				}
				else if (type == DamageType.DiseaseDOT)
				{
					GameAssets assets = GameController.assets;
					Transform stunBone;
				
					switch(assets.diseaseFxBone)
					{
						case HumanBodyBones.Chest:	stunBone = this.ragdoll.bones[5].transform; break;
						case HumanBodyBones.Head:	stunBone = this.ragdoll.bones[10].transform; break;
						case HumanBodyBones.Hips:	stunBone = this.ragdoll.bones[0].transform; break;
						default:					stunBone = this.transform; break;
					}

					GameObject hitFx = ObjectPoolAux.InstantiatePooled(this.gameController, assets.diseaseHitFxPrefab, stunBone.position, Quaternion.identity, assets.diseaseFxDuration);

					if(null != hitFx)
					{
						hitFx.transform.parent = stunBone;
						hitFx.transform.localScale = Vector3.one;
					}
					
					this.gameController.audio.PlayFoleyOn(this.diseaseDamageGruntFoley, this.transform, 128, 1f);
				}
				else if (type == DamageType.PoisonDOT)
				{
					GameAssets assets = GameController.assets;
					Transform stunBone;
				
					// The poison effect uses the disease bone setting to choose where it attaches.
					switch(assets.diseaseFxBone)
					{
						case HumanBodyBones.Chest:	stunBone = this.ragdoll.bones[5].transform; break;
						case HumanBodyBones.Head:	stunBone = this.ragdoll.bones[10].transform; break;
						case HumanBodyBones.Hips:	stunBone = this.ragdoll.bones[0].transform; break;
						default:					stunBone = this.transform; break;
					}

					GameObject hitFx = ObjectPoolAux.InstantiatePooled(this.gameController, GameController.assets.poisonHitFxPrefab, stunBone.position, Quaternion.identity, assets.poisonFxDuration);

					if(null != hitFx)
					{
						hitFx.transform.parent = stunBone;
						hitFx.transform.localScale = Vector3.one;
					}

					this.gameController.audio.PlayFoleyOn(this.poisonDamageGruntFoley, this.transform, 128, 1f);
				}
				else if (type == DamageType.DOT)
				{
					this.gameController.audio.PlayFoleyOn(this.bulletDamageGruntFoley, this.transform, 128, 1f);
				}
				else if (type == DamageType.Explosion || type == DamageType.UndergroundExplosion)
				{
					this.gameController.audio.PlayFoleyOn(this.explosionDamageGruntFoley, this.transform, 128, 1f);
				}
			}
		}

		if (!replayed)
		{
			if (anim == 0xFF) // 255 is how we identify a near miss
			{
				if (this.gameController.damagePopups != null && this.damageBone != null)
				{
					Vector3 damageIconPos = this.damageBone.transform.position - this.transform.position;
					this.gameController.damagePopups.AddEffect(this.gameObject, damageIconPos, "damage_effect_so_close", GameController.assets.soCloseColor);
					this.bulletNearMisses++;
				}
			}
			else if (damage != 0)
			{
				this.bulletHits++;
			}
			
			// Popups appear only on an actual health drop: a killed marker for lethal non-headshot
			// damage, then a damage number coloured by damage type and flagged for headshots.
			if (newHealth < this.health)
			{
				if(this.gameController.damagePopups != null && this.damageBone != null)
				{
					Vector3 damageIconPos = this.damageBone.transform.position - this.transform.position;
					if(newHealth <= 0 && type != DamageType.HeadShot)
					{
						this.gameController.damagePopups.AddSpriteEffect(this.gameObject, damageIconPos, DamagePopup.SpriteType.Killed);
					}

					Color damageColor = GameController.assets.damageColor;
					
					if(type == DamageType.PoisonDOT)
					{
						damageColor = GameController.assets.poisonDamageColor;
					}
					else if(type == DamageType.DiseaseDOT)
					{
						damageColor = GameController.assets.diseaseDamageColor;
					}
					else if(type == DamageType.HeadShot)
					{
						damageColor = GameController.assets.headshotColor;
					}

					this.gameController.damagePopups.AddDamage(this.gameObject, damageIconPos, damage, damageColor, type == DamageType.HeadShot);
				}
			}

			if (newHealth > 0) // Restore Animator (Only thing allowed to set death state to false, ever)
			{
				this.animator.SetBool(kDeathID, false);
			}
			else
			{
				// Power Logic
				this.animator.SetFloat(kSpeedID, 0f);

				// On death the bag sprays money from the bag bone, or from the root when there is
				// no bag.
				if(this._bagComponent != null)
				{
					this._bagComponent.CreateMoneyShower(this.gameController, (this._bagBone ?? this.transform).position, Quaternion.Euler(-90f, 0f, 0f));
				}

				// The drops take consecutive IDs from cookie, which ResolveDamage allocates as a
				// pair. With both a football and money, the football takes the first ID and the
				// money the next. With only money, the money takes the first.
				if (this.hasFootball) { this.DropFootball(cookie++); }
				if (this.stolenMoney.Value > 0) 	{ this.DropMoney(cookie++); }
				
				if (type == DamageType.HeadShot && this.gameController.damagePopups != null && this.damageBone != null)
				{
					Vector3 damageIconPos = this.damageBone.transform.position - this.transform.position;
					this.gameController.damagePopups.AddSpriteEffect(this.gameObject, damageIconPos, DamagePopup.SpriteType.Headshot);

					if(this.gameController.localSniper != null)
					{
						if(!Tutorial.TutorialManager.instance || Tutorial.TutorialManager.instance.AreAllGatesCleared())
						{
							// The rank is stored at the current headshot count before it is
							// incremented, so entries fill from index 0. It is stored outside the
							// tutorial, or after all its gates are cleared.
							this.gameController.sniper.gamePlayer.headShotPlayerRanks[this.gameController.sniper.gamePlayer.headShots] = this.gamePlayer.persona.rank;
						}
						this.gameController.sniper.gamePlayer.headShots++;
					}
					this.headShotsReceived++;
				}
			}
			
			// Processing of Damage
			if(damage > 0)
			{
				if (type == DamageType.Explosion && this.disguiseIndex < 0) // Explosions jack everything
				{
					this.ClearMiniMe();
					this.animator.SetFloat(kSpeedID, 0f);
					this.animator.enabled = false;
					// The impulse strength comes from ComputeExplosiveScale and pushes outward
					// from the effect position with radius effect.w and upward modifier 2.
					float scale = this.ComputeExplosiveScale((0 >= newHealth), damage);
					this.ragdoll.WakeUp(delegate(Rigidbody x) 
					{
						x.AddExplosionForce(scale, effect, effect.w, 2f, ForceMode.Impulse);
					});
					this.gamePlayer.blownUp += 1;
					this.SetSlideFlags(false);
					this.SetWorkFlags(false);
				}
				
				// break groundhog from bag hitting
				if (type == DamageType.UndergroundExplosion && this.isGroundHoggin && this.controller != null) 
				{
					this.controller.ExitGroundhog();
				}
				
				if (type == DamageType.Collision && this.disguiseIndex < 0) // Collision gets knocked over
				{
					this.ClearMiniMe();
					this.animator.SetFloat(kSpeedID, 0f);
					this.animator.enabled = false;
					this.ragdoll.WakeUp( delegate(Rigidbody x) 
					{
						x.AddForce(effect, ForceMode.Impulse); // No scaling
					});
					this.SetSlideFlags(false);
					this.SetWorkFlags(false);
				}
				
				if (newHealth == 0) // DIED, SEND TO CLIENTS LIVING
				{
					this.AckDied(type, damage, effect);
				}
				else // Just got hit
				{
					// Collision and explosion hits knock out a thief who is not disguised. Bag
					// shots and all other damage go to the controller as bag or gadget hits. A
					// zero-damage bag shot still counts as a bag hit below.
					if ((type == DamageType.Collision || type == DamageType.Explosion) && this.disguiseIndex < 0)
					{
						this.AckKnockedOut();
					}
					else if (type == DamageType.BagShot)
					{
						this.AckBagHit();
					}
					else
					{
						this.AckGadgetHit(damage);
					}
				}
			}
			else if(type == DamageType.BagShot)
			{
				this.AckBagHit();
			}
		}
	}
	
	/// <summary>
	/// When the hit will kill and there is a football or money to drop, two net IDs are allocated
	/// and sent as the cookie, which OnHealthChange uses for the drops.
	/// </summary>
	protected override short ResolveDamage (Vector4 whence, byte type, short damage, Vector4 effect, short newHealth, byte anim, short cookie)
	{
		if (newHealth == 0)
		{
			if (this.hasFootball || this.stolenMoney.Value > 0)
			{
				cookie = this.gameController.AllocNetID(2);
			}
		}
		
		return base.ResolveDamage(whence, type, damage, effect, newHealth, anim, cookie);
	}
	
	/// <summary>
	/// Strength = min(max, base + factor * damage), using the lethal or non-lethal parameter set.
	/// With base 10, factor 0.5 and damage 40, it is 30 unless the cap is lower.
	/// </summary>
	private float ComputeExplosiveScale (bool lethal, float damage)
	{
		float baseStrength, mulStrength, maxStrength;
		
		if (lethal)
		{
			baseStrength = GameController.parameters.lethalBaseExplosiveStrength;
			mulStrength  = GameController.parameters.lethalExplosiveDamageFactor;
			maxStrength  = GameController.parameters.lethalBaseExplosiveStrengthMax;
		}
		else
		{
			baseStrength = GameController.parameters.nonLethalBaseExplosiveStrength;
			mulStrength  = GameController.parameters.nonLethalExplosiveDamageFactor;
			maxStrength  = GameController.parameters.nonLethalBaseExplosiveStrengthMax;
		}
		
		return(Mathf.Min(maxStrength, baseStrength + mulStrength * damage));
	}
	
	#region Knocked Out Handling
	/// <summary>
	/// Broadcasts only while in game; rpcRevive then runs on every client.
	/// </summary>
	public void Revive()
	{
		if (this.inGame)
		{
			this.photonView.RPC("rpcRevive", PhotonTargets.All);
		}
	}
	
	[PunRPC] protected void rpcRevive()
	{
		// Clears every flag except ExitingGroundhog, unhides body and attachments, drops the prop,
		// makes the root body kinematic and adds the injured marker if missing. A loose ragdoll's
		// Sleep result picks face up or face down and aligns root and hips. The animator is
		// advanced one second into the stand-up, then Injured is raised and a full resend
		// requested.
		if(this == null) { return; }
		// Reset necessary effect flags to render/simulate propper
		
		this.flags 		&= ThiefFlags.ExitingGroundhog; // Keep only ExitingGroundhog
		this.newFlags 	&= ThiefFlags.ExitingGroundhog;
		
		this.HideLowerBody(false);
		this.HideUpperBody(false);
		this.HideAttachments(false);

		this.DestroyProp();
		
		Rigidbody rigidbody = this.GetComponent<Rigidbody>();
		rigidbody.isKinematic = true;
		
		if(null == this.injuredFx)
		{
			this.injuredFx = ObjectPoolAux.InstantiatePooled(this.gameController, GameController.assets.injuredFxPrefab, this.headBone.TransformPoint(new Vector3(-0.3f, 0.30f, 0f)), Quaternion.identity);
		}
		
		int standupDirection = 0;
		if (this.ragdoll.awake)
		{
			standupDirection = this.ragdoll.Sleep() < 0 ? -1 : 1;
			if (this.underGround)
			{
				this.ragdoll.bones[0].sleepPosition = this.transform.position;
			}
			else
			{
				this.transform.position = this.ragdoll.bones[0].sleepPosition;
			}
		}
		
		this.animator.enabled = true;
		this.animator.SetBool(kDeathID, false);
		
		if(standupDirection != 0) // Play standup
		{
			this.animator.SetTrigger(standupDirection > 0 ? kFaceUp : kFaceDown);
			this.animator.Update(1.0f);
		}
		
		this.SetThiefFlags(ThiefFlags.Injured, true);
		this.flushFlags = true;
		this.groundCheckTimer = 0.0f;
		this.groundRestCount = 0;
		this.underGround = false;
	}
	
	/// <summary>
	/// Death bookkeeping. A frozen thief becomes a perma-frozen ragdoll whose bag is pushed by half
	/// the damage along the effect. The local sniper's kills are tallied by state. The owning
	/// client then hands death to the controller, deactivates every active gadget and fires
	/// OnThiefKilled. deathTime starts the heat fade.
	/// </summary>
	private void AckDied(DamageType type, int damage, Vector4 effect)
	{
		if(type == DamageType.HeadShot && null != this.gameController.localSniper)
		{
			this.gameController.localSniper.Invoke("HeadShotChatter", 0.667f);
		}
		
		if(this.isFrozen)
		{
			this.ragdoll.PermaFreeze();
			this.GetComponent<Rigidbody>().isKinematic = false;
			this._bagBone.GetComponent<Collider>().attachedRigidbody.AddForce((Vector3)(effect * (damage * 0.5f)), ForceMode.Impulse);
		}

		// Stats
		if(this.gameController.localSniper != null)
		{
			GamePlayer sp = this.gameController.localSniper.gamePlayer; // Cached value, we'll be a while

			if(this.isFrozen) 			{ sp.IncrementDictionary(sp.killedStates, "frozen", 					1); }
			if(this.isTaunting) 		{ sp.IncrementDictionary(sp.killedStates, "taunt", 						1); }
			if(type == DamageType.DiseaseDOT) { sp.IncrementDictionary(sp.killedStates, "disease", 						1); }
			if(type == DamageType.PoisonDOT) { sp.IncrementDictionary(sp.killedStates, "poison", 						1); }
			if(this.onTipToes) 			{ sp.IncrementDictionary(sp.killedStates, "tiptoes", 					1); }
			if(this.isBoogieing) 		{ sp.IncrementDictionary(sp.killedStates, "boogie", 					1); }
			if(type == DamageType.Explosion || type == DamageType.UndergroundExplosion) { sp.explosiveKills++; }
			
			sp.kills++;
		}
		
		if (this.isLocal)
		{
			this.controller.Died(type == DamageType.HeadShot); // let controller take it from here
			
			// Make sure when thief dies, they clean up their loose ends on their local controller
			for (int i = 0, iC = this.gadgetWheel.slots.Length; i < iC; ++i)
			{
				GadgetSlot slot = this.gadgetWheel.slots[i];
				if (slot != null && (this.activeGadgets & (1 << i)) != 0)
				{
					this.controller.DeactivateGadget(i); // Deactivate only happens by thief, need to handle cleanup on local
				}
			}
			
			if (this.OnThiefKilled != null) 
			{
				this.OnThiefKilled();
			}
		}

		this.deathTime = this.DEATH_TIME;
	}

	/// <summary>
	/// A thief whose ragdoll is not asleep goes DOWN for 1 s. One whose ragdoll is already asleep
	/// goes to STANDUP for knockoutPanicTime, and the owner raises Panic. In both cases concealment
	/// and the prep choice are reset and speed is zeroed.
	/// </summary>
	private void AckKnockedOut()
	{
		if(!this.ragdoll.sleeping)
		{
			this.knockoutState = KNOCKOUT_DOWN;
			this.knockoutTimer = 1f;
		}
		else
		{
			this.knockoutState = KNOCKOUT_STANDUP;
			this.knockoutTimer = GameController.parameters.knockoutPanicTime;
		}

		this.HideLowerBody(false);
		this.HideUpperBody(false);
		this.HideAttachments(false);

		this.prepChoice = 0;
		this.speed.bits = 0;
		
		if(this.isLocal)
		{
			if(this.ragdoll.sleeping)
			{
				this.SetPanicFlags(true); // Treat Panic fleeing as a special state, Recover will turn it off after a series of duration
			}
			
			this.controller.KnockedOut();
		}
	}
	
	/// <summary>
	/// The controller is notified only on the owning client.
	/// </summary>
	private void AckBagHit()
	{
		if(this.isLocal)
		{
			this.controller.BagHit();
		}
	}
	
	private void AckGadgetHit(int damage)
	{
		if(this.isLocal)
		{
			this.controller.GadgetHit(damage);
		}
	}
	#endregion
	
	#region Escaping
	// This is go-time, this thief has finished hoisting their bag, lets RPC-Away!
	// Other Clients Won't Receive THIS RPC Until Stable Sync of thief is achieved
	[PunRPC] protected void rpcSetEscaped()
	{
		if(this == null) { return; }
		
		// The owner cancels effects, clears detonator charges, deactivates active gadgets and
		// reports the escape with cover, pawn and money. Every client hides the football, boogie
		// effect, drip, colliders and renderers, stops the animator and sets escaped, which takes
		// the thief out of the game.
		if (this.inGame)
		{
			if(this.isLocal)
			{
				this.controller.CancelAllEffects(false); // Ignore animation control
				if (this.detonator != null) { this.detonator.ClearCharges(); }
				
				for (int i = 0, iC = this.gadgetWheel.slots.Length; i < iC; ++i)
				{
					GadgetSlot slot = this.gadgetWheel.slots[i];
					if (slot != null && (this.activeGadgets & (1 << i)) != 0)
					{
						this.controller.DeactivateGadget(i); // Deactivate only happens by thief, need to handle cleanup on local
					}
				}
				
				this.gameController.ThiefEscaped(this.controller.coverPoint.coverID, this.pawnID, (int)this.stolenMoney);
			}

			if (this.football != null) { this.football.gameObject.SetActive(false); }
			if (this.boogieFxInstance != null) { this.boogieFxInstance.SetActive(false); }
			if (this.escapeFoley != null) { this.gameController.audio.PlayFoleyAt(this.escapeFoley, this.transform.position, 128, 1.0f); }
			
			this._bagComponent.ShowMoneyDrip(false);
			this.colliders.ForEach(delegate(CollidingPart c) { c.collider.enabled = false; });

			this.characterRenderer.enabled = false;
			this._bagComponent._renderer.enabled = false;
			if (this.maskRenderer != null) { this.maskRenderer.enabled = false; }
			
			this.animator.enabled = false;
			
			this.escaped = true;
			
			if (this.gameController.damagePopups != null)
			{
				Vector3 damageIconPos = this.damageBone.transform.position - this.transform.position;
				this.gameController.damagePopups.AddSpriteEffect(this.gameObject, damageIconPos, DamagePopup.SpriteType.Escaped);
			}
		}
	}
	
	/// <summary>
	/// Broadcasts only while in game. rpcSetEscaped checks inGame again, so a repeated call does
	/// nothing once the thief has escaped.
	/// </summary>
	public void SetEscaped()
	{
		if (this.inGame)
		{
			// Marks Thief As Gone As Far As Server Is Concerned
			this.photonView.RPC("rpcSetEscaped", PhotonTargets.All);
		}
	}
	#endregion
	
	#region Bomb-Ball
	[PunRPC] protected void rpcCallForBall(int toID)
	{
		// On each client, only a bot carrying the football throws it to the requester.
		if(this == null) { return; }
		// Called from other thief to force throw the ball RPC, usually only from local thief to teammate thief
		if (this.hasFootball && this.controller is ThiefBot)
		{
			this.rpcThrowTo(toID);
		}
	}
	
	/// <summary>
	/// A thief without a controller sends the request by RPC, and a bot controller throws directly.
	/// A thief under a ThiefPlayer does nothing.
	/// </summary>
	public void CallForBall(Thief to)
	{
		if (this.controller == null) // This is the "controller" (throwingThief) //called on remote player, not the ball carrier
		{
			this.photonView.RPC("rpcCallForBall", PhotonTargets.All, to.pawnID);
		}
		else if (this.controller is ThiefBot) // called on controller of ball
		{
			this.rpcThrowTo(to.pawnID);
		}
	}
	
	[PunRPC] protected void rpcThrowTo(int toID)
	{
		// Finds the receiver in the static list and throws. An unknown ID or a missing football
		// does nothing.
		if(this == null) { return; }
		if (this.hasFootball)
		{
			Thief toThief = null;
			for(int i = 0; i < Thief.thieves.Count; i++)
			{
				if (Thief.thieves[i].pawnID == toID)
				{
					toThief = Thief.thieves[i];
					break;
				}
			}
			
			if (toThief != null)
			{
				this.football.ThrowTo(toThief);
			}
		}
	}
	
	/// <summary>
	/// Throws only to a receiver that is still in game and alive.
	/// </summary>
	public void ThrowTo(Thief t)
	{
		if (this.hasFootball && t.inGame && t.health > 0)
		{
			this.photonView.RPC("rpcThrowTo", PhotonTargets.All, t.pawnID);
		}
	}
	#endregion
	
	#region Giving Things to Others
	/// <summary>
	/// Hands the football over directly, without an RPC. A null target leaves the football where it
	/// is.
	/// </summary>
	public void GiveFootballTo(Thief t)
	{
		if (t != null)
		{
			this.football.ThrowTo(t);
			this.hasFootball = false;
		}
	}
	
	/// <summary>
	/// Moves the whole stolen amount and counts the gift on both sides. A null target leaves the
	/// money where it is.
	/// </summary>
	public void GiveMoneyTo(Thief t)
	{
		if (t != null)
		{
			t.stolenMoney += this.stolenMoney;
			t.cashGiftsReceived += 1;
			this.cashGiftsMade += 1;
			
			// Bye bye money
			this.stolenMoney = 0;
		}
	}
	#endregion
	
	#region Shader Magic
	// Heat
	public void ShowHeat (bool show)
	{
		// Heat is a request. While frozen, SwitchShader refuses heat, but useHeatShader stays set,
		// so ResetShader picks heat once the frozen flag is gone.
		this.useHeatShader = show;
		if (show) { this.SwitchShader(ThiefShaderMode.Heat); }
		else { this.ResetShader(); }
	}
	
	/// <summary>
	/// Pushes the concealment vector through the shared property block, leaving the heat value
	/// stored there unchanged.
	/// </summary>
	private void UpdateCharacterRenderer()
	{
		this._materialProperties.SetVector(this._concealmentMaskPropertyId, this._concealmentMask);
		this.characterRenderer.SetPropertyBlock(this._materialProperties);
	}

	/// <summary>
	/// Replaces a renderer's shared material with the controller's variant of it and applies the
	/// given property block.
	/// </summary>
	private Material PrepareRenderer (Renderer r, MaterialPropertyBlock props)
	{
		Material source = r.sharedMaterial;
		Material result = this.gameController.FetchMaterialVariant(source, source.shader);
		r.material = result; // Local material is created on the fly based on text and shader
		r.SetPropertyBlock(props);
		return(result);
	}

	/// <summary>
	/// Fetches the frozen and heat variants up front, so later shader switches need no lookup. It
	/// needs the bag renderer attached in Start.
	/// </summary>
	private void PrepareMaterials()
	{
		// HeatMap Variant's material needed immediately, ensure all variable non-const materials are loaded
		Material heatmapSource = GameController.assets.heatmapMaterial;
		this._heatmapMaterial = this.gameController.FetchMaterialVariant(heatmapSource, heatmapSource.shader);
		
		// Frozen Variant's material needed immediately, ensure all variable non-const materials are loaded
		this._frozenMaterial = this.gameController.FetchFrozenMaterial(this.characterRenderer.sharedMaterial.mainTexture);
		this._frozenBagMaterial = this.gameController.FetchFrozenMaterial(this._bagComponent._renderer.sharedMaterial.mainTexture);
		if(null != this.maskRenderer)
		{
			this._frozenMaskMaterial = this.gameController.FetchFrozenMaterial(this.maskRenderer.sharedMaterial.mainTexture);
		}
		
		// All materials renderered on switch when change detected
		// These materials may be material that's shared, due to proper material sharing
		this._stdMaterial = this.PrepareRenderer(this.characterRenderer, this._materialProperties);
		
		if(null != this._bagComponent)
		{
			this._stdBagMaterial = this.PrepareRenderer(this._bagComponent._renderer, this._materialProperties);
		}
		
		if(null != this.maskRenderer)
		{
			this._stdMaskMaterial = this.PrepareRenderer(this.maskRenderer, this._maskMaterialProperties);
		}
	}
	

	
	/// <summary>
	/// Priority is frozen, then heat, then standard. The standard path restores materials, puts
	/// renderers back on the Pawn layer and reapplies concealment.
	/// </summary>
	protected void ResetShader()
	{
		if (this.isFrozen) { this.SwitchShader(ThiefShaderMode.Frozen); }
		else if (this.useHeatShader) { this.SwitchShader(ThiefShaderMode.Heat); }
		else
		{
			int defaultThiefLayer = LayerMask.NameToLayer("Pawn");
			
			this.characterRenderer.material = this._stdMaterial;
			this.characterRenderer.gameObject.layer = defaultThiefLayer;
			
			if(null != this._bagComponent)
			{
				Renderer r = this._bagComponent._renderer;
				r.material = this._stdBagMaterial;
				r.gameObject.layer = defaultThiefLayer;
			}
			if(null != this.maskRenderer)
			{
				this.maskRenderer.material = this._stdMaskMaterial;
				this.maskRenderer.gameObject.layer = defaultThiefLayer;
			}
			
			this.UpdateCharacterRenderer();
		}
	}
	
	/// <summary>
	/// Heat moves the renderers to the Sniper Scope Effect layer and puts the heatmap material on
	/// all three. Frozen keeps the Pawn layer, uses the frozen variants and clears the property
	/// blocks. UpdateCharacterRenderer runs last because clearing the blocks also wipes the
	/// concealment vector.
	/// </summary>
	protected void SwitchShader (ThiefShaderMode mode)
	{
		if (mode == ThiefShaderMode.Default) 
		{ 
			this.ResetShader(); 
			return; 
		}
		else if (mode == ThiefShaderMode.Heat) 
		{ 
			if (this.isFrozen) { return; } // No overriding frozen shaders
		}

		int layer = LayerMask.NameToLayer("Pawn");
		
		Material mat = this._stdMaterial;
		Material maskShader = this._stdMaskMaterial;
		Material bagMat = this._stdBagMaterial;
		
		MaterialPropertyBlock properties = null;
		
		switch(mode) // determine debug shader
		{
			case ThiefShaderMode.Heat: 
				layer = LayerMask.NameToLayer("Sniper Scope Effect"); 
				mat 		= this._heatmapMaterial;
				maskShader 	= this._heatmapMaterial; 
				bagMat 		= this._heatmapMaterial;
				properties = this._materialProperties;
				break;
			
			case ThiefShaderMode.Frozen: 
				mat = this._frozenMaterial; 
				maskShader = this._frozenMaskMaterial; 
				bagMat = this._frozenBagMaterial;
				break;
		}
		
		if (mode == ThiefShaderMode.Heat)
		{
			// A living thief gets full heat 1; a dead one gets the remaining fraction of the death
			// fade.
			float normalizedTime = this.health <= 0 ? (this.deathTime / this.DEATH_TIME) : 1.0f;
			this._materialProperties.SetFloat(this._heatPropertyId, normalizedTime);
			this._maskMaterialProperties.SetFloat(this._heatPropertyId, normalizedTime);
		}
		else // No need to be re-evaluating it'll always be 1.0f other than HeatMap
		{
			this._materialProperties.Clear();
			this._maskMaterialProperties.Clear();
		}
		
		this.characterRenderer.material = mat;
		this.characterRenderer.gameObject.layer = layer;
		
		if(this._bagComponent != null)
		{
			this.SwitchBagMaterial(bagMat, properties);
			this._bagComponent._renderer.gameObject.layer = layer;
		}
		
		if(null != this.maskRenderer)
		{
			this.SwitchMaskMaterial(maskShader);
			this.maskRenderer.gameObject.layer = layer;
		}
		
		this.UpdateCharacterRenderer();
	}
	
	/// <summary>
	/// properties is null in frozen mode, which clears the bag's property block.
	/// </summary>
	private void SwitchBagMaterial (Material alternative, MaterialPropertyBlock properties)
	{
		if(null != this._bagComponent)
		{
			Renderer r = this._bagComponent._renderer;
			r.material = alternative;
			r.SetPropertyBlock(properties);
		}
	}
	
	private void SwitchMaskMaterial (Material alternative)
	{
		this.maskRenderer.material = alternative;
		this.maskRenderer.SetPropertyBlock(this._maskMaterialProperties);
	}
	
	#endregion
	
	#region Thief Loadout Modification
	[PunRPC] protected void rpcChangeGadget(int slot, string name, int count) 
	{
		// Replaces a slot outright. An unknown gadget name empties the slot, and out-of-range
		// indices are ignored.
		if(this == null) { return; }
		if (slot < 0 || slot >= this.gadgetWheel.slots.Length) { return; }
		GadgetSlot newSlot = null;
		GadgetData gadget = Constants.FindGadget(name);
		if (gadget != null) { newSlot = new GadgetSlot(gadget, count); }
		this.gadgetWheel.slots[slot] = newSlot;
	}
	
	public void AddAdditionalGadget(string name, byte count, bool activate)
	{
		this.photonView.RPC("rpcAddAdditionalGadget", PhotonTargets.All, name, count, activate);
	}
	
	/// <summary>
	/// A slot from 3 to 11 already holding this gadget, matched by either ID, gains the count, and
	/// an inactive one is force-activated for a local in-game owner. Otherwise the first empty or
	/// used-up slot gets a new one. If every slot is taken, or the name is unknown, nothing
	/// changes.
	/// </summary>
	[PunRPC] protected void rpcAddAdditionalGadget(string name, byte count, bool activate)
	{
		if(this == null) { return; }
		// First see if this gadget exists in the list, then add to it, size is fixed
		for (int i = 3; i < (3 + Thief.kMaxAdditionalGadgets); ++i)
		{
			GadgetSlot slot = this.gadgetWheel.slots[i];
			
			if (slot != null)
			{
				// Allow updating of humanReadableID || productID for data driven changes
				if (slot.humanReadableID == name || slot.constData.productID == name)
				{
					slot.count += (int)count;
					
					// See if it has to be reactiviated
					if (this.isLocal && this.inGame && slot.isActive == false)
					{
						this.controller.ForceActivateGadget(i, GadgetActivationFlags.Additional);
					}
					
					return;
				}
			}
		}
		
		// Not found, use recent removals
		for (int i = 3; i < (3 + Thief.kMaxAdditionalGadgets); ++i)
		{
			GadgetSlot slot = this.gadgetWheel.slots[i];
			if (slot == null || slot.anyRemaining == false)
			{
				GadgetSlot newSlot = null;
				GadgetData gadget = Constants.FindGadget(name);
				if (gadget != null) 
				{ 
					newSlot = new GadgetSlot(gadget, count); 
					this.gadgetWheel.slots[i] = newSlot; 
					
					//set this up so that tutorial can activate
					//recent removals can't be activated instantly anyway, no need to check, so force
					if (this.isLocal && this.inGame)
					{
						this.controller.ForceActivateGadget(i, GadgetActivationFlags.Additional);
					}
				}
				
				return;
			}
		}
	}
	#endregion
	
	#region Status Effects
	public void ShowDamageEffect(DamagePopup.SpriteType t)
	{
		this.photonView.RPC("rpcShowDamageEffect", PhotonTargets.All, (int)t);
	}
	
	[PunRPC] 
	protected void rpcShowDamageEffect(int t)
	{
		if(this == null) { return; }
		// The popup offset is the damage bone relative to the root. Nothing shows without a popup
		// manager.
		if (this.gameController.damagePopups != null)
		{
			Vector3 damageIconPos = this.damageBone.transform.position - this.transform.position;
			this.gameController.damagePopups.AddSpriteEffect(this.gameObject, damageIconPos, (DamagePopup.SpriteType)t);
		}
	}
	
	public void SetFrozen(bool frozen)
	{
		SetThiefFlags(ThiefFlags.Frozen, frozen);
	}

	public bool isFrozen { get { return((this.flags & ThiefFlags.Frozen) != 0); } }

	public void SetPoisoned(bool poisoned)
	{
		SetThiefFlags(ThiefFlags.Poisoned, poisoned);
	}

	public bool isPoisoned { get { return((this.flags & ThiefFlags.Poisoned) != 0); } }

	public void SetDiseased(bool diseased, int hash)
	{
		//only change the hash for the animator if were setting diseased this flag
		if(diseased)
			this.newDiseaseHash = hash;
	
		this.SetThiefFlags(ThiefFlags.Diseased, diseased);
	}

	public bool isDiseased { get { return((this.flags & ThiefFlags.Diseased) != 0); } }
	
	public bool isBoogieing { get { return((this.flags & ThiefFlags.Boogie) != 0); } }

	float _boogieStartTime;
	/// <summary>
	/// Checks the published flag, so the start time is recorded only while boogie is not yet
	/// showing.
	/// </summary>
	public void StartBoogie ()
	{
		if ((this.flags & ThiefFlags.Boogie) == 0)
		{
			this._boogieStartTime = this.gameController.gameTimer;
			SetThiefFlags(ThiefFlags.Boogie, true);
		}
	}
	
	public void EndBoogie ()
	{
		if ((this.flags & ThiefFlags.Boogie) != 0)
		{
			SetThiefFlags(ThiefFlags.Boogie, false);
			
			this.gamePlayer.boogieTime += this.gameController.gameTimer - this._boogieStartTime;
		}
	}
	
	public void SetCaltrops(bool caltrops)
	{
		SetThiefFlags(ThiefFlags.Caltrops, caltrops);
	}

	public bool isCaltropped { get { return((this.flags & ThiefFlags.Caltrops) != 0); } }
	public bool isTrapImmune { get { return((this.flags & ThiefFlags.TrapImmune) != 0); } }
	
	public bool isExhausted { get { return((this.flags & ThiefFlags.Exhausted) != 0); } }
	#endregion
	
	#region Groundhog
	
	/// <summary>
	/// Groundhog sequence on the owning client: SetEnteringGroundhog raises Entering,
	/// OnHideBurrowingThief hides body and attachments, and OnCompleteBurrowingAnimaton swaps
	/// Entering for Using. Then SetExitingGroundhog raises Exiting, OnShowEmerging unhides, and
	/// OnCompleteEmergeAnimation clears all three flags.
	/// </summary>
	public void SetEnteringGroundhog (int index) { this.groundhogIndex = index; this.SetThiefFlags(ThiefFlags.EnteringGroundhog, true); }
	public void OnHideBurrowingThief ()
	{
		if (this.isLocal)
		{
			this.HideLowerBody(true);
			this.HideUpperBody(true);
			this.HideAttachments(true);
		}
	}
	public void OnCompleteBurrowingAnimaton ()
	{
		if (this.isLocal)
		{
			this.SetThiefFlags(ThiefFlags.EnteringGroundhog, false);
			this.SetThiefFlags(ThiefFlags.UsingGroundhog, true);
		}
	}
	
	[PunRPC] protected void rpcForceExitGroundhog() 
	{
		if(this == null) { return; }
		if (this.isLocal)
		{
			this.controller.ExitGroundhog();
		}
	}
	public void ForceExitGroundhog() { this.photonView.RPC("rpcForceExitGroundhog", PhotonTargets.All); }
	
	/// <summary>
	/// Clears groundhogIndex on every client; the flags change only on the owner.
	/// </summary>
	public void SetExitingGroundhog () { this.groundhogIndex = -1; if (this.isLocal) { this.SetThiefFlags(ThiefFlags.EnteringGroundhog, false); this.SetThiefFlags(ThiefFlags.UsingGroundhog, false); this.SetThiefFlags(ThiefFlags.ExitingGroundhog, true); } }
	public void OnShowEmerging ()
	{
		if (this.isLocal)
		{
			this.HideLowerBody(false);
			this.HideUpperBody(false);
			this.HideAttachments(false);
		}
		
	}
	public void OnCompleteEmergeAnimation ()
	{
		if (this.isLocal)
		{
			this.SetThiefFlags(ThiefFlags.EnteringGroundhog, false);
			this.SetThiefFlags(ThiefFlags.UsingGroundhog, false);
			this.SetThiefFlags(ThiefFlags.ExitingGroundhog, false);
		}
	}
	
	public bool isGroundHoggin { get { return((this.flags & (ThiefFlags.EnteringGroundhog | ThiefFlags.UsingGroundhog)) != 0); } }
	
	#endregion
	
	#region FX Based
	[PunRPC] 
	protected void rpcPlayEffect(byte effectType)
	{
		if(this == null) { return; }
		this.ShowFx((EffectType)effectType);
	}
	
	#region Stamina
	public void OnStaminaBoost()
	{
		if(this.inGame)
		{
			this.photonView.RPC("rpcPlayEffect", PhotonTargets.All, (byte)EffectType.StaminaBoost);
		}
	}
	#endregion
	
	#region Adrenaline
	/// <summary>
	/// Adds mult times the maximum, capped at the maximum: with a maximum of 100, mult 0.25 and a
	/// current value of 90, the result is 100. It needs a controller on this client.
	/// </summary>
	public void OnAdrenalineBoost(float mult)
	{
		this.controller.adrenaline = Mathf.Min(this.controller.adrenaline + (this.maxAdrenaline * mult), this.maxAdrenaline);
		
		if(this.inGame)
		{
			this.photonView.RPC("rpcPlayEffect", PhotonTargets.All, (byte)EffectType.AdrenalineBoost);
		}
	}
	#endregion
	
	/// <summary>
	/// Plays the base effect, then an optional prefab and sound for the type. Types with time -1
	/// spawn without a lifetime argument. Unlisted types keep the defaults of no prefab, no sound
	/// and the chest bone. Returns the new prefab instance, or the base result when there is no
	/// prefab.
	/// </summary>
	protected override GameObject ShowFx (EffectType effectType)
	{
		GameObject fx = base.ShowFx(effectType); // bubbling shared effect require to pass
		
		GameObject prefab = null;
		float time = 2.1f;
		HumanBodyBones bone = HumanBodyBones.Chest;
		FoleyAsset foley = null;
		
		GameAssets assets = GameController.assets;
		
		switch(effectType)
		{	
			case EffectType.Heal: prefab = assets.healFxPrefab; time = assets.healFxDuration; bone = assets.healFxBone; break;
			case EffectType.HealthBoost: prefab = assets.healthBoostFxPrefab; time = assets.healthBoostFxDuration; bone = assets.healthBoostFxBone; break;
			case EffectType.AdrenalineBoost: prefab = assets.adrenalineBoostFxPrefab; time = assets.adrenalineBoostFxDuration; bone = assets.adrenaliineBoostFxBone; break;
			case EffectType.StaminaBoost: prefab = assets.staminaFxPrefab; time = assets.staminaBoostFxDuration; bone = assets.staminaBoostFxBone; break;
			case EffectType.Frozen: prefab = assets.frozenFxPrefab; time = assets.frozenFxDuration; bone = assets.frozenFxBone; foley = assets.frozenImpactFoley; break;
			case EffectType.MiniMeShrink: prefab = assets.miniMeShrinkPrefab; time = assets.miniMeShrinkFxDuration; bone = assets.miniMeShrinkFxBone; foley = assets.miniMeShrinkFxFoley; break;
			case EffectType.MiniMeGrow: prefab = assets.miniMeGrowPrefab; time = assets.miniMeGrowFxDuration; bone = assets.miniMeGrowFxBone; foley = assets.miniMeGrowFxFoley; break;
			case EffectType.BigHeadInflate: prefab = assets.bigHeadInflatePrefab; time = assets.bigHeadInflateFxDuration; bone = assets.bigHeadInflateFxBone; foley = assets.bigHeadInflateFxFoley; break;
			case EffectType.BigHeadDeflate: prefab = assets.bigHeadDeflatePrefab; time = assets.bigHeadDeflateFxDuration; bone = assets.bigHeadDeflateFxBone; foley = assets.bigHeadDeflateFxFoley; break;
			case EffectType.MoneyExplode: prefab = assets.moneyBagHitPrefab; bone = assets.moneyBagHitFxBone; foley = assets.moneyBagHitFoley; break;
		
			case EffectType.Potion: foley = assets.potionFoley; time = -1; break;
			case EffectType.Button: foley = assets.buttonFoley; time = -1; break;
			case EffectType.EMP: prefab = assets.EMPPrefab; bone = assets.EMPFxBone; foley = assets.EMPFxFoley; time = -1; break;
			
			case EffectType.Disguise: foley = assets.disguiseFoley; time = -1; break;
		}

		Transform attach;
		
		// The asset's bone setting maps onto the ragdoll list (5 chest, 10 head, 0 hips); any
		// other bone attaches to the root.
		switch(bone)
		{
			case HumanBodyBones.Chest:	attach = this.ragdoll.bones[5].transform; break;
			case HumanBodyBones.Head:	attach = this.ragdoll.bones[10].transform; break;
			case HumanBodyBones.Hips:	attach = this.ragdoll.bones[0].transform; break;
			default: 					attach = this.transform; break;
		}
		
		if (null != prefab)
		{
			if (time >= 0.0f) 
			{
				fx = ObjectPoolAux.InstantiatePooled(this.gameController, prefab, attach.position, Quaternion.identity, time);
			}
			else { fx = ObjectPoolAux.InstantiatePooled(this.gameController, prefab, attach.position, Quaternion.identity); }
			
			fx.transform.parent = attach;
			fx.transform.localScale = Vector3.one;
		}

		if (null != foley)
		{
			AudioController audio = this.gameController.audio;
			audio.PlayFoleyAt(foley, attach.position, 128, 1f);
		}
		
		return(fx);
	}

	#endregion
	#region Gadget Responses
	/// <summary>
	/// On the owning client, a thump pulls the thief out of a groundhog, or failing that out of a
	/// disguise. The thumped popup shows only when something was undone.
	/// </summary>
	public void Thump ()
	{
		if (this.isLocal)
		{
			bool result = false;
			if ((this.flags & (ThiefFlags.EnteringGroundhog | ThiefFlags.UsingGroundhog)) != 0)
			{
				this.controller.ExitGroundhog();
				result = true;
			}
			else if (this.controller.inDisguise)
			{
				this.controller.ExitDisguise();
				result = true;
			}
			
			if(true == result)
			{
				this.ShowDamageEffect(DamagePopup.SpriteType.Thumped);
			}
		}
	}

	/// <summary>
	/// Set pending concealment bits; rpcApplyFlags3 then updates the visuals and colliders.
	/// </summary>
	public void HideLowerBody(bool hide) { this.SetThiefFlags(ThiefFlags.HideLowerBody, hide); }
	public void HideUpperBody(bool hide) { this.SetThiefFlags(ThiefFlags.HideUpperBody, hide); }
	public void HideAttachments(bool hide) { this.SetThiefFlags(ThiefFlags.HideAttachments, hide); }
	#endregion
	#region Scale
	/// <summary>
	/// AI aims at the chest bone, index 5 in the ragdoll list.
	/// </summary>
	public override Transform GetAITarget ()
	{
		return this.ragdoll.bones[5].transform;
	}

	/// <summary>
	/// Cumulative: each call multiplies the stored factor, but the applied scale is capped at 2.
	/// Scaling by 1.5 twice stores 2.25 but shows 2. A later scale of 1/1.5 brings the stored
	/// factor back to 1.5, which is shown as stored.
	/// </summary>
	public void ScaleBody(float scale)
	{
		this.bodyScale *= (Fixed16)scale;
		this.transform.localScale = Vector3.one * Mathf.Min((float)this.bodyScale, MAX_BODY_SCALE);
	}

	/// <summary>
	/// Works like ScaleBody for the head, with a cap of 5. rpcBigHead inflates by the area effect's
	/// custom value and deflates by its reciprocal.
	/// </summary>
	public void ScaleHead(float scale)
	{
		this.headScale *= (Fixed16)scale;
		this.headBone.transform.localScale = Vector3.one * Mathf.Min((float)this.headScale, MAX_HEAD_SCALE);
	}
	#endregion
	#region Tutorial Specific
	/// <summary>
	/// Freezes the local thief's animation and speed as the Frozen flag does, but without flags,
	/// shaders or effects. It expects a local thief to exist.
	/// </summary>
	public static void TutorialFreeze (bool freeze)
	{
		Thief t = GameController.instance.localThief.thief;
		
		if (freeze)
		{
			t.animator.enabled = false;
			t.preFrozenSpeed = t.speed;
			t.speed.bits = 0; // don't run in place
		}
		else
		{
			t.animator.enabled = true;
			t.speed = t.preFrozenSpeed;
		}
	}
	#endregion
		
	[PunRPC] public void rpcBigHead (int hash, bool big)
	{
		// hash indexes Constants.areaEffects, and each deflate undoes one inflate of the same
		// effect.
		if(this == null) { return; }
		if (big)
		{
			this.ScaleHead(Constants.areaEffects[hash].custom);
			this.ShowFx(EffectType.BigHeadInflate);
		}
		else
		{
			this.ScaleHead(1f / Constants.areaEffects[hash].custom);
			this.ShowFx(EffectType.BigHeadDeflate);
		}
	}
	
	#region Knockout Handling
	/// <summary>
	/// Runs when knockoutTimer expires on a client with a controller. DOWN waits for 3 rests or an
	/// underground body, then revives and signals RECOVER unless frozen. RECOVER clears Injured and
	/// signals STANDUP. STANDUP sends the controller to the nearest cover and signals NONE. Each
	/// signal carries the next state shifted left 16, ORed with netID.
	/// </summary>
	private void UpdateKnockout()
	{
		switch(this.knockoutState)
		{
			case KNOCKOUT_DOWN:
				if (this.groundRestCount >= 3 || this.underGround) // Either rested or sunk into ground
				{
					if(false == this.isFrozen) // Don't revive frozen thieves
					{
						// State 1 becomes -1. Until the ragdoll settles, the state stays 1 and
						// this check repeats every frame.
						this.knockoutState = -this.knockoutState;
						this.Revive();
						this.gameController.Signal(GameSignal.Thief, ((KNOCKOUT_RECOVER << 16)| this.netID));
					}
				}
				
				break;
			
			case KNOCKOUT_RECOVER: 
				this.knockoutState = -this.knockoutState; 
				this.SetThiefFlags(ThiefFlags.Injured, false); 
				
				this.gameController.Signal(GameSignal.Thief, ((KNOCKOUT_STANDUP << 16)| this.netID));
				break;
			
			case KNOCKOUT_STANDUP: // Remove Panic Flag After Standup Expiry, Restart Controller AI
				this.knockoutState = -this.knockoutState;
				this.controller.TravelTo(CoverPoint.FindClosest(this.transform.position));
					
				this.gameController.Signal(GameSignal.Thief, ((KNOCKOUT_NONE << 16) | this.netID));
				break;
		}
	}
	
	/// <summary>
	/// Handles knockout and stat signals, using only the low byte of data as the code. Knockout
	/// codes set the state and its timer: DOWN gets 0.667 s, RECOVER gets knockoutTime and a
	/// stunned popup, STANDUP gets 0.1 s, and NONE ends the sequence.
	/// </summary>
	public void OnSignal(int data)
	{
		int code = (data & 0xFF);
		
		if (code == KNOCKOUT_NONE) 
		{ 
			this.knockoutState = KNOCKOUT_NONE; 
		}
		else if (code == KNOCKOUT_DOWN) 
		{
			this.knockoutState = KNOCKOUT_DOWN;
			this.knockoutTimer = 0.667f;
		}
		else if (code == KNOCKOUT_RECOVER) 
		{
			this.knockoutState = KNOCKOUT_RECOVER;
			this.knockoutTimer = GameController.parameters.knockoutTime;
			
			this.gameController.damagePopups.AddSpriteEffect(this.gameObject, Vector3.zero, DamagePopup.SpriteType.Stunned);
		}
		else if (code == KNOCKOUT_STANDUP) 
		{
			this.knockoutState = KNOCKOUT_STANDUP;
			this.knockoutTimer = 0.1f;
		}
		else if (code == TRIGGERED_TRAP)
		{
			if (this.isLocal)
			{
				this.gamePlayer.trapsTriggered++;
			}
		}
		else if (code == BAG_SHOT)
		{
			// A bag shot raises the leak rate by the persona rate times bagShotLeak, capped at the
			// thief maximum. In game it also takes floor(money * (1 - toughness) * bagShotLoss),
			// with toughness clamped to 0..1. With 1000 money, toughness 0.25 and loss 0.2, the
			// thief loses 150.
			this._moneyLeakRate += this.gamePlayer.persona.moneyLeakRate * GameController.parameters.bagShotLeak;
			this._moneyLeakRate = Mathf.Clamp(this._moneyLeakRate, 0.0f, Constants.Thief.defaultMaxMoneyLeakRate);

			if (this.inGame)
			{
				this.stolenMoney -= ObscureInt.FloorToInt((int)this.stolenMoney * (1f - Mathf.Clamp01(this.gamePlayer.persona.bagToughness)) * GameController.parameters.bagShotLoss);
				this.stolenMoney = ObscureInt.Clamp(this.stolenMoney, 0, int.MaxValue);
			}
			
			this.ShowFx(EffectType.ExhaustStamina);
		}
		else if (code == STAMINA_DRAINED)
		{
			StatHelper.ReportEffectStat(this.gameController, AreaEffectType.StaminaDrain, this);
		}
		else if (code == BIG_HEADED) {
			StatHelper.ReportEffectStat(this.gameController, AreaEffectType.BigHead, this);
		}
	}
	#endregion
	#endregion
	#endregion
}
