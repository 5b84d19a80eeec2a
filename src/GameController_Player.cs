/*
 * Implements the shared shooter behaviour: status conditions driven by packed integer signals,
 * rotation sync and laser display over Photon, hitscan shooting with material modifiers and aim
 * assist, and gadget activation including a timed parachute drop. Events are raised through
 * gameController.Signal and come back through OnSignal. OnSignal decodes an event byte plus a
 * 16-bit value and sets the condition flags whose timers Update counts down. Shoot raycasts,
 * applies damage to the root effector of what it hits, then broadcasts the impact to every client
 * through the DamageFx RPC. Gadget activation adds or removes rifle mods, and parachute activation
 * is replicated by rpcSetGadgetActive, which starts DropParachutes; a comparer at the end orders
 * thieves by football possession and exit distance.
 */
using System;
using UnityEngine;
using System.Collections;
using Brameren;
using System.Collections.Generic;
using Facebook.Unity;
using Facebook.MiniJSON;
using Debug = Brameren.Debug;

public abstract partial class Shooter : GameAgent, GadgetAgent, GadgetController, Signals {
    /// <summary>
    /// Starts at 255, the same value Shoot treats as "no gadget slot" for its fx argument;
    /// ActivateGadget overwrites it with the slot index of Ammo or Trap gadgets.
    /// </summary>
    protected byte _impact = 255;
	public UpgradableRifle rifle;
    public LineRenderer laser;
    
    /// <summary>
    /// Bit set read by inSixteen, inEight and isStunned; only SetCondition changes it.
    /// </summary>
    private ShooterConditionFlags flags;
	/// <summary>
	/// Seconds left on the Sixteen or Eight condition; both conditions share this one countdown in
	/// Update.
	/// </summary>
	private float _sixteenTime;
	/// <summary>
	/// Seconds left stunned, counted down in Update.
	/// </summary>
	private float _stunnedTime;

    protected Shooter() {
    }

    /// <summary>
    /// A static constructor runs once before the type is first used, so WarmUp happens before any
    /// shooter instance exists.
    /// </summary>
    static Shooter() {
        SignalGrid.WarmUp<Shooter>();
    }
    
    /// <summary>
    /// Sets or clears one flag without touching the others; for example, flags Stunned|Sixteen with
    /// (Sixteen, false) leaves only Stunned.
    /// </summary>
    protected void SetCondition(ShooterConditionFlags flag, bool state) {
        if (state) flags |= flag;
        else flags &= ~flag;
    }
        
    public bool inSixteen {
        get {
            return 0 != (flags & ShooterConditionFlags.Sixteen);
        }
    }
    public bool inEight {
        get {
            return 0 != (flags & ShooterConditionFlags.Eight);
        }
    }
    public bool isStunned {
        get {
            return 0 != (flags & ShooterConditionFlags.Stunned);
        }
    }

    /// <summary>
    /// A remote shooter shows its laser when the controller's flag is on, and any shooter shows it
    /// when its rifle asks for one; Update compares this value against _oldUseLaser each frame.
    /// </summary>
    internal bool useLaser {
        get {
            return (!isLocal && gameController != null && gameController.isShooterLaserActive) || (rifle != null && rifle.useLaser);
        }
    }
    
    protected bool _reloading;
    public GadgetWheel gadgetWheel {
        get;
        protected set;
    }
    private float _fireTimer;

	protected bool _remoteUseLaser;
	protected bool _oldUseLaser;

    /// <summary>
    /// The `this` test is Unity's destroyed-object check, so a destroyed shooter is never local;
    /// with no photonView at all the shooter counts as local.
    /// </summary>
    public bool isLocal {
        get {
            return this && (photonView == null || photonView.isMine);
        }
    }
    public bool reloading {
        get {
            return _reloading;
        }
    }
    /// <summary>
    /// Shoot sets _fireTimer to 1 / fireRate and Update counts it down, so firing is allowed again
    /// once that interval has passed and no reload is in progress.
    /// </summary>
    public bool canFire {
        get {
            return !reloading && _fireTimer <= 0f;
        }
    }
    
    /// <summary>
    /// Incremented by every Shoot call except trap shots.
    /// </summary>
    public int totalShotsFired {
        get;
        private set;
    }
    public short netID {
        get;
        private set;
    }
    
    protected virtual void OnDecoyReward(Constants.CommodityQuality quality) {
        // override for decoy reward
    }
    protected virtual void OnHitBySixteen(bool eightBit) {
        // override to apply effects for 16-bit
    }
    protected virtual void OnSixteenEnd() {
        // override to clear any 16bit effect
    }
    protected virtual void OnStunned() {
        
    }
    protected virtual void OnStunnedEnd() {
        
    }
    
    /// <summary>
    /// The laser starts hidden; Update turns it on the first time useLaser differs from
    /// _oldUseLaser, which defaults to false.
    /// </summary>
    protected void Awake() {
        laser.enabled = false;
    }
    /// <summary>
    /// Payload 1 is the form Update sends when the laser is off, with bit 16 clear.
    /// </summary>
    protected void OnDestroy() {
        if (gameController != null) {
            // make sure the sniper_level condition is cleared from the thieves
            gameController.Signal(GameSignal.GamePlayState, 1);
        }
    }
    /// <summary>
    /// The low 8 bits pick the ShooterEvent and bits 8 to 23 carry a value, either a quality or
    /// Fixed16 duration bits; for example (5 &lt;&lt; 8) | event yields a value of 5.
    /// </summary>
    public void OnSignal(int data) {
        switch ((ShooterEvent)(data & 0xff)) {
        case ShooterEvent.DecoyDestroyed:
        {
            // The destruction is recorded on every client, but only the local shooter gets the
            // reward callback.
            var quality = (Constants.CommodityQuality)((data >> 8) & 0xffff);
            if (isLocal) {
                OnDecoyReward(quality);
            }
            gameController.RecordSniperDestruction(quality);
            break;
        }
        case ShooterEvent.HitBySixteen:
            // Sixteen and Eight are exclusive: a new hit of either kind clears the other and
            // restarts the shared timer.
            SetCondition(ShooterConditionFlags.Sixteen, true);
            SetCondition(ShooterConditionFlags.Eight, false);
            // The 16 value bits are cast to short so the Fixed16 duration keeps its sign before
            // conversion to seconds.
            _sixteenTime = (float)Fixed16.FromBits((short)((data >> 8) & 0xffff));
            OnHitBySixteen(false);
            break;
        case ShooterEvent.HitByEight:
            SetCondition(ShooterConditionFlags.Sixteen, false);
            SetCondition(ShooterConditionFlags.Eight, true);
            _sixteenTime = (float)Fixed16.FromBits((short)((data >> 8) & 0xffff));
            OnHitBySixteen(true);
            break;
        case ShooterEvent.Stunned:
            SetCondition(ShooterConditionFlags.Stunned, true);
            _stunnedTime = (float)Fixed16.FromBits((short)((data >> 8) & 0xffff));
            OnStunned();
			break;
		}
	}
    /// <summary>
    /// Packs the quality above the event byte; OnSignal unpacks it with (data &gt;&gt; 8) &amp;
    /// 0xffff.
    /// </summary>
    public void OnDecoyDestroyed(Constants.CommodityQuality quality) {
        gameController.Signal(GameSignal.Sniper, ((int)ShooterEvent.DecoyDestroyed) | (((int)quality) << 8));
    }
    /// <summary>
    /// The duration travels as Fixed16 bits shifted to bit 8 and up, the layout OnSignal expects;
    /// eightBit picks HitByEight over HitBySixteen.
    /// </summary>
    public void HitBySixteen(float duration, bool eightBit) {
        if (eightBit) {
            gameController.Signal(0, ((int)ShooterEvent.HitByEight) | (((Fixed16)duration).bits << 8));    
        } else {
            gameController.Signal(0, ((int)ShooterEvent.HitBySixteen) | (((Fixed16)duration).bits << 8));
        }        
    }
    /// <summary>
    /// This method sets no flag itself; the Stunned condition and its timer are set in OnSignal
    /// when the signal is received.
    /// </summary>
    public void Stunned(float duration) {
        gameController.Signal(0, ((int)ShooterEvent.Stunned) | (((Fixed16)duration).bits << 8));
    }

    public abstract Vector3 LookDir ();
    public abstract Vector3 shootingPosition {
        get;
    }
	
    /// <summary>
    /// The owner writes its current rotation; receivers store it as the target and keep the
    /// Euler-angle change since the last packet as rotationVelocity, so yaw moving from 10 to 14
    /// degrees gives a velocity of 4 on y.
    /// </summary>
    protected void OnPhotonSerializeView(PhotonStream s, PhotonMessageInfo i) {
        if (s.isWriting) {
            var r = observedTransform.rotation;
            s.Serialize(ref r);
        } else {
            var oldAngles = desiredRotation.eulerAngles;
            s.Serialize(ref desiredRotation);
            rotationVelocity = desiredRotation.eulerAngles - oldAngles;
        }
    }
    Quaternion desiredRotation;
    Vector3 rotationVelocity = Vector3.zero;
    public Transform observedTransform;
    protected void Update() {
        if (!isLocal) {
            // interpolate to target rotation
            observedTransform.rotation = Quaternion.Slerp(observedTransform.rotation, desiredRotation, 5f * Time.deltaTime);
            var newAngles = observedTransform.rotation;
            // Extrapolates one more step of the last received angle change and blends a deltaTime
            // fraction toward it, so remote aim keeps moving between network updates.
            var predictedPosition = Quaternion.Euler(newAngles.eulerAngles + rotationVelocity);
            observedTransform.rotation = Quaternion.Slerp(observedTransform.rotation, predictedPosition, Time.deltaTime );
            // The extrapolation fades toward zero each frame and roll is dropped so the prediction
            // never tilts the view.
            rotationVelocity = Vector3.Lerp(rotationVelocity, Vector3.zero, Time.deltaTime);
            rotationVelocity.z = 0f;
        }
        
        // With no local sniper the laser is drawn here; with a local sniper only changes in laser
        // state are sent out as GamePlayState signals.
        if(gameController.localSniper == null)
        {
            // The renderer is toggled only on a change, tracked by _oldUseLaser.
            if (useLaser != _oldUseLaser) {
                laser.enabled = useLaser;
                _oldUseLaser = useLaser;
            }
            if(useLaser) {
                Vector3 direction = observedTransform.rotation * Vector3.forward;
                Vector3 position = observedTransform.position;
                
                // While a local thief who is not in the game spectates the sniper, the beam start
                // is lowered by kSpectateShotOffset.
                if(!gameController.localThief.thief.inGame && gameController.localThief.thiefCamera.spectateSniper)
                    position.y -= kSpectateShotOffset;
                
                var r = new Ray(observedTransform.position, direction);
                RaycastHit h;
                // The beam ends at the first bullet-layer hit, or 300 units along the aim when
                // nothing is hit.
                if(Physics.Raycast(r, out h, float.PositiveInfinity, (int)gameController.bulletLayers)) {
                    laser.SetPosition(0, position);
                    laser.SetPosition(1, h.point);        
                } else {
                    laser.SetPosition(0, position);
                    laser.SetPosition(1, observedTransform.position + direction * 300f);                                        
                }
            }
        }else{
            if(useLaser!=_oldUseLaser)
            {
                _oldUseLaser = useLaser;
                if (gameController != null) {
                    // Bit 16 carries the laser state and the low bits carry 1, so on sends 0x10001
                    // and off sends 1.
                    int payload = (useLaser ? 0x10000 : 0x0000) | 1;
                    gameController.Signal(GameSignal.GamePlayState, payload);
                }
            }
        }
        
        // Conditions expire on every client, but only the local shooter runs the end callbacks.
        if (inSixteen || inEight) {
            _sixteenTime -= Time.deltaTime;
            if (_sixteenTime <= 0f) {
                SetCondition(ShooterConditionFlags.Sixteen, false);
                SetCondition(ShooterConditionFlags.Eight, false);
                if (isLocal) {
                    OnSixteenEnd();
                }
            }
        }
        if (isStunned) {
            _stunnedTime -= Time.deltaTime;
            if (_stunnedTime <= 0f) {
                SetCondition(ShooterConditionFlags.Stunned, false);
                if (isLocal) {
                    OnStunnedEnd();
                }
            }
        }
        
        if (isLocal) {
            // Gadget timers advance only on the owning client.
            GadgetAgentAux.UpdateGadgets(this, this, Time.deltaTime);
        }
        
        // The timer keeps falling below zero; canFire only tests for <= 0.
        _fireTimer -= Time.deltaTime;
    }
    public FoleyAsset fire3pFoley;
    public FoleyAsset fire1pFoley;
    /// <summary>
    /// Fixed gadget wheel slot indices; kMaxGadgets matches the three slots 0 to 2.
    /// </summary>
    public static readonly int kScopeSlot = 0;
    public static readonly int kAmmoSlot = 1;
    public static readonly int kTrapSlot = 2;
    public static readonly int kMaxGadgets = 3;
    private static readonly float kSpectateShotOffset = 0;
    /// <summary>
    /// ppi 100 selects the armour-piercing properties instead of an entry in physicProperties;
    /// Shoot sets ppi to 100 for armour-piercing rounds. A null entry logs an error and plays
    /// nothing.
    /// </summary>
    void ImpactFx(Vector3 p, Vector3 n, int ppi)
    {
        PhysicProperties ppp = (ppi == 100) ? GameController.assets.armourPiercingProperties : GameController.assets.physicProperties[ppi];
        if(ppp == null) {
            Debug.LogErrorf("OnDamageFx: missing phys prop for ppi={0}", ppi);
            return;
        }
        GameObject pfx = ppp.impactFxPrefab;
        FoleySound foley = ppp.impactFxFoley;
        if(pfx != null) {
            // The pooled impact effect is oriented along the surface normal.
            ObjectPoolAux.InstantiatePooled(gameController, pfx, p, Quaternion.LookRotation(n), 2.1f);
        }
        if(foley != null) {
            gameController.audio.PlayFoleyAt(foley, p, 128, 1f);
        }
    }
    /// <summary>
    /// Invoked on every client through DamageFx; the `!this` test skips a shooter destroyed before
    /// the call arrives.
    /// </summary>
    [PunRPC]
    protected void rpcDamageFx(Vector3 p, Vector3 n, byte ppi, int fx, short netID) 
    {
        if (!this) {
            return; // destroyed
        }
        OnDamageFx(p, n, ppi, fx, netID);
    }
    /// <summary>
    /// PhotonTargets.All includes the sender, so the firing client runs rpcDamageFx too.
    /// </summary>
    public void DamageFx(Vector3 p, Vector3 n, byte ppi, int fx, short netID) {
        photonView.RPC("rpcDamageFx", PhotonTargets.All, p, n, ppi, fx, netID);
    }
    /// <summary>
    /// Uses the same bullet layer mask and unlimited range as the laser raycast in Update.
    /// </summary>
    public bool ShootRaycast(Ray ray, out RaycastHit hit) {
        return Physics.Raycast(ray, out hit, float.PositiveInfinity, (int)gameController.bulletLayers);
    }
    /// <summary>
    /// fx names a gadget wheel slot, or is 255 for a plain shot. The returned result stays default
    /// when the ray hits nothing or an exception is thrown. Hits land on the root effector of the
    /// struck collider, possibly redirected by aim assist, and every hit is broadcast through
    /// DamageFx.
    /// </summary>
    public ShootResult Shoot(Ray ray, UpgradableRifle rifle, byte fx = 255) {
        var result = new ShootResult();
        try {
            RaycastHit hit;
            DamageType type = DamageType.Bullet;
            // Boosted base damage; headshots and the extra RPG or chute hits use this value rather
            // than dmg.
            int damage = DailyRewards.ComputeBoostedQuantity(rifle.damage, gamePlayer.persona.damageBoost);
            int dmg = damage;
            
            // trap for someone was uncovered
            bool isTrap = fx != 255 && gadgetWheel.slots[fx].type == GadgetType.Trap;                    // trap special fx
            
            // armor piercing ammo
            bool isAmmo = !isTrap && fx != 255 && gadgetWheel.slots[fx].type == GadgetType.Ammo;    // ammo that damages gear of a thief guarded by another
            // Only a trap or ammo slot supplies gadget data; ammo whose data is not
            // ArmourPiercingGadgetData leaves ap null.
            GadgetData gd = (isTrap || isAmmo) ? gadgetWheel.slots[fx].constData : null;
            ArmourPiercingGadgetData ap = isAmmo ? gd as ArmourPiercingGadgetData : null;
            bool isArmorPiercingAmmo = (ap != null);
            bool armourPiercingOption = false;
            // Plain shots and non-piercing ammo use a multiplier of 1.
            float armourPiercingMultiplier = isArmorPiercingAmmo ? ap.armourPierceMultiplier : 1f;
            
            if(!isTrap){
                totalShotsFired++;
            }

            // Non-piercing ammo deals no damage: type None blocks each OnTakeDamage call guarded
            // by a type check, but the struck thief is still recorded for the fx id.
            if (isAmmo && !isArmorPiercingAmmo) {
                type = DamageType.None;
                dmg = 0;
            }
            if (ShootRaycast(ray, out hit)) {
                var right = hit.collider;
                var go = right.gameObject;
                PhysicProperties ppp;
                byte ppi = 0;
                bool skipNormal = false;
                Thief hitRef = null;

                // Material modifiers apply to a SniperPlayer always, and to other shooters only
                // with no tutorial or once all tutorial gates are cleared.
                if((this is SniperPlayer) || Tutorial.TutorialManager.instance == null || Tutorial.TutorialManager.instance.AreAllGatesCleared())
                {
                    // Ammo ignores materials. A mapped material can force damage and type; a
                    // headshot then uses base damage times the headshot multiplier, so 40 with a
                    // multiplier of 2.5 gives 100.
                    if(!isAmmo && right.sharedMaterial != null && gameController.physicMap.TryGetValue(right.sharedMaterial, out ppi)) {
                        ppp = GameController.assets.physicProperties[ppi];
                        if(ppp.forceDamage) dmg = ppp.damage;
                        if(ppp.forceDamageType) type = ppp.damageType;
                        if(type == DamageType.HeadShot) dmg = (int)(damage*Constants.GameGlobals.headshotMultiplier);
                    }
                }

                // Root effector owning the hit collider; it may be null for scenery.
                var theft = EffectorAux.GetRootEffector<Effector>(right);
                bool isGadgetChute = theft is GadgetChute;
                // Layer masks are tested by bit, so a collider on layer 9 checks bit 1 << 9 = 512.
                // Hits on assisted layers are handled directly and never go through aim assist.
                if ((gameController.assistedShootingLayers & (1 << go.layer)) != 0) {
                    if ((gameController.pawnLayers & (1 << go.layer)) != 0 && theft != null) {
                        if(type != DamageType.None) {
                            int d = dmg;
                            if(isArmorPiercingAmmo && theft is Destructible) {
                                d = (int)(d * armourPiercingMultiplier);
                                armourPiercingOption = true;
                            }
                            // The force passed is half of the ray direction minus the surface
                            // normal.
                            theft.OnTakeDamage(type, d, (ray.direction - hit.normal)*0.5f);
                        }
                        hitRef = theft as Thief;
                        if (!hitRef) {
                            // Non-thief RPG or chute targets get a second call with base damage
                            // and the shot's type.
                            if (theft is RPG || isGadgetChute) {
                                theft.OnTakeDamage(type, damage, Vector3.zero);
                            }
                        }
                        skipNormal = true;
                    }
                } else if (!isTrap && !isGadgetChute && gameController.localSniper != null) {
                    Thief thatOne = null;
                    // Picks the in-game thief closest in angle to the shot, meaning the largest
                    // dot product of the ray direction with the unit direction to the thief.
                    // Starting at -1 means a thief exactly behind is never chosen.
                    float extremeDot = -1f;
                    var thievesCount = Thief.thieves.Count;
                    for (var i = 0; i < thievesCount; ++i) {
                        var thief = Thief.thieves[i];
                        if (thief.inGame) {
                            var thiefDir = thief.position - ray.origin;
                            Vector3 thiefNormDir = thiefDir.normalized;
                            float dot = Vector3.Dot(ray.direction, thiefNormDir);
                            if (dot > extremeDot) {
                                thatOne = thief;
                                extremeDot = dot;                                        
                            }
                        }
                    }
                    if (thatOne != null) {
                        Collider extremeThiefCollider = null;
                        // A transformed collider is used as is; otherwise the enabled body-part
                        // collider closest in angle to the ray is chosen the same way.
                        if(thatOne.transformedCollider != null) {
                            extremeThiefCollider = thatOne.transformedCollider;
                        } else {
                            extremeDot = -1f;
                            var boundsCount = thatOne.colliders.Count;
                            for(var i = 0; i < boundsCount; ++i) {
                                Thief.CollidingPart thiefBounds = thatOne.colliders[i];
                                var thiefBoundsCollider = thiefBounds.collider;
                                if (thiefBoundsCollider.enabled) {
                                    var thiefBoundsDir = thiefBoundsCollider.transform.position - ray.origin;
                                    var thiefBoundsNormDir = thiefBoundsDir.normalized;
                                    float dot = Vector3.Dot(ray.direction, thiefBoundsNormDir);
                                    if (dot > extremeDot) {
                                        extremeThiefCollider = thiefBoundsCollider;
                                        extremeDot = dot;
                                    }
                                }
                            }
                        }
                        if (extremeThiefCollider != null) {
                            float accuracy = rifle.accuracy;

                            // Accuracy becomes a pixel radius scaled by screen size over the scope
                            // mesh scale; accuracy 0.5, width 1000 and scale x 10 give 50 pixels.
                            Vector3 bias = new Vector3(accuracy, accuracy, 0.0f);
                            var knifeCamera = gameController.gameCamera.mainCamera;

                            float screenWidth = knifeCamera.pixelWidth;
                            float screenHeight = knifeCamera.pixelHeight;

                            bias.x *= (screenWidth / gameController.localSniper.sniperUI.renderMesh.transform.localScale.x);
                            bias.y *= (screenHeight / gameController.localSniper.sniperUI.renderMesh.transform.localScale.z);

                            // From the screen centre the aim moves toward the chosen collider by
                            // at most the bias on each axis, without passing it. With centre x 500
                            // and bias 50, a target at 530 gives 530 and one at 600 gives 550.
                            Vector3 centerPoint = knifeCamera.ViewportToScreenPoint(new Vector3(0.5f, 0.5f, 0));
                            Vector3 screenPoint = knifeCamera.WorldToScreenPoint(extremeThiefCollider.transform.position);

                            float dx = screenPoint.x - centerPoint.x;
                            float dy = screenPoint.y - centerPoint.y;

                            Vector3 pointInBounds = Vector3.zero;
                            pointInBounds.x = centerPoint.x + Mathf.Sign(dx)*(bias.x);
                            pointInBounds.y = centerPoint.y + Mathf.Sign(dy)*(bias.y);

                            if (Mathf.Sign(dx) < 0)
                            {
                                pointInBounds.x = Mathf.Max(pointInBounds.x, screenPoint.x);
                            }
                            else
                            {
                                pointInBounds.x = Mathf.Min(pointInBounds.x, screenPoint.x);
                            }

                            if (Mathf.Sign(dy) < 0)
                            {
                                pointInBounds.y = Mathf.Max(pointInBounds.y, screenPoint.y);
                            }
                            else
                            {
                                pointInBounds.y = Mathf.Min(pointInBounds.y, screenPoint.y);
                            }

                            // A ray from the main camera through the adjusted point replaces the
                            // original shot only if it hits an effector on a pawn layer.
                            Ray assistRay = knifeCamera.ScreenPointToRay(pointInBounds);

                            ShootResult myRes = new ShootResult();
                            RaycastHit assistHit;
                            
                            if (ShootRaycast(assistRay, out assistHit))
                            {
                                var rightHit = assistHit.collider;
                                var goHit = rightHit.gameObject;
                                int dmgHit = dmg;
                                var typeHit = type;
                                PhysicProperties pppHit;
                                byte ppiHit = 0;

                                // Same material rules as the direct hit, applied to the assisted
                                // hit.
                                if (!isAmmo && rightHit.sharedMaterial != null && gameController.physicMap.TryGetValue(rightHit.sharedMaterial, out ppiHit))
                                {
                                    pppHit = GameController.assets.physicProperties[ppiHit];
                                    if (pppHit.forceDamage) dmgHit = pppHit.damage;
                                    if (pppHit.forceDamageType) typeHit = pppHit.damageType;
                                    if (typeHit == DamageType.HeadShot) dmgHit = (int)(damage * Constants.GameGlobals.headshotMultiplier);
                                }
                                
                                if ((gameController.pawnLayers & (1 << goHit.layer)) != 0) {
                                    var theftHit = EffectorAux.GetRootEffector<Effector>(rightHit);
                                    if (theftHit != null) {
                                        int d = dmgHit;
                                        if (isArmorPiercingAmmo && theftHit is Destructible) {
                                            d = (int)(d * armourPiercingMultiplier);
                                            armourPiercingOption = true;
                                        }
                                        if (type != DamageType.None) {
                                            theftHit.OnTakeDamage(typeHit, d, Vector3.zero);
                                        }
                                        hitRef = theftHit as Thief;
                                        if (!hitRef) {
                                            if (theft is RPG || isGadgetChute) {
                                                theftHit.OnTakeDamage(type, damage, Vector3.zero);
                                            }
                                        }
                                        skipNormal = true;

                                        // The assisted hit replaces hit, damage, type and material
                                        // index for the broadcast and result; skipNormal stops the
                                        // direct-hit handling below.
                                        hit = assistHit;
                                        dmg = dmgHit;
                                        type = typeHit;
                                        result = myRes;
                                        ppi = ppiHit;
                                    }
                                }
                            }
                        }
                    }
                }

                // Direct-hit handling for pawn or scripted layers, used when neither the
                // assisted-layer branch nor aim assist reached an effector.
                if (!skipNormal) {
                    if ((gameController.pawnLayers & (1 << go.layer)) != 0) {
                        // On pawn layers the hit is skipped only when all three hold: a trap shot,
                        // a GroundhogGadget target and a slot tagged thumper.
                        if (!isTrap || !(theft is GroundhogGadget) || gadgetWheel.slots[fx].tag != "thumper") {
                            if (theft != null) {
                                int d = dmg;
                                if(isArmorPiercingAmmo && theft is Destructible) {
                                    d = (int)(d * armourPiercingMultiplier);
                                    armourPiercingOption = true;
                                }

                                if(type != DamageType.None) {
                                    theft.OnTakeDamage(type, d, Vector3.zero);
                                }
                                hitRef = theft as Thief;
                                if (!hitRef) {
                                    if (theft is RPG || isGadgetChute) {
                                        theft.OnTakeDamage(type, damage, Vector3.zero);
                                    }
                                }
                                skipNormal = true;
                            }
                        }
                    } else if ((gameController.scriptedLayers & (1 << go.layer)) != 0) {
                        if (theft != null) {
                            int d = dmg;
                            if(isArmorPiercingAmmo && theft is Destructible) {
                                d = (int)(d * armourPiercingMultiplier);
                                armourPiercingOption = true;
                            }

                            if(type != DamageType.None) {
                                theft.OnTakeDamage(type, d, Vector3.zero);
                            }
                            hitRef = theft as Thief;
                            if (!hitRef) {
                                if (theft is RPG || isGadgetChute) {
                                    theft.OnTakeDamage(type, damage, Vector3.zero);
                                }
                            }
                            skipNormal = true;
                        }
                    }
                }
                // A trap that reached an effector sends 0xff as its fx byte; isAmmo is false for
                // traps, so no netID is packed. Other shots send the slot index, with the struck
                // thief's netID from bit 16 up for ammo, so netID 7 and slot 1 give 0x70001.
                if (isTrap && skipNormal) {
                    int id = (isAmmo && hitRef != null ? (hitRef.netID << 16) : 0) | 0xff;
                    DamageFx(hit.point, hit.normal, ppi, id, gameController.AllocNetID());
                } else {
                    if(isArmorPiercingAmmo){
                        // ImpactFx reads ppi 100 as the armour-piercing properties.
                        ppi = 100;
                    }
                    int id = (isAmmo && hitRef != null ? (hitRef.netID << 16) : 0) | fx;
                    DamageFx(hit.point, hit.normal, ppi, id, gameController.AllocNetID());
                    result.trap = isTrap;
                    result.ammo = isAmmo;
                }
                // The reported damage is multiplied only when the multiplier was applied to a
                // Destructible target.
                if(isArmorPiercingAmmo && armourPiercingOption){
                    dmg = (int)(dmg * armourPiercingMultiplier);
                }
                // A trap counts as a hit only if it reached an effector. Any other shot that
                // struck something counts as a hit, and also as a miss when no effector was
                // reached.
                result.hit = (isTrap ? skipNormal : true);
                result.miss = !skipNormal && !isTrap;
                result.damage = dmg;
                result.damageType = type;
            }
            // Reached only if nothing threw earlier; fireRate 4 gives a 0.25 second cooldown.
            // Transient rifle mods are cleared after every shot.
            _fireTimer = 1f / rifle.fireRate;
            rifle.ClearTransientMods();
        } catch (Exception ex) {
            Debug.LogException(ex);
        }
        return result;
    }
    
    /// <summary>
    /// A null pawn is never looked at, and a dotAccuracy of 0 or less always passes. The default
    /// 0.99 accepts pawns within about 8.1 degrees of LookDir.
    /// </summary>
    public bool IsLookingAt(Pawn p, float dotAccuracy = 0.99f) {
        if (p == null) {
            return false;
        }
        if (dotAccuracy <= 0f) {
            // accuracy disabled
            return true;  
        }
        var dir = (p.transform.position - observedTransform.transform.position).normalized;
        var dot = Vector3.Dot(dir, LookDir());
        return dot >= dotAccuracy;
    }

    protected abstract void OnGadgetActivated(int index);

    protected abstract void OnGadgetDeactivated(int index);

    public void ActivateGadget(int index, GadgetActivationFlags flags = GadgetActivationFlags.None) {
        // Each activation draws one byte from the shared game seed, advancing it.
        var activation = new GadgetActivationData(index, true, flags, (byte)PRandom.Next(ref gameController.gameSeed));
        GadgetSlot slot = GadgetAgentAux.BeginActivateGadget(this, activation, 1f);
        if (slot != null) {
            switch (slot.tag) {
            case "parachute":
                // A parachute activation reserves numLaunched * 2 net ids, which later reach
                // DropParachute by ref.
                activation.netID = gameController.AllocNetID((slot.constData as ParachuteGadgetData).numLaunched * 2);
                break;
            }
            // Ammo and trap activations store their slot index in _impact.
            if (slot.type == GadgetType.Ammo || slot.type == GadgetType.Trap){
	            _impact = (byte)index;
	        }
            GadgetAgentAux.EndActivateGadget(this, slot, activation);
            // Transient mods are cleared by Shoot after the next shot; other mods stay until
            // DeactivateGadget removes them.
            if (slot.constData is SniperGadgetData) {
                var mod = (slot.constData as SniperGadgetData).mod;
                if (mod != null && rifle != null) {
                    if (0 != (slot.mode & GadgetMode.Transient)) {
                        rifle.AddTransientMod(mod);
                    } else {
                        rifle.AddMod(mod);
                    }
                }
            }
        }
        // Called even when BeginActivateGadget returned no slot.
        OnGadgetActivated(index);
    }
    public void DeactivateGadget(int index) {
        var activation = new GadgetActivationData(index, false, GadgetActivationFlags.None, (byte)PRandom.Next(ref gameController.gameSeed));
        GadgetSlot slot = GadgetAgentAux.BeginDeactivateGadget(this, activation, 1f);
        if (slot != null) {
            // The mod is removed whether or not the slot was transient.
            GadgetAgentAux.EndDeactivateGadget(this, slot, activation);
            if (slot.constData is SniperGadgetData) {
                var mod = (slot.constData as SniperGadgetData).mod;
                if (mod != null && rifle != null) {
                    rifle.RemoveMod(mod);
                }
            }
        }
        OnGadgetDeactivated(index);
    }

    /// <summary>
    /// Sent to other clients only, not to this one.
    /// </summary>
    public void SelectSurprise(int index, int sIndex) {
        photonView.RPC("rpcSelectSurprise", PhotonTargets.Others, index, sIndex);
    }
    [PunRPC]
    protected void rpcSelectSurprise(int index, int sIndex) {
        if (!this) {
            return; // destroyed
        }
        gadgetWheel.slots[index].SelectSurprise(sIndex);
    }

    /// <summary>
    /// Sends the packed gadget data plus the game time as Fixed16 bits in a short to every client,
    /// this one included.
    /// </summary>
    public void SetGadgetActive(GadgetActivationData gad) {
        var time = ((Fixed16)gameController.gameTimer).bits;
        photonView.RPC("rpcSetGadgetActive", PhotonTargets.All, gad.ToBits(), (short)time);
    }
    [PunRPC]
    protected void rpcSetGadgetActive(int gadBits, short timeBits) {
        if (!this) {
            return; // destroyed
        }
        var time = (float)Fixed16.FromBits(timeBits);
        GadgetActivationData gad = GadgetActivationData.FromBits(gadBits);
        // Seed, index, state and net id all come from the bits packed by SetGadgetActive.
        int seed = gad.GetSeed(gadBits);
        int index = gad.index;
        bool active = gad.active;
        short netID = gad.netID;
        GadgetSlot x = gadgetWheel.slots[index];
        // Only parachute activation does work here; other tags and deactivations are ignored.
        switch (x.tag) {
        case "parachute":
            if (active) {
                StartCoroutine(DropParachutes(x, netID, seed, time));
            }
            break;
        }
    }

    /// <summary>
    /// Waits 0.5 seconds, then another 0.5 seconds before each of numLaunched chutes. Every random
    /// draw advances the seed copy, so the order of draws decides which spots are picked.
    /// </summary>
    private IEnumerator DropParachutes(GadgetSlot x, short netID, int seed, float time) {
        ParachuteGadgetData pd = (x.constData as ParachuteGadgetData);
        List<CoverPoint> cpList = new List<CoverPoint>();
        WaitForSeconds wait = new WaitForSeconds(0.5f);
        yield return wait;

        // Existing chutes, used to keep new drop spots apart from them.
        List<GadgetChute> chutes = SignalGrid.List<GadgetChute>();

        for(int i = 0; i < pd.numLaunched; i++) {
            yield return wait;

            CoverPoint cp = null;
            int numAttempts = 0;
            // Set once per chute, so it holds the smallest horizontal distance to any chute seen
            // across all attempts for this chute.
            float closestOtherChute = 1000f;
            // Retries up to 10 times for a cover point of type 0 marked dropPoint, not already in
            // cpList and with no chute within 3 units horizontally.
            do
            {
                cp = CoverPoint.all[PRandom.IntRange(0, CoverPoint.all.Count, ref seed)];
                Vector3 cpPos = cp.GroundPosition;
                cpPos.y = 0;

                for(int p = 0; p < chutes.Count; p++)
                {
                    Vector3 chutPos = chutes[p].transform.position;
                    chutPos.y = 0;
                    float dist = Vector3.Distance(chutPos,cpPos);
                    if(dist < closestOtherChute)
                    {
                        closestOtherChute = dist;
                    }
                }

                numAttempts++;
            } while (numAttempts < 10 && (cp == null || cp.type != 0 || !cp.dropPoint || cpList.Contains(cp) || closestOtherChute <= 3f));
            
            // After ten attempts the chute is skipped, and its 0.5 second wait has already passed.
            if(numAttempts >= 10) continue;

            Vector3 spot = cp.GroundPosition;
         
            // For betweenCovers, the spot moves 30 to 60 percent of the way toward a random
            // destination cover and snaps to the NavMesh within 100 units; a destination that is
            // not a drop point skips this chute.
            if(pd.betweenCovers) {
                CoverPoint cp2 = cp.destinations[PRandom.IntRange(0, cp.destinations.Length, ref seed)];

                if(!cp2.dropPoint) continue;

                Vector3 spot2 = cp2.GroundPosition;

                NavMeshHit hit;
                Vector3 spotPos = Vector3.Lerp (spot, spot2, PRandom.FloatRange (0.3f, 0.6f, ref seed));
                if (NavMesh.SamplePosition (spotPos, out hit, 100f, NavMesh.AllAreas)) {
                    spot = hit.position;
                }
            }
            // netID is passed by ref, so any change DropParachute makes carries over to the next
            // chute.
            DropParachute(x, pd, ref netID, seed, time, spot);            
        }
    }
}

/// <summary>
/// Orders thieves so that one with the football comes before one without, unless the other is
/// nearer its closest exit and within DANGER_ESCAPE_SQR_DIST. Otherwise the thief nearer an exit
/// comes first.
/// </summary>
internal class ThiefComparePiggy : IComparer<Thief> {
    /// <summary>
    /// Compared against squared distances, so 120 is about 10.95 units.
    /// </summary>
    private readonly float DANGER_ESCAPE_SQR_DIST = 120f;
    public int Compare (Thief a, Thief b) {
        float aExitDist = float.MaxValue;
        float bExitDist = float.MaxValue;

        // Finds each thief's squared distance to its nearest exit; with no exits both stay
        // float.MaxValue, and thieves with equal football status compare equal.
        for(int p = 0; p < CoverPoint.exits.Count; p++)
        {
            float aToExit = (a.transform.position - CoverPoint.exits[p].transform.position).sqrMagnitude;
            if(aToExit < aExitDist)
            {
                aExitDist = aToExit;
            }

            float bToExit = (b.transform.position - CoverPoint.exits[p].transform.position).sqrMagnitude;
            if(bToExit < bExitDist)
            {
                bExitDist = bToExit;
            }
        }

        // Example: a has the football at 200 from an exit and b at 130; b is nearer but 130 > 120,
        // so a still sorts first. At 100, b would sort first.
        if(a.hasFootball && !b.hasFootball)
        {
            if(bExitDist < aExitDist && bExitDist <= DANGER_ESCAPE_SQR_DIST)
            {
                return 1;
            }

            return -1;
        }
        else if(b.hasFootball && !a.hasFootball)
        {
            if(aExitDist < bExitDist && aExitDist <= DANGER_ESCAPE_SQR_DIST)
            {
                return -1;
            }

            return 1;
        }

        return aExitDist.CompareTo(bExitDist);
    }
}
