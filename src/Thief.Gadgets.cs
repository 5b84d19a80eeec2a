using UnityEngine;
using Brameren;

public partial class Thief
{
	/// <summary>
	/// Every client's part of a gadget switching on or off: the owner's controller has already
	/// done its own part. Gadgets that show up on the thief (disguises, burrows, and other
	/// non-networked gadget objects) are spawned here on each client with the activation's net ID
	/// and seed, so every copy agrees; parachutes and the EMP start their own sequences.
	/// </summary>
	[PunRPC]
	protected void rpcSetGadgetActive(int gadBits, short timeBits)
	{
		if (this == null) { return; }

		float time = (float)Fixed16.FromBits(timeBits);
		GadgetActivationData gad = GadgetActivationData.FromBits(gadBits);
		int seed = gad.GetSeed(gadBits);
		int index = gad.index;

		if (this.gadgetWheel == null || index >= this.gadgetWheel.slots.Length || this.gadgetWheel.slots[index] == null) { return; }

		GadgetSlot slot = this.gadgetWheel.slots[index];
		GadgetData data = slot.constData;

		if (gad.active)
		{
			// A transient gadget is over as soon as it fires, so it is never marked as running.
			if ((slot.mode & GadgetMode.Transient) == 0)
			{
				this.activeGadgets |= 1 << index;
			}

			ParachuteGadgetData pd = data as ParachuteGadgetData;
			EMPGadgetData emp = data as EMPGadgetData;
			if (pd != null)
			{
				this.parachuteIndex = index;
				this.parachuteOwnerNetID = gad.netID;
				this.parachuteOwnerSeed = seed;
				this.parachuteOwnerTime = time;
				this.StartCoroutine(this.DropParachutes(pd));
			}
			else if (emp != null)
			{
				this.empIndex = index;
				this.empTime = emp.effectDuration;
				this.empTimer = emp.effectDuration;
				this.empRadius = emp.radius;
				Transform hand = this.animator.GetBoneTransform(HumanBodyBones.RightHand);
				if (hand != null && GameController.assets.EMPDevicePrefab != null)
				{
					this.SpawnPropAndAttachTo(hand, GameController.assets.EMPDevicePrefab, 0.0f, emp.effectDuration);
				}
				this.empFx = this.ShowFx(EffectType.EMP);
			}
			else
			{
				if (data is DisguiseGadgetData) { this.disguiseIndex = index; }
				else if (data is GroundhogGadgetData) { this.groundhogIndex = index; }

				GameObject asset = slot.asset as GameObject;
				if (asset != null && asset.GetComponent<PhotonView>() == null)
				{
					if (slot.cookie != null) { this.DestroyAttachment(slot.cookie); }

					slot.cookie = new AgentParams()
						.Set(GameAgent.kNetID, gad.netID)
						.Set(GameAgent.kSeed, seed)
						.Set(GameAgent.kDuration, ((Fixed16)slot.duration).bits)
						.Set(GameAgent.kAreaEffectHash, data.areaEffectHash)
						.Set(GameAgent.kBombHash, data.bombHash)
						.Set(GameAgent.kMultiplier, 1)
						.Set(GameAgent.kHealth, data.health)
						.Link(this)
						.Whence(this.transform.position, time)
						.InstantiatePooled(this.gameController, asset, this.transform.position, this.transform.rotation);

					// The burrowing effect travels with the thief.
					if (data is GroundhogGadgetData)
					{
						slot.cookie.transform.parent = this.transform;
					}
				}
			}
		}
		else
		{
			this.activeGadgets &= ~(1 << index);

			GameObject cookie = slot.cookie;
			slot.cookie = null;

			if (index == this.disguiseIndex)
			{
				this.disguiseIndex = -1;
				if (this.isLocal)
				{
					this.HideLowerBody(false);
					this.HideUpperBody(false);
				}
				DisguiseGadget dg = (cookie != null) ? cookie.GetComponent<DisguiseGadget>() : null;
				if (dg != null)
				{
					// The owner's signal makes every copy of the disguise burst.
					if (this.isLocal) { dg.Explode(); }
				}
				else if (cookie != null)
				{
					this.DestroyAttachment(cookie);
				}
			}
			else if (index == this.groundhogIndex)
			{
				// The burrowing effect sees the thief come up and removes itself.
				this.groundhogIndex = -1;
			}
			else if (cookie != null)
			{
				this.DestroyAttachment(cookie);
			}
		}
	}

	/// <summary>
	/// Drops one parachute at spot carrying the gadget's asset (a trap for thieves to pick up);
	/// uses two net IDs from netID, one for the load and one for the chute.
	/// </summary>
	internal void DropParachute(ParachuteGadgetData pd, ref short netID, int seed, float time, Vector3 spot)
	{
		AgentParams.DropChute(this, GameController.assets.parachutePrefab, pd, ref netID, seed, time, spot);
	}

	/// <summary>
	/// A dying thief drops the football for another thief to pick up.
	/// </summary>
	private void DropFootball(short cookie)
	{
		this.DropPickup(GameController.assets.droppedFootballPrefab, PickupType.Football, cookie);
	}

	/// <summary>
	/// A dying thief drops the bag of money for another thief to pick up.
	/// </summary>
	private void DropMoney(short cookie)
	{
		this.DropPickup(GameController.assets.droppedMoneyPrefab, PickupType.Money, cookie);
	}

	private void DropPickup(GameObject prefab, PickupType type, short netID)
	{
		if (prefab == null) { return; }
		Vector3 p = (this._bagBone != null) ? this._bagBone.position : this.transform.position;
		new AgentParams()
			.Set(GameAgent.kNetID, netID)
			.Set(GameAgent.kPickupType, (int)type)
			.Link(this)
			.InstantiatePooled(this.gameController, prefab, p, Quaternion.identity);
	}

	/// <summary>
	/// A diseased thief carries a trigger that passes the disease (the area effect named by hash)
	/// on to the thieves who come close; the carrier itself is its owner and is left out.
	/// </summary>
	private void CreateDisease(int hash)
	{
		GameObject prefab = GameController.assets.diseaseTriggerPrefab;
		if (prefab == null) { return; }
		this.disease = new AgentParams()
			.Set(GameAgent.kAreaEffectHash, hash)
			.Set(GameAgent.kMultiplier, 1)
			.Link(this)
			.InstantiatePooled(this.gameController, prefab, this.transform.position, this.transform.rotation);
		this.disease.transform.SnapToParent(this.transform);
	}
}
