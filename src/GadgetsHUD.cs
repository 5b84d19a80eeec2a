/*
 * GadgetBtn drives one gadget slot: SetUpButton binds a GadgetSlot, and Update recomputes each
 * frame whether the slot is disabled or busy and animates its count and cooldown. A press either
 * fires a one-shot gadget through UseGadget or toggles an Ammo or Trap gadget into a selected
 * state, which OnFired consumes when the sniper shoots. Buttons in selfToggleGroup are deselected
 * when another is selected. GadgetsToggleBtn expands a gadget panel while pressed and uses a
 * queued GadgetBtn on release. Both classes act through the GameController instance's localSniper
 * or localThief.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;

internal class GadgetBtn : MonoBehaviour, IPointerDownHandler, IPointerUpHandler 
{
    public Text                 count               = null;
    public Image                image               = null;
    public GameObject           counterBG           = null;
    public Image                cooldown            = null;
    public GameObject           activeText          = null;
    public GameObject			lockedIcon			= null;
    public Text					requiredLevel		= null;
    /// <summary>
    /// Stays -1 until a gadget is bound; it is passed to the sniper or thief to identify this slot.
    /// </summary>
    public int                  gadgetIndex         = -1;
    public GadgetBtn[]          selfToggleGroup     = null;
    public Animator             mainAnimator        = null;
	public Image				qualityBadge		= null;
	public Sprite				goldQuality			= null;
	public Sprite				silverQuality		= null;
	public Sprite				bronzeQuality		= null;
    public UISpotEffectOnCue    selectedSpot        = null;
    /// <summary>
    /// Cue name passed to selectedSpot when the button is first pressed.
    /// </summary>
    public string               selectedCue         = null;

    /// <summary>
    /// True for Ammo and Trap gadgets, which are armed by a press and used on the next shot instead
    /// of firing at once.
    /// </summary>
    private bool                selfToggle          = false;
    private bool                disabled            = false;
    private bool                busy                = false;
    private bool				locked				= false;
    private bool				selected			= false;
    /// <summary>
    /// Lets Update rewrite the count text only when numRemaining changes.
    /// </summary>
    private int					oldCount			= 0;
	private GameController      _gameController     = null;

    public GadgetSlot gadget {
        get;
        set;
    }


    /// <summary>
    /// Methods that use _gameController depend on Start having cached the instance.
    /// </summary>
    protected void Start()
    {
		_gameController = GameController.instance;
    }

    /// <summary>
    /// Locked or null gadgets hide the icon, cooldown and counter. The level label is always filled
    /// from sniperGadgetLevelLocks[index], so index must be within that array. gadget is only
    /// assigned when the slot is unlocked and non-null, so otherwise an earlier binding remains.
    /// </summary>
    public void SetUpButton(GadgetSlot g, bool l, int index, DALBEVEL.SpriteBank bank = null)
    {
        locked = l;
        image.gameObject.SetActive( !locked && g != null);
        cooldown.gameObject.SetActive( !locked && g != null);
        counterBG.SetActive( !locked && g != null);
		lockedIcon.SetActive( locked );
		requiredLevel.text = string.Format(TextBible.instance.GetText("general_text", "LEVEL_SHORTEST"),Constants.GameGlobals.sniperGadgetLevelLocks[index]);
	
		Sprite goldQualityhand = null;
		if (g!=null)
		{
			Constants.Commodity c = Constants.FetchCommodity(g.productID);
			if (c != null)
			{
				switch(c.quality)
				{
					case Constants.CommodityQuality.Gold: goldQualityhand = goldQuality; break;
					case Constants.CommodityQuality.Silver: goldQualityhand = silverQuality;  break;
					case Constants.CommodityQuality.Bronze: goldQualityhand = bronzeQuality;  break;
				}
			}
		}

		// With no commodity or an unmatched quality the sprite is null, and the badge is hidden.
		qualityBadge.sprite=goldQualityhand;

		qualityBadge.enabled=(goldQualityhand!=null);
		
        if(!locked && g != null)
        {
            gadget = g;
            gadgetIndex = index;
            selfToggle = gadget.type == GadgetType.Ammo || gadget.type == GadgetType.Trap;
            if(bank != null)    image.sprite = bank.FindSprite(g.constData.icon);
        }
    }

    /// <summary>
    /// The cooldown ring starts hidden on every enable, and a locked or empty slot goes straight to
    /// the Disabled animation.
    /// </summary>
    void OnEnable()
    {
        // make sure to disable the circle
        cooldown.enabled = false;
        if(gadget != null)   count.text = gadget.numRemaining.ToString();
        if(locked || gadget == null)    mainAnimator.SetTrigger("Disabled");
    }

    /// <summary>
    /// Ignored when there is no gadget, the slot is locked or it is busy. A self-toggle gadget is
    /// handled only when not disabled and its cooldown is zero: a second press on the selected
    /// button deselects it, and a first press clears the group and arms this one.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        if(gadget == null || locked || busy)    return;
        if (!selected && !disabled)
        {
            selectedSpot.CueWithName(selectedCue);
            mainAnimator.SetTrigger("Pressed");
        }
        
        if (!selfToggle)
        {
            UseGadget();
        }
        else
        {
            if (!disabled && gadget.coolDownPCT <= 0.0f)
            {
                if (selected)
                {
                    DisableSelfToggle(false);
                }
                else
                {
                    if (!gadget.canActivate)
                        return;
                    else
                    {
                        for (var i=0; i<selfToggleGroup.Length; i++)
                            selfToggleGroup[i].DisableSelfToggle(false);
                        if(gadget.type == GadgetType.Trap)
                        {
                            // A trap shows a placement preview; its radius comes from the area
                            // effect definition, or from the asset's trap trigger collider when
                            // the hash has no entry.
                            _gameController.localSniper.trapPlacementObject = GameObject.Instantiate(((TrapGadgetData)gadget.constData).trapPlacementObject) as GameObject;
                            _gameController.localSniper.trapPlacementObject.SetActive(true);
                            Constants.AreaEffectDef effect;
                            Constants.areaEffects.TryGetValue(gadget.constData.areaEffectHash, out effect);
                            if(effect == null)
                                _gameController.localSniper.trapPlacementRadius = ((GameObject)gadget.asset).GetComponent<SniperTrap>().areaTrigger.collider.radius;
                            else
                                _gameController.localSniper.trapPlacementRadius = effect.triggerRadius;
                            _gameController.localSniper.sniperUI.ShowToggledGadget(gadget.constData);
                            if (Tutorial.TutorialManager.instance != null)
                                Tutorial.TutorialManager.instance.OnTutorialEvent(Tutorial.TutorialEvent.USED_GADGET);
                        }
                        else if(gadget.type == GadgetType.Ammo)
                        {
                            _gameController.localSniper.sniperUI.ShowToggledGadget(gadget.constData);
                            if (Tutorial.TutorialManager.instance != null)
                                Tutorial.TutorialManager.instance.OnTutorialEvent(Tutorial.TutorialEvent.USED_GADGET);
                        }
                        
                        selected = true;

                    }
                } 
            }
        }
    }

    /// <summary>
    /// Returns to Normal only if the slot is unselected, has uses left and is not busy.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        if(gadget == null || locked)    return;
        if(!selected && gadget.numRemaining > 0 && !busy) mainAnimator.SetTrigger("Normal");
    }

    /// <summary>
    /// Destroys any trap preview and clears the toggled gadget display. justUsed true, passed from
    /// OnFired, skips the Normal animation, as does an empty slot.
    /// </summary>
    public void DisableSelfToggle(bool justUsed)
    {
        if(gadget == null)  return;
        if(gadget.type == GadgetType.Trap && _gameController.localSniper.trapPlacementObject != null)
        {
            _gameController.localSniper.trapPlacementObject.SetActive(false);
            Destroy(_gameController.localSniper.trapPlacementObject);
            _gameController.localSniper.trapPlacementObject = null;
        }
        _gameController.localSniper.sniperUI.ShowToggledGadget((GadgetData)null);
        selected = false;
        if(!justUsed && !busy && gadget.numRemaining != 0) mainAnimator.SetTrigger("Normal");
    }

    /// <summary>
    /// disabled means the gadget can neither activate nor is active, or it is active without the
    /// Timeboxed or Transient mode. busy adds a running cooldown, a gadget timer or the thief's
    /// prep timer.
    /// </summary>
    void Update()
    {
        if(gadget == null || locked)    return;
        disabled = (!gadget.canActivate && !gadget.isActive) || (gadget.isActive && ((gadget.mode & GadgetMode.Timeboxed) == 0) && ((gadget.mode & GadgetMode.Transient) == 0));
        bool workingAlready = busy;
        busy = disabled || (gadget.coolDownPCT > 0.0f) || (gadget.timer > 0.0f) || ((_gameController.localThief != null) && (_gameController.localThief.prepTimer > 0.0f));

        if (oldCount != gadget.numRemaining)
        {
            count.text = gadget.numRemaining.ToString();
            oldCount=gadget.numRemaining;
        }

        // show animation
        if (!selected && workingAlready != false && !busy)
            mainAnimator.SetTrigger("Normal");
        else if(gadget.numRemaining == 0)
            mainAnimator.SetTrigger("Disabled");

        // update cooldown rotating UI
        float cooldownPCT = gadget.coolDownPCT;
        // The ring shows the larger of the cooldown and the thief's prep progress. An active
        // timeboxed gadget overrides this with the share of time used, e.g. a duration of 10 and a
        // timer of 4 give 0.6.
        if(_gameController.localThief != null)
            cooldownPCT = Mathf.Max(cooldownPCT, _gameController.localThief.prepTimePCT);
        if(gadget.isActive && gadget.duration > 0.0f && (gadget.mode & GadgetMode.Timeboxed) != 0)
            cooldownPCT = 1.0f - ((gadget.timer) / gadget.duration);
        cooldownPCT = Mathf.Clamp01(cooldownPCT);
        if(cooldown.enabled != (cooldownPCT > 0.0f))
            cooldown.enabled = (!disabled && !cooldown.enabled); // Durations are showing up when gadgets are out of uses
        cooldown.fillAmount = cooldownPCT;
        activeText.SetActive((cooldown.enabled || busy) && gadget.isActive);
    }

    /// <summary>
    /// For a thief, an optional surprise (−1 means none) is chosen before prepping; for a sniper,
    /// the gadget is activated. disabled stays set until the next Update recomputes it, and
    /// non-toggle sniper gadgets other than scopes also fire a shot.
    /// </summary>
    public void UseGadget()
    {
        if (disabled || busy || gadget == null || gadget.isActive || gadget.coolDownPCT > 0) return;
        if (_gameController.localThief != null)
        {
            int surpriseIndex = gadget.SelectSurprise();
            if(surpriseIndex > -1)
                _gameController.localThief.thief.SelectSurprise(gadgetIndex, surpriseIndex);
            _gameController.localThief.PrepGadget(gadgetIndex, gadget.constData);
        }
        else if (_gameController.localSniper != null)
        {
            _gameController.localSniper.ActivateGadget(gadgetIndex);            
        }
        disabled = true;
        count.text = gadget.numRemaining.ToString();

        if(_gameController.localSniper != null && !selfToggle && gadget.type != GadgetType.Scope)       // early out gadgets don't shoot, like scopes
        {
            var result = new ShootResult();
            _gameController.localSniper.DoFire(ref result);                    // reactivate toggled gadgets after sending fire notice
        }
    }

    public void SetReady(bool r)
    {
        
    }

    public bool IsReady()
    {
        return true; 
    }

    /// <summary>
    /// An armed toggle gadget is activated when the shot happens and is then deselected without the
    /// Normal animation.
    /// </summary>
    public void OnFired()
    {
        if(selected)
        {
            _gameController.localSniper.ActivateGadget(gadgetIndex);
            DisableSelfToggle(true);
        }
    }
}

internal class GadgetsToggleBtn : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public Animator mainAnimator;

    /// <summary>
    /// Queued by UseGadget(GadgetBtn) and used on pointer release unless its gadget is already
    /// active, then cleared.
    /// </summary>
    private GadgetBtn activeGadget;
    private GameController gameController;
    private bool pressed;

    void Start()
    {
        if(gameController == null)
            gameController = GameController.instance;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        mainAnimator.SetBool("Expand", true);
        pressed = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if(activeGadget != null && !activeGadget.gadget.isActive)
        {
            activeGadget.UseGadget();
            activeGadget = null;
        }
        mainAnimator.SetBool("Expand", false);
        pressed = false;
    }

    public void UseGadget(GadgetBtn gadgetBtn)
    {
        activeGadget = gadgetBtn;
    }

    public void DontUseGadget(GadgetBtn gadgetBtn)
    {
        if(activeGadget == gadgetBtn)
            activeGadget = null;
    }

    /// <summary>
    /// Only while a local thief exists: the panel stays expanded whenever the thief can use gadgets
    /// and collapses otherwise.
    /// </summary>
    void Update()
    {
        if(gameController != null && gameController.localThief != null)
        {
            bool active = gameController.localThief.canUseGadgets;
            if(active)
            {
                mainAnimator.SetBool("Expand", true);
            }
            else if (!active || !pressed)
            {
                mainAnimator.SetBool("Expand", false);
            }
        }
    }

}
