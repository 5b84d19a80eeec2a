/*
 * Runs a trap that gives a gadget to the first undisguised thief inside its area and signals the
 * game to trigger it. OnEnable reads the net ID from the agent's parameter block and registers
 * with SignalGrid; OnDisable unregisters and clears both lists. Area events track which thieves
 * are inside, and the signalled list stops one visit from triggering twice. On the script
 * authority, once the area trigger's owner moves far enough away, the owner is cleared and a reset
 * is signalled.
 */
using UnityEngine;
using Brameren;
using Debug = Brameren.Debug;
using System.Collections.Generic;

public class ThiefTrap : GameAgent, Signals
{
	// signals
	public const int RESET					= 0;
	public const int TRIGGER				= 1;
	public const int REMOVE					= 2;
		
	// public
	public AreaTrigger areaTrigger;
	
	public short netID { get ; private set; }
	
	public string gadgetName;
	
	public GameObject triggerFXPrefab;
	public GameObject removeFXPrefab;
	
	// internal
	List<Thief> list = new List<Thief>(4);
	
	/// <summary>
	/// Thieves already triggered during their current stay in the area.
	/// </summary>
	List<Thief> signalled = new List<Thief>(4);
	
	// methods
	
	protected unsafe void OnEnable()
	{
		if(agentParam == null)
		{
			Debug.LogError("OnEnable: no agent param");
		}
		
		// As the log messages state, flag 4 marks the net id entry and flag 8192 marks the link
		// entry.
		if((*agentParam & 4) == 0)
		{
			Debug.LogErrorf("OnEnable: no net id type param");
		}
		
		if((*agentParam & 8192) == 0)
		{
			Debug.LogErrorf("OnEnable: no link param");
		}
		
		// Reads the int eight bytes into the block and truncates it to a short.
		netID = (short)*(int*)((byte*)agentParam + 8);
		
		if(areaTrigger != null && agentLink != null)
		{
			// The linked agent, cast to Thief, becomes the area trigger's owner, which Update
			// never triggers on.
			areaTrigger.owner = (Thief)agentLink;
		}
		
		SignalGrid.Add<ThiefTrap>(this);
	}
	
	protected void OnDisable()
	{
		SignalGrid.Remove<ThiefTrap>(this);
		
		list.Clear();
		
		signalled.Clear();
	}
	
	protected void Update()
	{
		// Null when there is no area trigger. Otherwise it is the thief that Update skips and
		// watches for the reset check.
		Thief thieffoot = null == areaTrigger ? null : areaTrigger.owner as Thief;
		
		// for each thief in the list
		
		for(int i = 0, n = list.Count; i < n; i++)
		{
			Thief thief = list[i];
			
			// if: 

			// (a) there is no area trigger, or

			// (i) this is not the thief on the foot pad, and
			// (ii) we haven't signalled them yet

			if((areaTrigger == null) || (thieffoot != thief) && !signalled.Contains(thief))
			{
				// not disguised

				if(thief.disguiseIndex < 0)
				{
					// Gives the thief one of the trap's gadgets, then sends TRIGGER shifted left
					// 16 bits (65536) combined with netID.
					thief.AddAdditionalGadget(gadgetName, 1, true);

					// trigger the trap
					gameController.Signal(GameSignal.ThiefTrap, 65536 | netID);

					// groovy, don't do it again.

                    signalled.Add(thief);

					// At most one thief is handled per frame; the others are checked on later
					// frames.
					break;
				}
			}
		}
		
		// check to reset: if the trap has a thief, and on the authority, and we did some moving!
		if(gameController.isScriptAuthority && null != thieffoot && 0 < thieffoot.animator.GetFloat(Thief.kSpeedID))
		{
			NavMeshAgent agent	= thieffoot.controller.agent;
			// Compares squared distances: 4r² is (2r)², so with a radius of 0.5 the owner must be
			// more than 1 unit away.
			float dist			= 4f * agent.radius * agent.radius;
			Vector3 diff		= thieffoot.transform.position - transform.position;
			if(dist < diff.sqrMagnitude)
			{
				// With the owner cleared, thieffoot becomes null, so that thief can be triggered
				// on later frames.
				areaTrigger.owner = null;
				// signal it to reset
				gameController.Signal(GameSignal.ThiefTrap, netID);
			}
		}
	}
	
	// AreaTrigger
	
	public override void OnAreaTriggerEnter(GameObject other)
	{
		Thief thief = other.GetComponent<Thief>();
		if(null == thief)
		{
			// A disguised thief is found through its DisguiseGadget and still added, though Update
			// triggers only when disguiseIndex is negative.
			DisguiseGadget dguide = other.GetComponent<DisguiseGadget>();
			if(null != dguide)
			{
				thief = dguide.thief;
			}
		}
		if(null != thief && !list.Contains(thief))
		{
			list.Add(thief);
		}
	}
		
	public override void OnAreaTriggerExit(GameObject other)
	{
		Thief thief = other.GetComponent<Thief>();
		if(null == thief)
		{
			DisguiseGadget dguide = other.GetComponent<DisguiseGadget>();
			if(null != dguide)
			{
				thief = dguide.thief;
			}
		}
		if(null != thief)
		{
			list.Remove(thief);
			// Clearing the signalled mark lets a thief that re-enters trigger the trap again.
			signalled.Remove(thief);
		}
	}
	
	// Signals

	public void OnSignal(int data)
	{
		// Only the low eight bits select the command.
		switch(data & 255)
		{
		case RESET:
			{
				if(null != areaTrigger)
				{
					areaTrigger.owner = null;
				}
			}
			break;
		case TRIGGER:
			{
				// recycle
				ObjectPoolAux.DestroyPooled(gameController, gameObject);
				
				if(null != triggerFXPrefab)
				{
					ObjectPoolAux.InstantiatePooled(gameController, triggerFXPrefab, transform.position, Quaternion.identity, 3.0f);
				}
			}
			break;
		case REMOVE:
			{
				// recycle
				ObjectPoolAux.DestroyPooled(gameController, gameObject);
				
				if(null != removeFXPrefab)
				{
					ObjectPoolAux.InstantiatePooled(gameController, removeFXPrefab, transform.position, Quaternion.identity, 3.0f);
				}
			}
			break;
		}
	}

	public void RemoveFromMap()
	{
		// Sends REMOVE shifted left 16 bits (131072) combined with netID.
		gameController.Signal(GameSignal.ThiefTrap, 131072 | netID);
	}
}
