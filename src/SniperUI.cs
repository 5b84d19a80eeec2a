using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sniper's match HUD: the scope view drawn on renderMesh, the rounds left in the clip, the
/// gadget buttons and fire button, callouts and target reticles over things in the scope, the
/// scope's render modes and the hand-over to the end of the round. It hands itself to the local
/// sniper once there is one.
/// </summary>
public class SniperUI : MonoBehaviour
{
	public enum CalloutType { Decoy, Sonar }

	public static SniperUI instance { get; private set; }

	[Tooltip("The mesh the scope view is drawn on")]
	public GameObject renderMesh;
	[Tooltip("The camera drawing the HUD over the scope view")]
	public Camera sniperUICam;
	[Tooltip("The renderer showing the scope view; its texture is what the game camera draws into")]
	public Renderer sniperScopeRender;
	public Material normalRender;
	public Material eightBitRender;
	public Material sixteenBitRender;
	[Tooltip("Callouts for things outside this radius stay on its edge")]
	public float clampedCalloutRadius = 300f;

	public GameObject scopedUI;
	public GameObject thermalOverlay;
	public GameObject[] ammoIcons;
	[Tooltip("One callout template per CalloutType, in the enum's order")]
	[SerializeField] internal FollowObject[] calloutTemplates;
	[SerializeField] internal TargetableUI targetTemplate;
	public Transform calloutRoot;
	public DALBEVEL.HUDOptions options;
	public Animator animator;
	public float eorDuration = 1f;

	internal FireBtn fireBtn;
	internal GadgetBtn[] gadgetButtons;

	internal bool showingScopedUI { get; private set; }

	/// <summary>
	/// The game waits while the options menu is open.
	/// </summary>
	internal bool isPaused { get { return options != null && options.gameObject.activeInHierarchy; } }

	private readonly Dictionary<GameObject, FollowObject> _callouts = new Dictionary<GameObject, FollowObject>();
	private readonly Dictionary<Targetable, TargetableUI> _targets = new Dictionary<Targetable, TargetableUI>();
	private float _shakeTimer;

	static readonly int kEORID = Animator.StringToHash("EOR");

	public GameController gameController { get { return GameController.instance; } }

	protected void Awake()
	{
		instance = this;
		fireBtn = gameObject.GetComponentInChildren<FireBtn>(true);
		gadgetButtons = gameObject.GetComponentsInChildren<GadgetBtn>(true);
	}

	protected void Start()
	{
		if (options != null)
		{
			options.Init(() => options.gameObject.SetActive(false), () => gameController.QuitGame());
			options.gameObject.SetActive(false);
		}
		if (scopedUI != null)
		{
			scopedUI.SetActive(false);
		}
		if (thermalOverlay != null)
		{
			thermalOverlay.SetActive(false);
		}
	}

	protected void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	protected void Update()
	{
		GameController gc = gameController;
		if (gc != null && gc.localSniper != null && gc.localSniper.sniperUI != this)
		{
			gc.localSniper.sniperUI = this;
			SetUpGadgets(gc.localSniper);
			InitializeAmmo(false);
		}

		if (_shakeTimer > 0f && (_shakeTimer -= Time.deltaTime) <= 0f)
		{
			SharedShake.amplitude = 0f;
		}
	}

	private void SetUpGadgets(SniperPlayer sniper)
	{
		if (sniper.gadgetWheel == null)
		{
			return;
		}
		for (int i = 0; i < gadgetButtons.Length && i < sniper.gadgetWheel.slots.Length; i++)
		{
			gadgetButtons[i].SetUpButton(sniper.gadgetWheel.slots[i], false, i, GameController.assets.gadgetSpriteBank);
		}
	}

	#region Firing and ammo

	/// <summary>
	/// Arms the selected ammo or trap gadget for this shot, then fires.
	/// </summary>
	public void OnFire(ref ShootResult sr)
	{
		for (int i = 0; i < gadgetButtons.Length; i++)
		{
			gadgetButtons[i].OnFired();
		}
		gameController.localSniper.DoFire(ref sr);
	}

	/// <summary>
	/// Shows a full clip, or an empty one while reloading.
	/// </summary>
	public void InitializeAmmo(bool reloading)
	{
		SniperPlayer sniper = gameController.localSniper;
		int count = (reloading || sniper == null || sniper.rifle == null) ? 0 : sniper.ammoCount;
		if (ammoIcons == null)
		{
			return;
		}
		for (int i = 0; i < ammoIcons.Length; i++)
		{
			if (ammoIcons[i] != null)
			{
				ammoIcons[i].SetActive(i < count);
			}
		}
	}

	/// <summary>
	/// Shows the rounds left in the clip after shots were fired.
	/// </summary>
	public void UpdateAmmo(bool reloading, int shots)
	{
		InitializeAmmo(reloading);
	}

	public void ShowToggledGadget(GadgetData gadget)
	{
		if (fireBtn == null)
		{
			return;
		}
		DALBEVEL.SpriteBank bank = GameController.assets.gadgetSpriteBank;
		fireBtn.ShowGadgetIcon((gadget != null && bank != null) ? bank.FindSprite(gadget.icon) : null);
	}

	#endregion

	#region Scope

	public void ShowScopedUI(bool show)
	{
		showingScopedUI = show;
		if (scopedUI != null)
		{
			scopedUI.SetActive(show);
		}
	}

	/// <summary>
	/// The thermal scope shows every thief by its heat.
	/// </summary>
	public void ShowThermal(bool show)
	{
		if (thermalOverlay != null)
		{
			thermalOverlay.SetActive(show);
		}
		for (int i = 0; i < Thief.thieves.Count; i++)
		{
			Thief.thieves[i].ShowHeat(show);
		}
	}

	public void SwitchToNormalRender() { SwitchRender(normalRender); }

	public void SwitchToEightBitRender() { SwitchRender(eightBitRender); }

	public void SwitchToSixteenBitRender() { SwitchRender(sixteenBitRender); }

	/// <summary>
	/// Draws the scope view through another material, keeping the view's texture.
	/// </summary>
	private void SwitchRender(Material material)
	{
		if (sniperScopeRender == null || material == null)
		{
			return;
		}
		Texture view = sniperScopeRender.material.mainTexture;
		sniperScopeRender.material = material;
		sniperScopeRender.material.mainTexture = view;
	}

	public void Shake(float amplitude, float duration)
	{
		SharedShake.amplitude = amplitude;
		_shakeTimer = Mathf.Max(_shakeTimer, duration);
	}

	#endregion

	#region Callouts and targets

	/// <summary>
	/// A callout of the given type follows target around the scope, staying on its edge when the
	/// target is outside it.
	/// </summary>
	public void AddClampedCallout(GameObject target, CalloutType type)
	{
		if (target == null || _callouts.ContainsKey(target) || calloutTemplates == null || (int)type >= calloutTemplates.Length || calloutTemplates[(int)type] == null)
		{
			return;
		}
		FollowObject callout = (FollowObject)Instantiate(calloutTemplates[(int)type], calloutRoot, false);
		callout.sniperUI = true;
		callout.clamp = true;
		callout.toFollow = target;
		callout.gameObject.SetActive(true);
		_callouts[target] = callout;
	}

	public void RemoveClampedCallout(GameObject target)
	{
		FollowObject callout;
		if (target != null && _callouts.TryGetValue(target, out callout))
		{
			_callouts.Remove(target);
			if (callout != null)
			{
				Destroy(callout.gameObject);
			}
		}
	}

	/// <summary>
	/// A reticle locks onto the target in the scope.
	/// </summary>
	public void AddTargetDisplay(Targetable target)
	{
		if (target == null || _targets.ContainsKey(target) || targetTemplate == null)
		{
			return;
		}
		TargetableUI ui = (TargetableUI)Instantiate(targetTemplate, calloutRoot, false);
		FollowObject follow = ui.GetComponent<FollowObject>();
		if (follow != null)
		{
			follow.sniperUI = true;
			follow.toFollow = target.gameObject;
		}
		ui.gameObject.SetActive(true);
		ui.Reset();
		ui.looping = target.looping;
		ui.StartTargeting();
		_targets[target] = ui;
	}

	public void RemoveTargetDisplay(Targetable target)
	{
		TargetableUI ui;
		if (target != null && _targets.TryGetValue(target, out ui))
		{
			_targets.Remove(target);
			if (ui != null)
			{
				Destroy(ui.gameObject);
			}
		}
	}

	#endregion

	/// <summary>
	/// Plays the HUD out at the end of the round, then calls onDone.
	/// </summary>
	public void PerformEOR(Action onDone)
	{
		StartCoroutine(EOR(onDone));
	}

	private IEnumerator EOR(Action onDone)
	{
		ShowScopedUI(false);
		if (animator != null)
		{
			animator.SetTrigger(kEORID);
		}
		if (eorDuration > 0f)
		{
			yield return new WaitForSeconds(eorDuration);
		}
		if (onDone != null)
		{
			onDone();
		}
	}
}
