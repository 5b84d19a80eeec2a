/*
 * Holds tunable match values, mostly thief movement, stamina, adrenaline, explosives and HUD
 * shake, and exposes many of them by snake_case name through Get and Set. Init fills them from
 * Constants.Thief defaults and fixed HUD shake values once PlayerProfile is initialized. Get and
 * Set both call Init first, so defaults are in place before any read or write. Because this is a
 * struct, Init, Get and Set act only on the instance they're called through; a copy made before
 * Init keeps its own _inited flag and values.
 */
using UnityEngine;

[System.Serializable]
public struct GameParameters {

    /// <summary>
    /// Init never writes duration, so it keeps whatever value was serialized or set.
    /// </summary>
    public float duration;
	public float bagShotLeak;
	public float bagShotLoss;
	public float knockoutTime;
	public float knockoutPanicTime;
	public float staminaDrain;
	public float jumpStaminaDrain;
	public float staminaRegen;
	public float adrenalineGain;
	public float adrenalineGainStopped;
	public float adrenalineGainStoppedHeadVisible;
	public float adrenalineRestDrain;
	public float adrenalineRunDrain;
	public float tipToeSpeed;
	public float sneakSpeed;
	public float walkSpeed;
	public float jogSpeed;
	public float sprintSpeed;
	public float trapDefuseRange;
	public float nonLethalBaseExplosiveStrength;
	public float nonLethalExplosiveDamageFactor;
	public float nonLethalBaseExplosiveStrengthMax;
	public float lethalBaseExplosiveStrength;
	public float lethalExplosiveDamageFactor;
	public float lethalBaseExplosiveStrengthMax;
    public int vehicularCollisionDamage;
    public float moneyPickupRadius;
    public float sniperHUDShakeAmplitude;
    public float sniperHUDHitBySixteenShakeDuration;
    public float sniperHUDStunnedShakeDuration;
    public float thiefHUDShakeAmplitude;
    public float thiefHUDGadgetHitShakeDuration;
    public float thiefHUDBagHitShakeDuration;
    public float thiefHUDKnockedOutShakeDuration;
    public float thiefHUDDiedShakeDuration;

    /// <summary>
    /// playBall is the only bool parameter; Init resets it to false.
    /// </summary>
    public bool playBall;

    /// <summary>
    /// Guards Init so defaults are written at most once per instance; it stays false until
    /// PlayerProfile.initialized is true.
    /// </summary>
    private bool _inited;
    public void Init() {
        // If PlayerProfile is not yet initialized, nothing happens and the next call tries again.
        // A value written by Set before then is replaced by its default when Init finally runs.
        if( this._inited == false && PlayerProfile.initialized ) {
            bagShotLeak = Constants.Thief.defaultBagShotLeak;
		    bagShotLoss = Constants.Thief.defaultBagShotLoss;
		    knockoutTime = Constants.Thief.defaultKnockoutTime;
		    knockoutPanicTime = Constants.Thief.defaultKnockoutPanicTime;
		    staminaDrain = Constants.Thief.defaultStaminaDrain;
		    jumpStaminaDrain = Constants.Thief.defaultJumpStaminaDrain;
		    staminaRegen = Constants.Thief.defaultStaminaRecovery;
		    adrenalineGain = Constants.Thief.defaultAdrenalineGain;
		    adrenalineGainStopped = Constants.Thief.defaultAdrenalineGainStopped;
		    adrenalineGainStoppedHeadVisible = Constants.Thief.defaultAdrenalineGainStoppedHeadVisible;
		    adrenalineRestDrain = Constants.Thief.defaultAdrenalineRestDrain;
		    adrenalineRunDrain = Constants.Thief.defaultAdrenalineRunDrain;
		    tipToeSpeed = Constants.Thief.defaultTipToeSpeed;
		    sneakSpeed = Constants.Thief.defaultSneakSpeed;
		    walkSpeed = Constants.Thief.defaultWalkSpeed;
		    jogSpeed = Constants.Thief.defaultJogSpeed;
		    sprintSpeed = Constants.Thief.defaultSprintSpeed;
		    trapDefuseRange = Constants.Thief.defaultTrapDefuseRange;
		    nonLethalBaseExplosiveStrength = Constants.Thief.defaultNonLethalBaseExplosiveStrength;
		    nonLethalExplosiveDamageFactor = Constants.Thief.defaultNonLethalExplosiveDamageFactor;
		    nonLethalBaseExplosiveStrengthMax = Constants.Thief.defaultNonLethalBaseExplosiveStrengthMax;
		    lethalBaseExplosiveStrength = Constants.Thief.defaultLethalBaseExplosiveStrength;
		    lethalExplosiveDamageFactor = Constants.Thief.defaultLethalExplosiveDamageFactor;
		    lethalBaseExplosiveStrengthMax = Constants.Thief.defaultLethalBaseExplosiveStrengthMax;
            vehicularCollisionDamage = Constants.Thief.defaultVehicularCollisionDamage;
            moneyPickupRadius = Constants.Thief.defaultMoneyPickupRadius;
            // The HUD shake values are fixed numbers rather than Constants.Thief values. None of
            // the eight HUD fields, vehicularCollisionDamage or moneyPickupRadius has a case in
            // Get or Set.
            this.sniperHUDShakeAmplitude = 10.0f;
            this.sniperHUDHitBySixteenShakeDuration = 0.4f;
            this.sniperHUDStunnedShakeDuration = 0.4f;
            this.thiefHUDShakeAmplitude = 10.0f;
            this.thiefHUDGadgetHitShakeDuration = 0.1f;
            this.thiefHUDBagHitShakeDuration = 0.2f;
            this.thiefHUDKnockedOutShakeDuration = 0.6f;
            this.thiefHUDDiedShakeDuration = 0.4f;
            this.playBall = false;
            this._inited = true;
        }
    }

    /// <summary>
    /// Looks up a field by name, boxes it, then converts it to T with Convert.ChangeType. For
    /// example, Get&lt;int&gt;("walk_speed") returns 2 when walkSpeed is 2.5 and 4 when it is 3.7,
    /// since the conversion rounds to the nearest even integer on ties.
    /// </summary>
    public T Get<T>(string name) {
        Init();
        object retVal = null;
        switch( name ) {
        case @"duration": retVal = this.duration; break;
        case @"bag_shot_leak": retVal = this.bagShotLeak; break;
        case @"bag_shot_loss": retVal = this.bagShotLoss; break;
        case @"knockout_time": retVal = this.knockoutTime; break;
        case @"knockout_panic_time": retVal = this.knockoutPanicTime; break;
        case @"stamina_drain": retVal = this.staminaDrain; break;
        case @"jump_stamina_drain": retVal = this.jumpStaminaDrain; break;
        case @"stamina_recovery": retVal = this.staminaRegen; break;
        case @"adrenaline_gain": retVal = this.adrenalineGain; break;
        case @"adrenaline_gain_stopped": retVal = this.adrenalineGainStopped; break;
        case @"adrenaline_gain_stopped_head_visible": retVal = this.adrenalineGainStoppedHeadVisible; break;
        case @"adrenaline_rest_drain": retVal = this.adrenalineRestDrain; break;
        case @"adrenaline_run_drain": retVal = this.adrenalineRunDrain; break;
        case @"tip_toe_speed": retVal = this.tipToeSpeed; break;
        case @"sneak_speed": retVal = this.sneakSpeed; break;
        case @"walk_speed": retVal = this.walkSpeed; break;
        case @"jog_speed": retVal = this.jogSpeed; break;
        case @"sprint_speed": retVal = this.sprintSpeed; break;
        case @"trap_defuse_range": retVal = this.trapDefuseRange; break;
        case @"non_lethal_base_explosive_strength": retVal = this.nonLethalBaseExplosiveStrength; break;
        case @"non_lethal_explosive_factor": retVal = this.nonLethalExplosiveDamageFactor; break;
        case @"non_lethal_explosive_max": retVal = this.nonLethalBaseExplosiveStrengthMax; break;
        case @"lethal_base_explosive": retVal = this.lethalBaseExplosiveStrength; break;
        case @"lethal_explosive_factor": retVal = this.lethalExplosiveDamageFactor; break;
        case @"lethal_explosive_max": retVal = this.lethalBaseExplosiveStrengthMax; break;
        case @"play_ball": retVal = this.playBall; break;
        // An unknown name logs an error and leaves retVal null. ChangeType then returns null for a
        // reference type T and throws InvalidCastException for a value type such as float or bool.
        default:
            Brameren.Debug.LogErrorf("Get: Unknown game parameter {0}", name);
            break;
        }
        // T must be a type the boxed float or bool converts to through IConvertible; for example,
        // Get<string>("play_ball") gives "False" after Init.
        return (T)System.Convert.ChangeType( retVal, typeof(T) );
    }
    /// <summary>
    /// Writes a field by name after running Init, so Init's defaults won't later overwrite the
    /// stored value once _inited is true. Every float key goes through Convert.ToSingle. The value
    /// may therefore be a number or a numeric string parsed with the current culture, and a null
    /// value stores 0.
    /// </summary>
    public void Set(string name, object value) {
        Init();
        switch( name ) {
        case @"duration": this.duration = System.Convert.ToSingle(value); break;
        case @"bag_shot_leak": this.bagShotLeak =System.Convert.ToSingle(value); break;
        case @"bag_shot_loss": this.bagShotLoss =System.Convert.ToSingle(value); break;
        case @"knockout_time": this.knockoutTime = System.Convert.ToSingle(value); break;
        case @"knockout_panic_time": this.knockoutPanicTime = System.Convert.ToSingle(value); break;
        case @"stamina_drain": this.staminaDrain =System.Convert.ToSingle(value); break;
        case @"jump_stamina_drain": this.jumpStaminaDrain =System.Convert.ToSingle(value); break;
        case @"stamina_recovery": this.staminaRegen = System.Convert.ToSingle(value); break;
        case @"adrenaline_gain": this.adrenalineGain =System.Convert.ToSingle(value); break;
        case @"adrenaline_gain_stopped": this.adrenalineGainStopped =System.Convert.ToSingle(value); break;
        case @"adrenaline_gain_stopped_head_visible": this.adrenalineGainStoppedHeadVisible =System.Convert.ToSingle(value); break;
        case @"adrenaline_rest_drain": this.adrenalineRestDrain = System.Convert.ToSingle(value); break;
        case @"adrenaline_run_drain": this.adrenalineRunDrain = System.Convert.ToSingle(value); break;
        case @"tip_toe_speed": this.tipToeSpeed = System.Convert.ToSingle(value); break;
        case @"sneak_speed":  this.sneakSpeed = System.Convert.ToSingle(value); break;
        case @"walk_speed": this.walkSpeed = System.Convert.ToSingle(value); break;
        case @"jog_speed": this.jogSpeed = System.Convert.ToSingle(value); break;
        case @"sprint_speed": this.sprintSpeed = System.Convert.ToSingle(value); break;
        case @"trap_defuse_range": this.trapDefuseRange = System.Convert.ToSingle(value); break;
        case @"non_lethal_base_explosive_strength": this.nonLethalBaseExplosiveStrength = System.Convert.ToSingle(value); break;
        case @"non_lethal_explosive_factor": this.nonLethalExplosiveDamageFactor = System.Convert.ToSingle(value); break;
        case @"non_lethal_explosive_max": this.nonLethalBaseExplosiveStrengthMax = System.Convert.ToSingle(value); break;
        case @"lethal_base_explosive": this.lethalBaseExplosiveStrength = System.Convert.ToSingle(value); break;
        case @"lethal_explosive_factor": this.lethalExplosiveDamageFactor = System.Convert.ToSingle(value); break;
        case @"lethal_explosive_max": this.lethalBaseExplosiveStrengthMax = System.Convert.ToSingle(value); break;
        // play_ball uses Convert.ToBoolean instead, accepting a bool, a number (nonzero is true),
        // or the strings "True" and "False"; a null value stores false.
        case @"play_ball": this.playBall = System.Convert.ToBoolean(value); break;
        // Unknown names only log an error; no field changes.
        default:
            Brameren.Debug.LogErrorf("Set: Unknown game parameter {0}", name);
            break;
        }
    }
}
