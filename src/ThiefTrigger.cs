using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fires its actions for thieves within the radius, then ignores each such thief for triggerPause
/// seconds.
/// </summary>
public class ThiefTrigger : MonoBehaviour, GameTriggerThief
{
	/// <summary>
	/// The game actions
	/// </summary>
	public GameAction[] triggerActions;
	
	/// <summary>
	/// The radius of the trigger
	/// </summary>
	public float triggerRadius = 1.0f;
	
	/// <summary>
	/// The pause of the trigger
	/// </summary>
	public float triggerPause = 5.0f;

	/// <summary>
	/// Gets the paused list.
	/// </summary>
	/// <value>
	/// The paused.
	/// </value>
	public List<GameTriggerPauseThief> paused { get; protected set; }
	
	/// <summary>
	/// The Awake() method.
	/// </summary>
	protected void Awake()
	{
		paused = new List<GameTriggerPauseThief>();
	}
	
	/// <summary>
	/// The Update() method
	/// </summary>
	protected void Update()
	{
		// The radius is passed squared so distance checks can skip a square root: radius 2 gives
		// 4.
		GameTriggerThiefAux.Update(this, Thief.thieves, transform.position, triggerRadius * triggerRadius, triggerPause, triggerActions);
	}
}
