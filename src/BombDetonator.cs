/*
 * Keeps the set of bomb charges stuck to one thief in step on every client through Photon RPCs. On
 * the script authority, a trap trigger sends rpcOnBombTrapTrigger to all clients. The handler
 * either raises the multiplier of an existing charge or adds a new charge. The first new charge
 * spawns the attachment and seeds the timers; later ones are merged in by taking minimums. Defuse
 * start and end are sent only by the owning client through SetDefuseState, and a successful defuse
 * calls ClearCharges.
 */
using Brameren;
using System;
using System.Collections.Generic;
using UnityEngine;
using Debug = Brameren.Debug;

//Actually handles the ticking and beeping of the bomb. Is completely driven through RPCs.
public class BombDetonator : GameAgent
{
	public Thief					thief					= null;
	public Transform				target					= null;
	public Transform				explosionTarget			= null;
	public GameObject				defuseFXPrefab			= null;

	/// <summary>
	/// Added, without rotation, to the target's world position when the attachment is spawned.
	/// </summary>
	public static readonly Vector3	BombOffset				= new Vector3(-0.016f, 0.261f, 0.061f);

	/// <summary>
	/// One entry per distinct BombDef; repeated triggers of the same def raise multiplier instead
	/// of adding entries.
	/// </summary>
	[Serializable]
	public struct ChargeData
	{
		public Constants.BombDef	def;
		public int					areaEffectHash;
		public byte					multiplier;
	}

	/// <summary>
	/// Ratio of remaining to total time, e.g. 5 of 20 seconds gives 0.25.
	/// </summary>
	internal float fractionalTimeLeft
	{
		get { return timeLeft / lifeTime; }
	}

	internal BombAttachment			attached;

	internal Thief					defuser;
	internal AudioSource			countdownSource;
	/// <summary>
	/// -1 means the countdown is reset; both Awake and ClearCharges restore it.
	/// </summary>
	internal int					countdownIndex;

	internal List<ChargeData>		charges;
	internal int					chargeIndex;
	/// <summary>
	/// Counts every trigger, duplicates included, so it can exceed charges.Count.
	/// </summary>
	internal int					totalMultiplicity;
	/// <summary>
	/// Zero means nobody is defusing, which is what isDefusing checks.
	/// </summary>
	internal int					defuserID;
	internal int					defusedID;

	//data for the combined charges
	internal bool					detectMotion;
	internal float					disarmRange;
	internal float					disarmTime;
	internal float					timeLeft;
	internal float					lifeTime;

	/// <summary>
	/// Recomputed only when a new distinct charge is added.
	/// </summary>
	internal float					sqrDisarmRange;	//runtime computed from disarmRange

	internal float					blinkTime;
	internal float					explosionTime;

	protected void Awake()
	{
		charges			= new List<ChargeData>(4);

		countdownIndex	= -1;
	}
		
	//CAUTION this is called from the bomb trap whenever local player walks into it
	//If multiple adjancent traps overlap e.g. are placed on top of each other to avoid triggering follow up traps,
	//then we need to send an RPC
	public void OnBombTrapTrigger(GameObject o)
	{
		if(!gameController.isScriptAuthority)
		{
			Debug.LogErrorf("SetDefuseState: send attempted from non-authoritative client");
		}
		else
		{
			if(thief.inGame)
			{
				//only send of if we still can walk
				TimeBombTrap trap = o.GetComponent<TimeBombTrap>();
				// Sent to all clients, so the sender applies the charge through the same handler
				// as everyone else.
				photonView.RPC("rpcOnBombTrapTrigger", PhotonTargets.All, trap.bombHash, trap.areaEffectHash);
			}
		}
	}

	[PunRPC]
	protected void rpcOnBombTrapTrigger(int bombHash, int areaEffectHash)
	{
		Constants.BombDef bombDef		= Constants.bombs[bombHash];
		int				  chargeIdx		= -1;
		int				  numCharges	= charges.Count;
		// Linear search for the first charge with an equal def.
		for(int i=0; i<numCharges; i++)
		{
			if(charges[i].def == bombDef)
			{
				chargeIdx = i;
				break;
			}
		}
		if(chargeIdx >= 0)
		{
			ChargeData data		= charges[chargeIdx];
			// Clamping before the byte cast stops wraparound: 255 + 1 = 256 becomes 255, not 0.
			data.multiplier		= (byte)Mathf.Min(data.multiplier+1, 255);
			charges[chargeIdx]	= data;
		}
		else
		{
			ChargeData newCharge	= new ChargeData();
			newCharge.def			= bombDef;
			newCharge.areaEffectHash= areaEffectHash;
			newCharge.multiplier	= 1;
			charges.Add(newCharge);

			// Only the first distinct charge spawns the attachment and sets the base timing
			// values.
			if(charges.Count == 1)
			{
				//init simulation data with first charge, subsequents ones will be combined
				GameObject obj		= InstantiateAttachment(gameController.GetCachedAsset(bombDef.prefabName), target, target.position + BombOffset, target.rotation, true);
				this.attached		= obj.GetComponent<BombAttachment>();
				this.detectMotion	= bombDef.detectMotion;
				this.disarmRange	= bombDef.disarmRange;
				this.disarmTime		= bombDef.disarmTime;
				this.timeLeft		= bombDef.lifeTime;
				this.lifeTime		= bombDef.lifeTime;
			}
			else
			{
				//combine data...
				this.detectMotion	&=	bombDef.detectMotion;
				this.disarmRange	 =	Mathf.Min(this.disarmRange, bombDef.disarmRange);
				this.disarmTime		 =	Mathf.Min(this.disarmTime,  bombDef.disarmTime);
				this.timeLeft		 =	Mathf.Min(this.timeLeft,	bombDef.lifeTime);
				this.lifeTime		 =	Mathf.Min(this.lifeTime,	bombDef.lifeTime);
			}

			sqrDisarmRange = disarmRange * disarmRange;
		}
		
		// Incremented for both new and repeated charges.
		this.totalMultiplicity++;
	}

	[PunRPC]
	protected void rpcSetDefuseState(int pawnID1, int pawnID2, byte state)
	{
		// -1 when there is no local thief, so isMe is false.
		int		localPawndID	= gameController.localThief != null? gameController.localThief.thief.pawnID:-1;
		bool	isMe			= localPawndID == pawnID1;

		// Bit 0x1 marks a start and bit 0x2 a success; if both are set, only the start branch
		// runs.
		if((state & 0x1) != 0)//defuse start
		{
			defuser		= Thief.FindWithPawnID(pawnID1);
			defuserID	= pawnID1;
			defusedID	= pawnID2;
		}
		else
		{
			if((state & 0x2) != 0)//defuse success
			{
				// Only the defusing client counts the defuse and spawns the effect, but every
				// client clears the charges.
				if(isMe)
				{
					GamePlayer player = GamePlayer.FindPlayerWithPawnID(pawnID1);
					player.bombsDefused++;

					if(defuseFXPrefab != null)
					{
						gameController.InstantiatePooled(defuseFXPrefab, attached.transform.position, Quaternion.identity, 3);
					}
				}
				ClearCharges();
			}

			// Runs on both a cancel and a success, after the charges are cleared.
			defuser		= null;
			defuserID	= 0;
			defusedID	= 0;
		}
	}

	private void SetDefuseState(int pawnID1, int pawnID2, bool defusing, bool success)
	{
		if(!photonView.isMine)
		{
			Debug.LogErrorf("SetDefuseState: send attempted from non-owning client");
		}
		else
		{
			// Packs the flags into a byte, e.g. defusing false and success true gives 0x2.
			byte stateMask	= (byte)((defusing?0x1:0x0) | (success?0x2:0x0));
			photonView.RPC("rpcSetDefuseState", PhotonTargets.All, pawnID1, pawnID2, stateMask);
		}
	}

	internal bool isArmed
	{
		get { return charges.Count > 0; }
	}

	internal bool isDefusing
	{
		get { return isArmed && defuserID != 0; }
	}


	public void Show(bool show)
	{
		if(attached != null)
		{
			attached.gameObject.SetActive(show);
		}
	}

	/// <summary>
	/// Resets the attachment, the audio and the charge counters, but leaves the merged timing
	/// values and the defuser fields as they are.
	/// </summary>
	public void ClearCharges()
	{
		if(attached != null)
		{
			DestroyAttachment(attached.gameObject);
			attached = null;
		}
		if(countdownSource != null)
		{
			countdownSource.Stop();
		}
		countdownSource		= null;
		countdownIndex		= -1;
		charges.Clear();
		chargeIndex			= 0;
		totalMultiplicity	= 0;
	}
}
