/*
 * A networked trap that arms after a delay, fires when a thief enters its area, and drives its own
 * outline highlight and a pooled marker icon. OnEnable reads the net id, lifetime and an optional
 * effect id from the agent parameter block. It also registers the trap in SignalGrid, keeps the
 * area collider off until arming, and fits the radius effect to the ground. Area callbacks and the
 * per-frame tiptoe check all lead to TriggerEnter, which sends signals. Defuse and RemoveFromMap
 * only send signals, and OnSignal carries out the trigger, defuse or removal and spawns the
 * matching effect. The alert, defuse and avoid icons share one marker object and only one shows at
 * a time; it is released on disable or when the lifetime runs out.
 */
using Brameren;
using System.Collections.Generic;
using UnityEngine;

public class SniperTrap : Trap, Signals
{
	/// <summary>
	/// Action codes. Outgoing signals place them from bit 16 upward, next to netID, while OnSignal
	/// compares them against the low 8 bits of the data it receives.
	/// </summary>
	public const int TRIGGER = 0, DEFUSE = 1, REMOVE = 2;

	public Scriptable scripted;
	public Color _outlineColour = Color.white;
	[Range(0.001f, 0.3f)]
	public float _outlineThickness = 0.004f;
	/// <summary>
	/// The two shader property names are turned into ids once in Awake and then reused by
	/// SetOutline.
	/// </summary>
	private const string ShaderOutlineWidth = "_OutlineWidth";
	private const string ShaderOutlineColour = "_OutlineColour";
	int _widthPropertyId, _colourPropertyId;
	/// <summary>
	/// One property block is shared by every renderer in renderables, so the outline is set per
	/// renderer without changing the shared material.
	/// </summary>
	MaterialPropertyBlock _materialProperties;

	[Range(0, 10)]
	public int triggerDelay = 2;
	public bool canTipToePast = true;
	
	// VISUALS
	public MeshRenderer[] renderables;

	// HELPER VARTIABLES

	public AreaTrigger areaTrigger;

	/// <summary>
	/// Counts down from triggerDelay, but only while the collider is disabled, so it stays above
	/// zero just during the arming window that canDefuse checks.
	/// </summary>
	internal float delayTimer;
	/// <summary>
	/// Seconds a triggered trap keeps its marker and radius effect; it only counts down once
	/// triggered is set.
	/// </summary>
	internal float lifeTime;

	public GameObject triggerFXPrefab;
	public GameObject defuseFXPrefab;
	public GameObject removeFXPrefab;

	/// <summary>
	/// Set only by the local Defuse call, and cleared again on every OnEnable.
	/// </summary>
	private bool _defused = false;
	/// <summary>
	/// Thieves on tiptoes inside the area whose entry has been put off; Update re-checks them each
	/// frame.
	/// </summary>
	private List<Thief> tiptoeThieves;
	public GameObject radiusFX;

	private GameObject trapMarker;
	private DefuseTrapMarker defuseMarker;

	/// <summary>
	/// True only before the trap arms, since delayTimer stops changing once the collider is
	/// enabled.
	/// </summary>
	public bool canDefuse { get { return this.delayTimer > 0f; } }

	public bool defused { get { return this._defused; } }

	public short netID { get; private set; }

	/// <summary>
	/// Falls back to 0 when there is no area trigger or it has no collider.
	/// </summary>
	public float triggerRadius
	{
		get
		{
			//For some reason collider not assigned to area trigger
			if (this.areaTrigger != null && this.areaTrigger.collider != null)
			{
				return this.areaTrigger.collider.radius;
			}
			return 0;
		}
	}

	// UNITY CALLBACKS
	protected void Awake()
	{
		// The ids and the block must exist before SetOutline runs, and a black outline of zero
		// width leaves the trap unhighlighted.
		_colourPropertyId = Shader.PropertyToID(ShaderOutlineColour);
		_widthPropertyId = Shader.PropertyToID(ShaderOutlineWidth);
		_materialProperties = new MaterialPropertyBlock();
		SetOutline(Color.black, 0);
	}

	protected unsafe void OnEnable()
	{
		base.OnEnable();

		if (GameAgent.agentParam == null)
		{
			Brameren.Debug.LogError("OnEnable: no agent param");
		}
		if ((*(GameAgent.Param*)GameAgent.agentParam & GameAgent.Param.NetID) == (GameAgent.Param)0)
		{
			Brameren.Debug.LogErrorf("OnEnable: no net id type param");
		}
		if ((*(GameAgent.Param*)GameAgent.agentParam & GameAgent.Param.Duration) == (GameAgent.Param)0)
		{
			Brameren.Debug.LogErrorf("OnEnable: no duration param");
		}
		// The net id is stored as an int at byte offset 8 of the parameter block and cut down to a
		// short.
		this.netID = (short)(*(int*)((byte*)GameAgent.agentParam + 8));
		// The lifetime is read from byte offset 12; its low 16 bits are taken as Fixed16 raw bits
		// and converted to float.
		this.lifeTime = (float)Fixed16.FromBits((short)(*(int*)((byte*)GameAgent.agentParam + 12)));
		_defused = false;

        // ShowTraps finds traps through SignalGrid; OnDisable removes this entry again.
        SignalGrid.Add(this);

		// A fresh list on each enable means a pooled, reused trap starts with no deferred thieves.
		tiptoeThieves = new List<Thief>();
		this.delayTimer = this.triggerDelay;
		// While the collider is off nothing can enter; Update turns it back on once delayTimer
		// reaches zero.
		if (this.areaTrigger != null) this.areaTrigger.collider.enabled = this.triggerDelay <= 0;

		if (radiusFX != null)
		{
			// The ring radius starts as the collider radius. It is replaced by the area effect's
			// triggerRadius when areaEffect is set, otherwise by the effect entry at the int
			// stored at byte offset 16 when the ID flag is present.
			float radius = this.areaTrigger.collider.radius;

			if (this.areaEffect != null)
			{
				var info = Constants.areaEffects[this.areaEffect.hash];
				radius = info.triggerRadius;
			}
			else if ((*(GameAgent.Param*)GameAgent.agentParam & GameAgent.Param.ID) != (GameAgent.Param)0)
			{
				var areaEffectInfo = Constants.areaEffects[*(int*)((byte*)GameAgent.agentParam + 16)];
				radius = areaEffectInfo.triggerRadius;
			}	

            //Find where radius FX ray hits the ground
            RaycastHit hitInfo;
            // The ray starts 0.3 above the trap so that a trap sitting on the floor still hits it;
            // it reaches down 1000 units and is limited to floorLayers.
            var didFindGround = Physics.Raycast(this.transform.position + Vector3.up * 0.3f, Vector3.down, out hitInfo, 1000, (int)this.gameController.floorLayers);

			//De/activate based on the ground being found or not
			radiusFX.SetActive(didFindGround);
			
			//For trap on floor
			if (didFindGround)
			{
				// This finds where a sphere of the trigger radius meets the ground, as sqrt(r² −
				// h²). For example, r = 2 and h = 1.2 give sqrt(4 − 1.44) = 1.6. A trap higher
				// above the ground than its radius gets 0.
				var r = radius * radius;
				var h = (base.transform.position - hitInfo.point).magnitude;
				radius = r - h * h;

				//If negative, snap to zero
				if (radius <= 0.0f) radius = 0.0f;
				else radius = Mathf.Sqrt(radius);

				//Rotate to ground normal, or up if undulating
				var normal = Vector3.Dot(hitInfo.normal, Vector3.up) < 0.5f ? Vector3.up : hitInfo.normal;
				
				// Only x and z are scaled, so the effect's unit size maps straight onto the
				// computed radius.
				radiusFX.transform.localScale = new Vector3(radius, 1, radius);
				radiusFX.transform.position = hitInfo.point;
				radiusFX.transform.localRotation = Quaternion.FromToRotation(Vector3.up, normal);
			}
		}
    }

	protected void OnDisable()
	{
        SignalGrid.Remove(this);

        // The marker goes back to the pool, so a reused trap creates a fresh one the next time an
        // icon is shown.
        if (null != this.trapMarker && this.gameController != null)
        {
			ObjectPoolAux.DestroyPooled(gameController, this.trapMarker);
			this.trapMarker = null;
		}
    }

	public override void OnAreaTriggerEnter(GameObject other)
	{
		if (null == other) return;

		//Make sure it's a thief and if they are tiptoeing they are added to list
		var thief = other.GetComponent<Thief>();
		// A tiptoeing thief is parked in the list instead of triggering the trap. Non-thieves,
		// walking thieves and a thief already in the list all go on to TriggerEnter.
		if (thief != null && thief.onTipToes && !this.tiptoeThieves.Contains(thief))
		{
			this.tiptoeThieves.Add(thief);
			return;
		}

		TriggerEnter(other);
	}

	void TriggerEnter(GameObject other)
	{
		// The scripted hook sees the entry before the trap fires.
		if (null != this.scripted) this.scripted.OnAreaTriggerEnter(other);

		var thief = other.GetComponent<Thief>();
		if (other != null && thief != null)
		{
			// if this is touching a thief, then signal the thief
			this.gameController.Signal(GameSignal.Thief, 262144 | thief.netID);
		}

		// The trap is triggered locally first; the TRIGGER signal below reaches OnSignal, which
		// calls TriggerTrap(null) again and spawns the trigger effect.
		this.TriggerTrap(other);

		this.gameController.Signal(GameSignal.SniperTrap, (TRIGGER << 16) | this.netID);
	}

	public override void OnAreaTriggerExit(GameObject other)
	{
		var thief = other.GetComponent<Thief>();
		// A tiptoeing thief who leaves is dropped quietly; the scripted exit hook is not called
		// for them.
		if (thief != null && this.tiptoeThieves.Contains(thief))
		{
			this.tiptoeThieves.Remove(thief);
			return;
		}

		if (null != this.scripted) this.scripted.OnAreaTriggerExit(other);
	}

	protected void Update()
	{
		base.Update();

		// TRAP ARMING
		if (this.areaTrigger != null && !this.areaTrigger.collider.enabled)
		{
			// while disabled, if the arming delay has elapsed or had a zero/negative value, then re-enable it
			if ((this.delayTimer -= Time.deltaTime) <= 0f) this.areaTrigger.collider.enabled = true;
		}

		// TRAP LIFETIME
		if (this.triggered)
		{
			// Once the lifetime runs out, every later frame removes the marker, hides the radius
			// effect and returns early, so deferred thieves are no longer checked.
			if ((this.lifeTime -= Time.deltaTime) <= 0f)
			{
                if (null != this.trapMarker && this.gameController != null)
                {
					ObjectPoolAux.DestroyPooled(gameController, this.trapMarker);
					this.trapMarker = null;
				}
                if (null != this.radiusFX) this.radiusFX.SetActive(false);
                return;
            }
		}

		//Check tiptoe thieves
		for (int i = 0; i < this.tiptoeThieves.Count;)
		{
			var thief = this.tiptoeThieves[i];
			//Get the dot to determine if thief is walking towards trap
			var dot = Vector3.Dot((this.transform.position - thief.position).normalized, thief.transform.forward);
            // Thieves that are not inGame stay in the list and are checked again next frame.
            if (thief.inGame)
			{
				//Trap on and one of following two conditions -> Trigger
				//1. Thief stopped
				//2. Thief is walking towards trap
				if (thief.speed <= (Fixed16)0.01f || dot > 0f)
				{
					TriggerEnter(thief.gameObject);
					this.tiptoeThieves.Remove( thief );
					continue;
				}
			}
			i++;
		}
	}

	// SIGNALLING
	public void OnSignal(int data)
	{
		// Only the low byte selects the action, so data carrying other bits above it still
		// matches.
		if ((data & 0xFF) == TRIGGER)
		{
			// now actually trigger it (may have been trigged remotely...)
			this.TriggerTrap(null);

			// spawn some triggered fx
			if (null != this.triggerFXPrefab)
			{
				ObjectPoolAux.InstantiatePooled(
					this.gameController,
					this.triggerFXPrefab,
					this.transform.position,
					Quaternion.identity,
					3f
				);
			}
		}
		else if ((data & 0xFF) == DEFUSE)
		{
			// destroy this object because it got defused
			ObjectPoolAux.DestroyPooled(this.gameController, this.gameObject);

			// spawn some defused fx
			if (null != this.defuseFXPrefab)
			{
				ObjectPoolAux.InstantiatePooled(
					this.gameController,
					this.defuseFXPrefab,
					this.transform.position,
					Quaternion.identity,
					3f
				);
			}
		}
		else if ((data & 0xFF) == REMOVE)
		{
			// destroy this object because it got removed
			ObjectPoolAux.DestroyPooled(this.gameController, this.gameObject);

			// spawn some removed fx
			if (null != this.removeFXPrefab)
			{
				ObjectPoolAux.InstantiatePooled(
					this.gameController,
					this.removeFXPrefab,
					this.transform.position,
					Quaternion.identity,
					3f
				);
			}
		}
	}

	// FUNCTIONS
	internal void Highlight(bool hilight)
	{
		if (hilight)
		{
			// An alert icon is added only when neither the defuse nor the avoid icon is showing,
			// so those take precedence; the outline is applied either way.
			if (!this.ShowingDefuse() && !this.ShowingAvoid())
			{
                this.ShowAlert(true);
			}

			SetOutline(_outlineColour, _outlineThickness);
        }
		else
		{
            this.ShowAlert(false);
			SetOutline(Color.black, 0);
        }
	}

	//Call to highlight/not highlight all sniper traps in scene
	public static void ShowTraps( bool show )
	{
		// When show is true, only traps that are neither triggered nor defused get highlighted;
		// every other trap is unhighlighted.
		var traps = SignalGrid.List<SniperTrap>();
		for ( var i = 0; i < traps.Count; i++)
		{
			var trap = traps[ i ];
			trap.Highlight( show && trap.isActive );
		}
	}

	public void ShowAlert( bool show )
	{
		// The three Show methods share one marker. Showing one icon hides the other two, and a new
		// marker is taken from the pool only when none exists yet.
		if (show)
		{
			this.ShowDefuse(false);
			this.ShowAvoid(false);
			if (this.trapMarker == null)
			{
				this.trapMarker = ObjectPoolAux.InstantiatePooled(this.gameController, GameController.assets.trapMarkerPrefab, this.transform.position, Quaternion.identity);
				this.defuseMarker = this.trapMarker.GetComponent<DefuseTrapMarker>();
			}

			this.defuseMarker.trapAlertIcon.SetActive(true);
			this.defuseMarker.icon = this.defuseMarker.trapAlertIcon;
			// The back-reference is set again on every show, since the marker may have come from
			// the pool.
			this.defuseMarker.sniperTrap = this;
		}
		else if (this.trapMarker != null)
		{
			this.defuseMarker.trapAlertIcon.SetActive(false);

			if (this.defuseMarker.icon == this.defuseMarker.trapAlertIcon) this.defuseMarker.icon = null;
		}
	}

	public bool ShowingAlert()
	{
		// False when there is no marker, so this never touches a defuseMarker that was never set.
		return this.trapMarker != null && this.defuseMarker.trapAlertIcon.activeSelf;
	}

	public void ShowDefuse( bool show )
	{
		// Follows the same pattern as ShowAlert, using the defuse icon.
		if (show)
		{
			this.ShowAlert(false);
			this.ShowAvoid(false);
			if (this.trapMarker == null)
			{
				this.trapMarker = ObjectPoolAux.InstantiatePooled(this.gameController, GameController.assets.trapMarkerPrefab, this.transform.position, Quaternion.identity);
				this.defuseMarker = this.trapMarker.GetComponent<DefuseTrapMarker>();
			}

			this.defuseMarker.trapDefuseIcon.SetActive(true);

			this.defuseMarker.icon = this.defuseMarker.trapDefuseIcon;
			this.defuseMarker.sniperTrap = this;
		}
		else if (this.trapMarker != null)
		{
			this.defuseMarker.trapDefuseIcon.SetActive(false);

			if (this.defuseMarker.icon == this.defuseMarker.trapDefuseIcon) this.defuseMarker.icon = null;
		}
	}

	public bool ShowingDefuse()
	{
		return this.trapMarker != null && this.defuseMarker.trapDefuseIcon.activeSelf;
	}

	public void ShowAvoid(bool show)
	{
		// Follows the same pattern as ShowAlert, using the avoid icon.
		if (show)
		{
			this.ShowDefuse(false);
			this.ShowAlert(false);
			if (this.trapMarker == null)
			{
				this.trapMarker = ObjectPoolAux.InstantiatePooled(this.gameController, GameController.assets.trapMarkerPrefab, this.transform.position, Quaternion.identity);
				this.defuseMarker = this.trapMarker.GetComponent<DefuseTrapMarker>();
			}

			this.defuseMarker.trapAvoidIcon.SetActive(true);
			this.defuseMarker.icon = this.defuseMarker.trapAvoidIcon;
			this.defuseMarker.sniperTrap = this;
		}
		else if (this.trapMarker != null)
		{
			this.defuseMarker.trapAvoidIcon.SetActive(false);

			if (this.defuseMarker.icon == this.defuseMarker.trapAvoidIcon) this.defuseMarker.icon = null;
		}
	}

	public bool ShowingAvoid()
	{
		return this.trapMarker != null && this.defuseMarker.trapAvoidIcon.activeSelf;
	}

	public void HideIcons()
	{
		// The marker object is kept, and only its icons are switched off.
		this.ShowAvoid(false);
		this.ShowAlert(false);
		this.ShowDefuse(false);
	}

	public void Defuse()
	{
		// set flag locally
		this.gameController.Signal(GameSignal.SniperTrap, (DEFUSE << 16) | this.netID);
		this._defused = true;
	}

	public void RemoveFromMap()
	{
		// Sends REMOVE only; the pooled destroy and removal effect happen in OnSignal.
		this.gameController.Signal(GameSignal.SniperTrap, (REMOVE << 16) | this.netID);
	}

	public bool isActive { get { return !this.triggered && !this.defused; } }

    [System.Serializable]
    struct TriggerDelay
    {
        public GameObject other;
        public float time;
    }

	void SetOutline(Color colour, float thickness)
	{
		_materialProperties.SetColor(_colourPropertyId, colour);
		_materialProperties.SetFloat(_widthPropertyId, thickness);
		// The same block is applied to every entry in renderables, and an empty array leaves
		// nothing to update.
		for (int i = 0, count = renderables.Length; i < count; i++)
		{
			MeshRenderer mr = renderables[i];
			mr.SetPropertyBlock(_materialProperties);
		}
	}

}
