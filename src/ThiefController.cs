using UnityEngine;
using System.Collections.Generic;
using Brameren;
using Debug = Brameren.Debug;

/// <summary>
/// The local brain of a thief, shared by the player's controls (ThiefPlayer) and the AI
/// (ThiefBot). It runs only on the client that owns the thief: it moves the thief from cover to
/// cover through its navigation agent, spends and restores stamina and adrenaline, prepares and
/// fires gadgets, keeps the area effects that reach the thief, and tells the match when the thief
/// escapes or dies. Everything other clients must see goes out through the thief's flags and RPCs.
/// </summary>
public abstract class ThiefController : MonoBehaviour, GadgetController
{
	public enum NavAgentMode { Idle, Pursue }

	const float kSlideTime = 0.75f;
	const float kExhaustedRecovery = 0.25f; // stamina fraction that ends exhaustion

	internal Thief thief;
	internal Bag bag;
	internal Constants.ThiefMask mask;

	internal NavMeshAgent agent;
	internal float defaultAgentSpeed;
	internal NavAgentMode agentMode;

	internal float stamina;
	internal float maxStamina;
	internal float adrenaline;

	internal bool tryToSprint;
	internal bool sprinting;

	/// <summary>
	/// Stamina spent per metre sprinted (per second it is this times the sprint speed).
	/// </summary>
	internal float sprintingDrain { get { return GameController.parameters.staminaDrain * ((bag != null) ? bag.staminaDrainMult : 1f) * _staminaDrainMul; } }

	internal CoverPoint coverPoint;
	internal CoverPoint oldCoverPoint;
	internal bool inCover;
	internal bool backtracking;
	internal bool inTeleport;
	internal LeaseStatus leaseStatus;

	internal bool inDisguise;
	internal int prepGadget = -1;
	internal float prepTimer;
	internal float prepTime;

	/// <summary>
	/// Extra reach for defusing traps, given by an active trap detector.
	/// </summary>
	internal float gadgetDefuseRange;

	private float _slideTimer;
	private float _staminaDrainMul = 1f;
	private float _speedMul = 1f;
	private bool _holdStill;
	private readonly Dictionary<Constants.AreaEffectDef, AreaEffectInstance> _effects = new Dictionary<Constants.AreaEffectDef, AreaEffectInstance>();
	private readonly List<Constants.AreaEffectDef> _ended = new List<Constants.AreaEffectDef>();

	public GameController gameController { get { return GameController.instance; } }

	public GamePlayer gamePlayer { get { return (thief != null) ? thief.gamePlayer : null; } }

	public float prepTimePCT { get { return (prepTime > 0f) ? Mathf.Clamp01(prepTimer / prepTime) : 0f; } }

	internal bool canSlide { get { return sprinting && agentMode == NavAgentMode.Pursue && !thief.sliding && !inDisguise; } }

	internal bool canTipToe { get { return agentMode == NavAgentMode.Pursue && !sprinting && !inDisguise && !thief.sliding; } }

	private float coolDownMult { get { return (bag != null) ? bag.gadgetCoolDownMult : 1f; } }

	protected void Start()
	{
		agent = GetComponent<NavMeshAgent>();
		if (agent != null)
		{
			// The agent stays off until the thief first sets off (see TravelTo).
			defaultAgentSpeed = agent.speed;
		}
	}

	protected void Update()
	{
		if (thief == null || !thief.inGame)
		{
			sprinting = false;
			return;
		}

		float dt = Time.deltaTime;

		GadgetAgentAux.UpdateGadgets(thief, this, dt);
		UpdatePrep(dt);
		UpdateLease();
		UpdateTravel();
		UpdateStamina(dt);
		UpdateAreaEffects(dt);
		UpdateStats(dt);

		thief.SetCrouchFlags(inCover && !thief.isTaunting);
	}

	#region Movement

	/// <summary>
	/// Sets off for cover, asking the match for a lease on it; a null cover is ignored.
	/// </summary>
	public void TravelTo(CoverPoint cp)
	{
		if (cp == null)
		{
			return;
		}

		if (coverPoint != null && coverPoint != cp)
		{
			ReleaseCover();
			oldCoverPoint = coverPoint;
		}
		backtracking = oldCoverPoint != null && oldCoverPoint.previous != null && System.Array.IndexOf(oldCoverPoint.previous, cp) >= 0;

		coverPoint = cp;
		cp.leaser = this;
		leaseStatus = LeaseStatus.Pending;
		gameController.AcquireLease(cp.coverID, thief.pawnID);

		inCover = false;
		Taunt(false);
		thief.SetThiefFlags(ThiefFlags.TipToe, false);

		if (agent == null)
		{
			agent = GetComponent<NavMeshAgent>(); // sent off before Start
		}
		if (agent != null)
		{
			agent.enabled = true;
			agent.SetDestination(cp.transform.position);
		}
		agentMode = NavAgentMode.Pursue;
	}

	/// <summary>
	/// Called once the thief reaches its cover: it takes cover there, and a final destination is
	/// the way out of the level.
	/// </summary>
	public virtual void Arrived()
	{
		agentMode = NavAgentMode.Idle;
		inCover = true;
		tryToSprint = false;
		sprinting = false;
		thief.speed = 0f;
		thief.SetThiefFlags(ThiefFlags.TipToe, false);

		if (coverPoint != null && coverPoint.type == CoverType.FinalDestination)
		{
			thief.SetEscaped();
		}
	}

	/// <summary>
	/// The cover lost its lease (e.g. it was switched off): the thief moves on to the nearest
	/// other cover.
	/// </summary>
	public void Evicted(int coverID)
	{
		if (coverPoint == null || coverPoint.coverID != coverID)
		{
			return;
		}
		coverPoint.leaser = null;
		leaseStatus = LeaseStatus.None;
		if (thief != null && thief.inGame)
		{
			CoverPoint next = CoverPoint.FindClosest(thief.transform.position);
			if (next != null && next != coverPoint)
			{
				TravelTo(next);
			}
		}
	}

	public void SetAgentMode(AgentMode mode)
	{
		_holdStill = (mode & AgentMode.Stopped) != 0;
	}

	public bool CanSprint()
	{
		return agentMode == NavAgentMode.Pursue && !_holdStill && !thief.isExhausted && !thief.onTipToes && (stamina > 0f || adrenaline > 0f);
	}

	public bool CanDodge()
	{
		return agentMode == NavAgentMode.Pursue && thief.dodgeTimeout && !thief.isDodging && !inDisguise && stamina >= jumpCost;
	}

	private float jumpCost { get { return GameController.parameters.jumpStaminaDrain * ((bag != null) ? bag.jumpStaminaDrainMult : 1f); } }

	public void TryToJump()
	{
		if (CanDodge())
		{
			stamina = Mathf.Max(0f, stamina - jumpCost);
			thief.Jump();
		}
	}

	public void Slide()
	{
		if (canSlide)
		{
			thief.SetSlideFlags(true);
			_slideTimer = kSlideTime;
		}
	}

	private void UpdateTravel()
	{
		if (_slideTimer > 0f && (_slideTimer -= Time.deltaTime) <= 0f)
		{
			thief.SetSlideFlags(false);
		}

		if (agentMode != NavAgentMode.Pursue)
		{
			return;
		}

		if (agent == null || (!agent.pathPending && agent.remainingDistance <= agent.stoppingDistance))
		{
			Arrived();
			return;
		}

		sprinting = tryToSprint && CanSprint();

		GameParameters p = GameController.parameters;
		float speed = _holdStill ? 0f : (thief.onTipToes ? p.tipToeSpeed : (sprinting ? p.sprintSpeed : p.jogSpeed));
		speed *= ((bag != null) ? bag.runSpeedMult : 1f) * _speedMul;
		if (inDisguise && thief.disguiseIndex >= 0 && thief.gadgetWheel.slots[thief.disguiseIndex] != null)
		{
			speed *= thief.gadgetWheel.slots[thief.disguiseIndex].constData.speedMul;
		}
		thief.speed = speed;

		Vector3 to = agent.steeringTarget - thief.transform.position;
		to.y = 0f;
		Vector3 forward = thief.transform.forward;
		forward.y = 0f;
		// Signed turn in degrees from where the thief faces to where its path leads, positive to
		// the right.
		thief.angle = (to.sqrMagnitude > 0f && forward.sqrMagnitude > 0f) ? Mathf.Atan2(Vector3.Cross(forward, to).y, Vector3.Dot(forward, to)) * Mathf.Rad2Deg : 0f;
	}

	private void UpdateLease()
	{
		int pawnID;
		if (leaseStatus == LeaseStatus.Pending && coverPoint != null && gameController.GetLease(coverPoint.coverID, out pawnID))
		{
			leaseStatus = (pawnID == thief.pawnID) ? LeaseStatus.Granted : LeaseStatus.Denied;
		}
	}

	private void ReleaseCover()
	{
		if (coverPoint == null)
		{
			return;
		}
		if (coverPoint.leaser == this)
		{
			coverPoint.leaser = null;
		}
		gameController.ReleaseLease(coverPoint.coverID, thief.pawnID);
		leaseStatus = LeaseStatus.None;
	}

	#endregion

	#region Stamina and adrenaline

	/// <summary>
	/// Sprinting burns adrenaline while there is any, then stamina; running out of stamina
	/// exhausts the thief until a quarter of it is back. Stamina comes back whenever the thief is
	/// not sprinting; adrenaline builds while taunting and ebbs while resting in cover.
	/// </summary>
	private void UpdateStamina(float dt)
	{
		GameParameters p = GameController.parameters;

		if (sprinting)
		{
			if (adrenaline > 0f)
			{
				adrenaline = Mathf.Max(0f, adrenaline - p.adrenalineRunDrain * ((bag != null) ? bag.adrenalineDrainMult : 1f) * dt);
			}
			else
			{
				stamina = Mathf.Max(0f, stamina - sprintingDrain * p.sprintSpeed * dt);
				if (stamina <= 0f)
				{
					thief.SetThiefFlags(ThiefFlags.Exhausted, true);
					sprinting = false;
				}
			}
		}
		else
		{
			stamina = Mathf.Min(maxStamina, stamina + p.staminaRegen * dt);
		}

		if (thief.isExhausted && stamina >= maxStamina * kExhaustedRecovery)
		{
			thief.SetThiefFlags(ThiefFlags.Exhausted, false);
		}

		if (thief.isTaunting)
		{
			float gain = p.adrenalineGain * ((bag != null) ? bag.adrenalineGainMult : 1f);
			if (inDisguise && thief.disguiseIndex >= 0)
			{
				DisguiseGadgetData dsg = thief.gadgetWheel.slots[thief.disguiseIndex].constData as DisguiseGadgetData;
				if (dsg != null)
				{
					gain *= ((dsg.flags & DisguiseFlags.NoAdrenaline) != 0) ? 0f : dsg.adrenalineGainMultiplier;
				}
			}
			adrenaline = Mathf.Min(thief.maxAdrenaline, adrenaline + gain * dt);
		}
		else if (inCover)
		{
			adrenaline = Mathf.Max(0f, adrenaline - p.adrenalineRestDrain * ((bag != null) ? bag.adrenalineDrainMult : 1f) * dt);
		}

	}

	#endregion

	#region Taunting

	/// <summary>
	/// noCover allows taunting away from cover.
	/// </summary>
	public bool CanTaunt(bool noCover)
	{
		return (inCover || noCover) && agentMode != NavAgentMode.Pursue && prepGadget == -1 && !inDisguise && thief.inGame
			&& thief.knockoutState == Thief.KNOCKOUT_NONE && !thief.isFrozen && !thief.isGroundHoggin && !thief.isUsingGadget;
	}

	public void Taunt(bool taunt)
	{
		if (taunt)
		{
			if (!thief.isTaunting && CanTaunt(coverPoint == null))
			{
				bool noCover = coverPoint == null || !inCover;
				thief.SetTauntFlags(true, noCover, (coverPoint != null) ? coverPoint.exitSide : CoverExitSide.Left);
			}
		}
		else
		{
			thief.SetTauntFlags(false, false, CoverExitSide.Left);
		}
	}

	#endregion

	#region Gadgets

	public GadgetSlot GetGadget(int index)
	{
		return (index >= 0 && index < thief.gadgetWheel.slots.Length) ? thief.gadgetWheel.slots[index] : null;
	}

	/// <summary>
	/// Starts the preparation animation of a gadget; the gadget fires when it ends (see
	/// SetGadgetPrepared). Only one gadget is prepared at a time.
	/// </summary>
	public void PrepGadget(int index, GadgetData data)
	{
		GadgetSlot slot = GetGadget(index);
		if (prepGadget != -1 || slot == null || !slot.canActivate || !thief.inGame || thief.gadgetWheel.disabled)
		{
			return;
		}

		Taunt(false);

		ThiefFlags flag;
		if (data is DisguiseGadgetData)
		{
			flag = ThiefFlags.PrepDisguise;
			prepTime = thief.disguisePrepTime;
		}
		else if (data is StatModifierGadgetData)
		{
			flag = ThiefFlags.PrepPotion;
			prepTime = thief.potionPrepTime;
		}
		else if (IsThrown(data))
		{
			flag = (coverPoint != null && coverPoint.exitSide == CoverExitSide.Right) ? ThiefFlags.PrepThrowRight : ThiefFlags.PrepThrowLeft;
			prepTime = thief.throwPrepTime;
		}
		else
		{
			flag = ThiefFlags.PrepButton;
			prepTime = thief.buttonPrepTime;
		}

		prepGadget = index;
		prepTimer = prepTime;
		thief.SetThiefFlags(flag, true);
	}

	/// <summary>
	/// The prepared gadget fires, either when its animation says so or when the preparation time
	/// runs out, whichever comes first.
	/// </summary>
	public void SetGadgetPrepared()
	{
		if (prepGadget == -1)
		{
			return;
		}
		int index = prepGadget;
		CancelPrep();
		ActivateGadget(index, GadgetActivationFlags.None);
	}

	public void ForceActivateGadget(int index, GadgetActivationFlags flags)
	{
		ActivateGadget(index, flags | GadgetActivationFlags.Force);
	}

	public void ActivateGadget(int index, GadgetActivationFlags flags)
	{
		GadgetSlot slot0 = GetGadget(index);
		if (slot0 == null)
		{
			return;
		}

		var activation = new GadgetActivationData(index, true, flags, (byte)PRandom.Next(ref gameController.gameSeed));
		GadgetSlot slot = GadgetAgentAux.BeginActivateGadget(thief, activation, coolDownMult);
		if (slot == null)
		{
			return;
		}

		GadgetData data = slot.constData;
		var pd = data as ParachuteGadgetData;
		if (pd != null)
		{
			// Two net IDs per parachute: one for the chute, one for what it carries.
			activation.netID = gameController.AllocNetID(pd.numLaunched * 2);
		}
		else if (!string.IsNullOrEmpty(data.assetName))
		{
			activation.netID = gameController.AllocNetID();
		}

		OnGadgetActivated(index, slot);
		GadgetAgentAux.EndActivateGadget(thief, slot, activation);

		if (gamePlayer != null)
		{
			gamePlayer.gadgetsUsed++;
		}
		PlayerProfile.WriteJournal(gameController.journal, GameRole.Thief, slot.isSurprise ? slot.surprises : data, 1);
	}

	public void DeactivateGadget(int index)
	{
		GadgetSlot slot0 = GetGadget(index);
		if (slot0 == null)
		{
			return;
		}

		var activation = new GadgetActivationData(index, false, GadgetActivationFlags.None, (byte)PRandom.Next(ref gameController.gameSeed));
		OnGadgetDeactivated(index, slot0);
		GadgetSlot slot = GadgetAgentAux.BeginDeactivateGadget(thief, activation, coolDownMult);
		if (slot != null)
		{
			GadgetAgentAux.EndDeactivateGadget(thief, slot, activation);
		}
	}

	/// <summary>
	/// What a gadget does for its owner; what every client sees (disguises, burrows, drops, the
	/// EMP) comes from the thief's rpcSetGadgetActive.
	/// </summary>
	private void OnGadgetActivated(int index, GadgetSlot slot)
	{
		GadgetData data = slot.constData;
		GameParameters p = GameController.parameters;

		if (data.adrenalineBoost > 0f)
		{
			thief.OnAdrenalineBoost(data.adrenalineBoost);
		}

		var sm = data as StatModifierGadgetData;
		switch (data.tag)
		{
		case "staminaboost":
			stamina = Mathf.Min(maxStamina, stamina + maxStamina * ((sm != null) ? sm.modifier : 1f));
			thief.OnStaminaBoost();
			break;
		case "staminease":
			_staminaDrainMul = (sm != null) ? sm.modifier : 1f;
			thief.OnStaminaBoost();
			break;
		case "healthboost":
		case "health":
			thief.OnHeal(data.health, data.tag == "healthboost");
			break;
		case "hotpants":
			thief.SetThiefFlags(ThiefFlags.TrapImmune, true);
			break;
		case "trapdetect":
			gadgetDefuseRange = p.trapDefuseRange * ((sm != null) ? sm.modifier : 1f);
			break;
		}

		if (data is DisguiseGadgetData)
		{
			inDisguise = true;
			Taunt(false);
		}
		else if (data is GroundhogGadgetData)
		{
			thief.SetEnteringGroundhog(index);
		}
		else if (!(data is ParachuteGadgetData) && !(data is EMPGadgetData))
		{
			SpawnNetworkedGadget(data);
		}
	}

	private void OnGadgetDeactivated(int index, GadgetSlot slot)
	{
		switch (slot.constData.tag)
		{
		case "staminease":
			_staminaDrainMul = 1f;
			break;
		case "hotpants":
			thief.SetThiefFlags(ThiefFlags.TrapImmune, false);
			break;
		case "trapdetect":
			gadgetDefuseRange = 0f;
			break;
		}
		if (index == thief.disguiseIndex)
		{
			inDisguise = false;
		}
	}

	/// <summary>
	/// Gadgets whose asset is a networked object (decoys and balloons) are spawned by the owner
	/// alone and appear on every client through the network.
	/// </summary>
	private void SpawnNetworkedGadget(GadgetData data)
	{
		GameObject asset = data.asset as GameObject;
		if (asset == null || asset.GetComponent<PhotonView>() == null)
		{
			return;
		}

		if (asset.GetComponent<ThiefDecoy>() != null)
		{
			CoverPoint cover = (coverPoint != null) ? coverPoint : CoverPoint.FindClosest(thief.transform.position);
			if (cover != null)
			{
				thief.DeployDecoy(cover, data.assetName, data.health, data.duration, data.quality);
			}
		}
		else
		{
			thief.SpawnInScene(data.assetName, thief.transform.position, thief.transform.rotation, data.duration, (int)data.quality);
		}
	}

	private static bool IsThrown(GadgetData data)
	{
		GameObject asset = data.asset as GameObject;
		return asset != null && (asset.GetComponent<PopupGadget>() != null || asset.GetComponent<ThiefDecoy>() != null);
	}

	private void UpdatePrep(float dt)
	{
		if (prepGadget != -1 && (prepTimer -= dt) <= 0f)
		{
			SetGadgetPrepared();
		}
	}

	private void CancelPrep()
	{
		prepGadget = -1;
		prepTimer = 0f;
		thief.SetThiefFlags(ThiefFlags.PrepAnyGadget, false);
	}

	public void ExitDisguise()
	{
		if (!inDisguise)
		{
			return;
		}
		inDisguise = false;
		if (thief.disguiseIndex >= 0)
		{
			DeactivateGadget(thief.disguiseIndex);
		}
	}

	public void ExitGroundhog()
	{
		int index = thief.groundhogIndex;
		if (index < 0 && !thief.isGroundHoggin)
		{
			return;
		}
		thief.SetExitingGroundhog();
		if (index >= 0)
		{
			DeactivateGadget(index);
		}
	}

	#endregion

	#region Area effects

	/// <summary>
	/// Takes on an area effect that is not plain damage (the thief's Effector handles explosions);
	/// returns whether the effect was taken.
	/// </summary>
	public bool OnAreaEffectEnter(Constants.AreaEffectDef def, Vector3 p, int mul)
	{
		if (def == null || thief == null || !thief.inGame)
		{
			return false;
		}

		switch (def.type)
		{
		case AreaEffectType.Explosion:
			return false;
		case AreaEffectType.StaminaDrain:
			gameController.Signal(GameSignal.Thief, (Thief.STAMINA_DRAINED << 16) | thief.netID);
			break;
		case AreaEffectType.BigHead:
			if (_effects.ContainsKey(def))
			{
				break;
			}
			thief.photonView.RPC("rpcBigHead", PhotonTargets.All, def.hash, true);
			gameController.Signal(GameSignal.Thief, (Thief.BIG_HEADED << 16) | thief.netID);
			break;
		}

		AreaEffectInstance instance;
		if (_effects.TryGetValue(def, out instance))
		{
			// Stepping into the same effect again starts its time over.
			instance.remainingTime = def.duration;
			return true;
		}

		instance = new AreaEffectInstance(def);
		_effects[def] = instance;
		if (instance.delayTime <= 0f)
		{
			StartEffect(def);
		}
		return true;
	}

	/// <summary>
	/// An effect without a duration lasts while the thief stays in its area; others run out by
	/// themselves.
	/// </summary>
	public bool OnAreaEffectExit(Constants.AreaEffectDef def)
	{
		AreaEffectInstance instance;
		if (def == null || !_effects.TryGetValue(def, out instance))
		{
			return false;
		}
		if (def.duration <= 0f)
		{
			EndEffect(def, instance);
			_effects.Remove(def);
		}
		return true;
	}

	private void UpdateAreaEffects(float dt)
	{
		if (_effects.Count == 0)
		{
			return;
		}

		_ended.Clear();
		foreach (var kv in _effects)
		{
			Constants.AreaEffectDef def = kv.Key;
			AreaEffectInstance e = kv.Value;

			if (e.delayTime > 0f)
			{
				if ((e.delayTime -= dt) > 0f)
				{
					continue;
				}
				StartEffect(def);
			}

			e.totalElapsedTime += dt;
			e.accumulatedTime += dt;

			// One tick every 1/frequency seconds; no frequency means no ticks.
			if (def.frequency > 0f)
			{
				float period = 1f / def.frequency;
				while (e.accumulatedTime >= period)
				{
					e.accumulatedTime -= period;
					TickEffect(def);
				}
			}

			if (def.duration > 0f && (e.remainingTime -= dt) <= 0f)
			{
				_ended.Add(def);
			}
		}

		for (int i = 0; i < _ended.Count; i++)
		{
			EndEffect(_ended[i], _effects[_ended[i]]);
			_effects.Remove(_ended[i]);
		}
	}

	private void StartEffect(Constants.AreaEffectDef def)
	{
		switch (def.type)
		{
		case AreaEffectType.Freeze:
			thief.SetFrozen(true);
			break;
		case AreaEffectType.Poison:
			thief.SetPoisoned(true);
			break;
		case AreaEffectType.Disease:
			thief.SetDiseased(true, def.hash);
			break;
		case AreaEffectType.Caltrops:
			thief.SetCaltrops(true);
			break;
		case AreaEffectType.Boogie:
			thief.StartBoogie();
			break;
		case AreaEffectType.OilSlick:
			_speedMul = (def.custom > 0f) ? def.custom : 1f;
			break;
		}
	}

	private void TickEffect(Constants.AreaEffectDef def)
	{
		switch (def.type)
		{
		case AreaEffectType.StaminaDrain:
			stamina = Mathf.Max(0f, stamina - def.damage);
			break;
		case AreaEffectType.Poison:
			thief.OnTakeDamage(DamageType.PoisonDOT, def.damage, Vector4.zero);
			break;
		case AreaEffectType.Disease:
			thief.OnTakeDamage(DamageType.DiseaseDOT, def.damage, Vector4.zero);
			break;
		case AreaEffectType.Caltrops:
			if (def.damage > 0)
			{
				thief.OnTakeDamage(DamageType.DOT, def.damage, Vector4.zero);
			}
			break;
		}
	}

	private void EndEffect(Constants.AreaEffectDef def, AreaEffectInstance instance)
	{
		if (instance.delayTime > 0f)
		{
			return; // never started
		}
		switch (def.type)
		{
		case AreaEffectType.Freeze:
			thief.SetFrozen(false);
			break;
		case AreaEffectType.Poison:
			thief.SetPoisoned(false);
			break;
		case AreaEffectType.Disease:
			thief.SetDiseased(false, def.hash);
			break;
		case AreaEffectType.Caltrops:
			thief.SetCaltrops(false);
			break;
		case AreaEffectType.Boogie:
			thief.EndBoogie();
			break;
		case AreaEffectType.OilSlick:
			_speedMul = 1f;
			break;
		case AreaEffectType.BigHead:
			if (thief.inGame)
			{
				thief.photonView.RPC("rpcBigHead", PhotonTargets.All, def.hash, false);
			}
			break;
		}
	}

	/// <summary>
	/// Ends every area effect and any gadget preparation; with animationControl the taunt and
	/// slide the controller started end as well.
	/// </summary>
	public void CancelAllEffects(bool animationControl)
	{
		foreach (var kv in _effects)
		{
			EndEffect(kv.Key, kv.Value);
		}
		_effects.Clear();
		CancelPrep();
		if (animationControl)
		{
			Taunt(false);
			thief.SetSlideFlags(false);
			thief.SetThiefFlags(ThiefFlags.TipToe, false);
		}
	}

	private void UpdateStats(float dt)
	{
		GamePlayer gp = gamePlayer;
		if (gp == null)
		{
			return;
		}
		if (thief.isTaunting) gp.tauntTime += dt;
		if (thief.isExhausted) gp.exhaustedTime += dt;
		if (thief.isFrozen) gp.frozenTime += dt;
		if (thief.isPoisoned) gp.poisonTime += dt;
		if (thief.isDiseased) gp.diseaseTime += dt;
		foreach (var kv in _effects)
		{
			if (kv.Key.type == AreaEffectType.BigHead)
			{
				gp.bigHeadTime += dt;
				break;
			}
		}
	}

	#endregion

	#region What happens to the thief

	public virtual void Died(bool headshot)
	{
		CancelAllEffects(true);
		StopMoving();
		ReleaseCover();
		inCover = false;
		gameController.ThiefDied(thief, headshot);
	}

	public virtual void KnockedOut()
	{
		CancelPrep();
		Taunt(false);
		StopMoving();
		inCover = false;
	}

	/// <summary>
	/// A shot in the bag: every client takes the loss from the thief's money.
	/// </summary>
	public virtual void BagHit()
	{
		gameController.Signal(GameSignal.Thief, (Thief.BAG_SHOT << 16) | thief.netID);
	}

	/// <summary>
	/// A hit interrupts any gadget being prepared.
	/// </summary>
	public virtual void GadgetHit(int damage)
	{
		if (damage > 0)
		{
			CancelPrep();
		}
	}

	/// <summary>
	/// Puts the controller of a thief that is already dead to rest.
	/// </summary>
	public void ClearAll()
	{
		CancelAllEffects(true);
		StopMoving();
		inCover = false;
		inDisguise = false;
		coverPoint = null;
		oldCoverPoint = null;
		leaseStatus = LeaseStatus.None;
		enabled = false;
	}

	public virtual void OnGameOver(bool inRoom)
	{
		CancelAllEffects(inRoom);
		StopMoving();
	}

	private void StopMoving()
	{
		agentMode = NavAgentMode.Idle;
		tryToSprint = false;
		sprinting = false;
		thief.speed = 0f;
		if (agent != null && agent.enabled)
		{
			agent.SetDestination(thief.transform.position);
		}
	}

	#endregion
}
