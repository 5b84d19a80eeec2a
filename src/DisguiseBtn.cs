/*
 * Drives the local thief's agent mode from pointer input on a UI button, in one of two modes. In
 * HoldStill mode, entering or pressing the button makes the thief stand still, and leaving it
 * makes the thief run. In ExitDisguise mode, a release that follows an enter or press removes the
 * disguise and makes the thief run. The _triggered flag marks a pointer action that began while
 * the button was activated, and TriggerButton acts on it at most once before clearing it.
 * Disabling the component or deactivating the button also fires a pending trigger.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DisguiseBtn : MonoBehaviour, IPointerEnterHandler, IPointerDownHandler, IPointerExitHandler, IPointerUpHandler
{
	public enum Mode
	{ 
		HoldStill, // default
		ExitDisguise,
	}

	// Inspector
	
	public Mode				_mode;
	public Image			_image;
	public Color			_activeColour = Color.white;
	public Color			_inactiveColour = Color.black;
	
	private GameController	_gameController;
	private bool			_triggered = false;
	private bool			_activated = false;
	
	protected void Start()
	{
		// The handlers use _gameController, which is set only here, so they depend on Start having
		// run before input arrives.
		_gameController = GameController.instance;
	}

	protected void OnDisable()
	{
		TriggerButton();
	}
	
	/// <summary>
	/// Activate the pointer. 
	/// </summary>
	public void Enable(bool active)
	{
		_activated = active;
		_image.color = active ? _activeColour : _inactiveColour;
		
		// Deactivating the button while a press is pending fires it at once, so a HoldStill thief
		// goes back to running instead of staying still.
		if(!active && _triggered)
		{
			TriggerButton();
		}
	}

	/// <summary>
	/// Triggers the button.
	/// </summary>
	private void TriggerButton()
	{
		if(_triggered)
		{
			switch(_mode)
			{
			case Mode.HoldStill:
				OnHoldStill(false);
				break;
			case Mode.ExitDisguise:
				OnRemoveDisguise();
				break;
			}
		}
		_triggered = false; // only broadcast once
	}
	
	public void OnPointerEnter(PointerEventData eventData)
	{
		if (_mode == Mode.HoldStill)
		{
			this.OnHoldStill(true);
		}

		// The trigger is armed only while the button is activated. An inactive HoldStill button
		// still makes the thief stand still, but nothing is left pending.
		this._triggered = this._activated;
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if(_mode == Mode.HoldStill)
		{
			OnHoldStill(false);
		}

		// Leaving the button cancels a pending ExitDisguise, so releasing elsewhere does not
		// remove the disguise.
		this._triggered = false;
	}

	public void OnPointerDown(PointerEventData eventData)
	{
		if(_mode == Mode.HoldStill)
		{
			OnHoldStill(true);
		}

		this._triggered = this._activated;
	}

	public void OnPointerUp(PointerEventData eventData)
	{
		// Only ExitDisguise acts on release. HoldStill ends through pointer exit, disabling or
		// deactivation.
		if(_mode == Mode.ExitDisguise)
		{
			TriggerButton();
		}
	}

	/// <summary>
	/// Called when [remove disguise].
	/// </summary>
	private void OnRemoveDisguise()
	{
		ThiefPlayer t = this._gameController.localThief;
		t.ExitDisguise();
		t.SetAgentMode(AgentMode.Run);
	}

	/// <summary>
	/// Called when [hold still].
	/// </summary>
	/// <param name="hold">
	/// If set to <c>true</c> hold.
	/// </param>
	private void OnHoldStill(bool hold)
	{
		this._gameController.localThief.SetAgentMode(hold ? AgentMode.Still : AgentMode.Run);
	}
}
