using UnityEngine;
using Brameren;

/// <summary>
/// The parameter block that a spawned game agent reads while it wakes (GameAgent.agentParam,
/// agentLink and agentWhence): slot 0 holds one flag per filled slot, and the link and whence
/// flags say that agentLink and agentWhence are set. The block is only handed out for the length
/// of one spawn.
/// </summary>
public class AgentParams
{
	private readonly int[] _slots = new int[GameAgent.kParamCount];
	private GameAgent _link;
	private Vector4 _whence;

	public AgentParams Set(int slot, int value)
	{
		_slots[slot] = value;
		_slots[GameAgent.kMask] |= 1 << slot;
		return this;
	}

	public AgentParams Link(GameAgent link)
	{
		_link = link;
		_slots[GameAgent.kMask] |= 1 << GameAgent.kLink;
		return this;
	}

	/// <summary>
	/// A place and the game time it belongs to (w).
	/// </summary>
	public AgentParams Whence(Vector3 p, float time)
	{
		_whence = new Vector4(p.x, p.y, p.z, time);
		_slots[GameAgent.kMask] |= 1 << GameAgent.kWhence;
		return this;
	}

	public unsafe GameObject InstantiatePooled(ObjectPool pool, Object asset, Vector3 p, Quaternion r)
	{
		fixed (int* param = _slots)
		{
			GameAgent.SetAgentParam(param, _link, _whence);
			try
			{
				return pool.InstantiatePooled(asset, p, r);
			}
			finally
			{
				GameAgent.SetAgentParam(null, null, Vector4.zero);
			}
		}
	}

	/// <summary>
	/// Drops a parachute from the sky to spot carrying the parachute gadget's asset, linked to the
	/// owner when the owner is an effector (a thief); the load takes the first of two net IDs from netID and the chute the second.
	/// The fall starts at game time time, from the seed, so every client drops it alike.
	/// </summary>
	public static void DropChute(GameAgent owner, GameObject chutePrefab, ParachuteGadgetData pd, ref short netID, int seed, float time, Vector3 spot)
	{
		short loadID = netID;
		netID = GameController.NextNetID(netID);
		short chuteID = netID;
		netID = GameController.NextNetID(netID);

		GameObject asset = pd.asset as GameObject;
		if (asset == null || chutePrefab == null)
		{
			return;
		}

		GameController gc = owner.gameController;
		GameObject load = new AgentParams()
			.Set(GameAgent.kNetID, loadID)
			.Set(GameAgent.kSeed, seed)
			.Set(GameAgent.kDuration, ((Fixed16)pd.duration).bits)
			.Set(GameAgent.kAreaEffectHash, pd.areaEffectHash)
			.Set(GameAgent.kMultiplier, 1)
			.Link(owner as Effector)
			.InstantiatePooled(gc, asset, spot, Quaternion.identity);

		new AgentParams()
			.Set(GameAgent.kNetID, chuteID)
			.Set(GameAgent.kSeed, seed)
			.Set(GameAgent.kMultiplier, ((Fixed16)pd.fallSpeedMul).bits)
			.Link(load.GetComponent<GameAgent>())
			.Whence(spot, time)
			.InstantiatePooled(gc, chutePrefab, spot, Quaternion.identity);
	}
}
