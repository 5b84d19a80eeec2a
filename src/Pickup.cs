/*
 * Pickup reads its net id, kind and dropper from packed agent parameters when enabled, then joins
 * the signal grid. It turns a thief entering or leaving its trigger into packed pickup signals
 * sent through the game controller. Incoming signals either arm or disarm the local player's
 * marker, or collect the pickup. Collecting hands money or the football from the dropper to the
 * thief, spawns an effect and returns the object to the pool.
 */
using UnityEngine;
using Brameren;
using Debug = Brameren.Debug;

[SelectionBase]
public class Pickup : GameAgent, Signals
{
	public PickupTriggerMarker marker;
	public GameObject pickupFxPrefab;

	internal PickupType type;
	internal Thief dropper;

	public Pickup()
	{
	}

	/// <summary>
	/// Warms up the signal grid for this type once, before any instance is added in OnEnable.
	/// </summary>
	static Pickup()
	{
		SignalGrid.WarmUp<Pickup>();
	}

	public short netID { get; private set; }

	protected unsafe void OnEnable()
	{
		if (agentParam == null)
		{
			Debug.LogError("OnEnable: no agent param");
		}

		// Flag bits in the parameter block mark which values are present: 4 the net id, 64 the
		// pickup type and 8192 the link; a missing one is only logged.
		if (((*agentParam) & 4) == 0)
		{
			Debug.LogErrorf("OnEnable: no net id param");
		}

		if (((*agentParam) & 64) == 0)
		{
			Debug.LogErrorf("OnEnable: no pickup type param");
		}

		if (((*agentParam) & 8192) == 0)
		{
			Debug.LogErrorf("OnEnable: no link param");
		}

		// The net id is read as an int at byte offset 8 and truncated to short, and the type is
		// read as an int at offset 24.
		this.netID = (short)(*((int*)((byte*)agentParam + 8)));
		this.type = (PickupType)(*((int*)((byte*)agentParam + 24)));
		// Dropper is null when there is no link or the link is not a thief, and then money and
		// football pickups give nothing.
		this.dropper = agentLink as Thief;
		SignalGrid.Add(this);
	}

	protected void OnDisable()
	{
		SignalGrid.Remove(this);
	}

	/// <summary>
	/// Falls back to the thief behind a disguise gadget, so a disguised thief can still take the
	/// pickup; returns null if neither is found.
	/// </summary>
	protected Thief GetThiefRef(GameObject o)
	{
		Thief k = o.GetComponent<Thief>();

		if (k == null)
		{
			DisguiseGadget dg = o.GetComponent<DisguiseGadget>();
			if ((dg != null) && (dg.thief != null))
			{
				k = dg.thief;
			}
		}

		return k;
	}

	public override void OnAreaTriggerEnter(GameObject other)
	{
		Thief k = GetThiefRef(other);

		if (k != null)
		{
			// With a marker, entering only arms it; without one, touching the trigger collects at
			// once.
			if (marker != null)
			{
				Signal(PickupAction.Enter, k.gamePlayer.playerID);
			}
			else
			{
				Signal(PickupAction.Pickup, k.gamePlayer.playerID);
			}
		}
	}

	public override void OnAreaTriggerExit(GameObject other)
	{
		if (marker != null)
		{
			Thief k = GetThiefRef(other);
			if (k != null)
			{
				Signal(PickupAction.Exit, k.gamePlayer.playerID);
			}
		}
	}

	public void Signal(PickupAction action, int playerID)
	{
		// Packs the action into bits 22-23, the player id into bits 16-21 and the net id into the
		// low bits; for example action 1, player 5 and net id 7 give 0x450007.
		gameController.Signal(GameSignal.Pickup, (((((int)action) & 3) << 22) |
					             (((int)playerID & 63) << 16) |
					             (((int)netID))));
	}

	public void OnSignal(int data)
	{
		// The player id is taken from the low six bits of the data, and the action from bits 6-7.
		int playerID = (int)(data & 63) | (((int)(data & 32) << 26) >> 25);
		PickupAction action = (PickupAction)((data >> 6) & 3);

		GamePlayer p = GamePlayer.FindPlayerWithPlayerID(playerID);

		if (action == PickupAction.Pickup)
		{
			OnPickup(p);
		}
		else if (p.isYou)
		{
			marker.armed = action == PickupAction.Enter;
		}
	}

	protected void OnPickup(GamePlayer x)
	{
		Thief t1 = Thief.FindWithPawnID(x.pawnID);

		if (t1 != null)
		{
			switch (type)
			{
			case PickupType.Money:
				if (dropper != null)
				{
					dropper.GiveMoneyTo(t1);
				}
				break;
			case PickupType.Football:
				if (dropper != null)
				{
					dropper.GiveFootballTo(t1);
				}
				break;
			}

			if (pickupFxPrefab != null)
			{
				Transform k1 = t1.transform;
				// The effect is spawned from the pool at the thief's position and snapped to its
				// transform.
				GameObject fx = ObjectPoolAux.InstantiatePooled(gameController, pickupFxPrefab, k1.position, Quaternion.identity, 2.1f);
				fx.transform.SnapToParent(k1);
			}
		}

		// The pickup goes back to the pool even when no thief matches the player's pawn id.
		ObjectPoolAux.DestroyPooled(gameController, gameObject);
	}
}
