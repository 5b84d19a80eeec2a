/*
 * Drives an airdropped gadget. On enable it rebuilds the drop from packed agent parameters and the
 * drop's start time, so a late enable resumes mid-fall, carrying the linked gadget at its end.
 * LateUpdate moves the chute in a straight line to the landing spot, clears traps under its
 * footprint near the ground and releases the gadget on landing. Being destructed sends a Chute
 * signal, and OnSignal runs Explode.
 */
using Brameren;
using UnityEngine;
using Debug = Brameren.Debug;

public class GadgetChute : Destructible, Signals
{
	private const float STABILIZER_DENOMINATOR = 0.05f;

	public const int EXPLODE = 0;

	public short netID { get; private set; }

	public float minFallSpeed = 1f;
	public float maxFallSpeed = 1f;
	public float raiseSpeed = 10f;
	public bool itsATrap;
	public GameObject end;
	public GameObject landPfxPfb;
	public ParticleSystem explodeParticles;
	public Renderer[] geo;
	public GameObject target;
	public GameObject trapTarget;
	GameObject buddyGadget;
	AreaTrigger buddyTrigger;
	SniperTrap _sniperTrapToRemove;
	ThiefTrap _thiefTrapToRemove;
	Vector3 dropSpot;
	Vector3 landingSpot;
	Quaternion toSniper;
	/// <summary>
	/// Straight-line length of the drop; fallTime and fallSpeed are measured in this distance, not
	/// in seconds.
	/// </summary>
	float fallDist;
	float fallTime;
	float fallSpeed;
	float bobTime;
	bool exploded;
	bool landed;
	bool destroyed;

	protected unsafe void OnEnable()
	{
		base.OnEnable();

		if (agentParam == null) Debug.LogError("OnEnable: no agent param");
		if (((*agentParam) & 4) == 0) Debug.LogErrorf("OnEnable: no net id param");
		if (((*agentParam) & 2) == 0) Debug.LogErrorf("OnEnable: no seed param");
		if (((*agentParam) & 8192) == 0) Debug.LogErrorf("OnEnable: no link param");
		if (((*agentParam) & 16384) == 0) Debug.LogErrorf("OnEnable: no whence param");
		if (((*agentParam) & 128) == 0) Debug.LogErrorf("OnEnable: no multiplier param");

		for (int i = 0; i < geo.Length; i++) {
			geo[i].enabled = true;
		}

		netID = (short)agentParam[2];
		
		int seed = agentParam[1];
		var whence = agentWhence;
		landingSpot = (Vector3)whence;
		float dropSpeedMultiplier = (float)Fixed16.FromBits((short)agentParam[7]);
		fallSpeed = PRandom.FloatRange(minFallSpeed, maxFallSpeed, ref seed) * dropSpeedMultiplier;
		bobTime = PRandom.ZeroToOne(ref seed) * Mathf.PI;
		// Game time elapsed since whence.w, times fallSpeed, gives the distance already fallen;
		// e.g. speed 2 and 3 s elapsed start 6 units below dropSpot.
		fallTime = fallSpeed * (gameController.gameTimer - whence.w);
		
		// The drop starts a seeded 25 to 35 units straight above the landing spot.
		Vector3 location = (Vector3)whence + Vector3.up*PRandom.FloatRange(25f, 35f, ref seed);
		dropSpot = location;
		location += Vector3.down * fallTime;
		transform.position = location;

		fallDist = Vector3.Distance(dropSpot, landingSpot);
		
		Vector3 flat = gameController.sniperSpawnPoint.position - location;
		flat.y = 0;
		// Yaw only, facing the sniper spawn; LateUpdate sways around this base rotation.
		toSniper = Quaternion.LookRotation(flat.normalized);

		buddyGadget = agentLink.gameObject;
		TransformAux.SnapToParent(buddyGadget.transform, end.transform);
		if (itsATrap) {
			// A trap rides down at zero scale and is restored to full scale on landing.
			buddyGadget.transform.localScale = Vector3.zero;
		}

		SniperTrap sniperTrap;
		if (itsATrap && (sniperTrap = buddyGadget.GetComponent<SniperTrap>()) != null) {
			buddyTrigger = sniperTrap.areaTrigger;
		} else {
			ThiefTrap thiefTrap;
			if ((thiefTrap = buddyGadget.GetComponent<ThiefTrap>()) != null) {
				buddyTrigger = thiefTrap.areaTrigger;
			}
		}

		buddyTrigger.owner = this;
		// The chute claims the trigger and keeps the gadget's collider off until landing.
		buddyGadget.GetComponent<Collider>().enabled = false;
		_sniperTrapToRemove = null;
		_thiefTrapToRemove = null;
		IdentifyTrapsToRemove();

		target.SetActive(!itsATrap);
		trapTarget.SetActive(itsATrap);

		GetComponent<Collider>().enabled = true;

		landed = false;
		exploded = false;
		destroyed = false;
		
		SignalGrid.Add(this);
	}

	protected void OnDisable()
	{
		SignalGrid.Remove(this);
	}

	private void Explode(bool shotDown)
	{
		// Later calls do nothing, so a repeated signal has no further effect.
		if (exploded) {
			return;
		}
		
		if (explodeParticles != null) {
			explodeParticles.gameObject.SetActive(true);
		}

		GetComponent<Collider>().enabled = false;

		if (shotDown && !itsATrap && gameController.localSniper != null) {
			gameController.localSniper.gamePlayer.chutesShotDown++;
		}

		if (buddyTrigger.owner == this) {
			buddyTrigger.owner = null;
		}

		gameController.DestroyPooled(buddyGadget);
		for (int i = 0; i < geo.Length; i++) {
			geo[i].enabled = false;
		}
		
		target.SetActive(false);
		trapTarget.SetActive(false);

		// destroyed is shared with LateUpdate so the chute goes back to the pool only once, here
		// 2.1 s later.
		if (!destroyed) {
			destroyed = true;
			gameController.DestroyPooled(gameObject, 2.1f);
		}

		exploded = true;
	}

	public override void OnDestruct()
	{
		// Nothing is destroyed here; the explosion waits for the Chute signal to reach OnSignal.
		gameController.Signal(GameSignal.Chute, EXPLODE | netID);
	}

	public void OnSignal(int data)
	{
		if ((data & 0xFF) == EXPLODE) {
			Explode(true);
		}
	}

	protected void LateUpdate()
	{
		if (exploded) {
			return;
		}

		fallTime += Time.deltaTime * fallSpeed;
		Vector3 position = Vector3.Lerp(dropSpot, landingSpot, Mathf.Clamp01(fallTime / this.fallDist));
		// This local fallDist hides the field and holds the distance still left to fall.
		float fallDist = this.fallDist - fallTime;

		if (!landed) {
			transform.position = position;

			// Landing happens 3.8 units early; e.g. a 30-unit drop at speed 10 lands when fallTime
			// reaches 26.2, about 2.6 s in.
			if (fallDist <= 3.8f) {
				GetComponent<Collider>().enabled = false;

				if (landPfxPfb != null) {
					gameController.InstantiatePooled(landPfxPfb, landingSpot, Quaternion.Euler(-90f, 0f, 0f), 2.1f);
				}

				if (buddyGadget != null) {
					if (buddyTrigger.owner==this) {
						buddyTrigger.owner = null;
					}
					buddyTrigger = null;
					buddyGadget.GetComponent<Collider>().enabled = true;
					buddyGadget.transform.SetParent(null);
					buddyGadget.transform.position = landingSpot;
					buddyGadget.transform.rotation = Quaternion.identity;
					buddyGadget.transform.localScale = Vector3.one;
					buddyGadget = null;
				}

				target.SetActive(false);
				trapTarget.SetActive(false);
				landed = true;
			}

			// From 8 units out, each frame removes the traps found by the previous scan and scans
			// again, so traps placed during the descent are caught; once the gadget is released
			// the scan returns at once.
			if (fallDist <= 8f) {
				if (null != _sniperTrapToRemove) {
					_sniperTrapToRemove.RemoveFromMap();
					_sniperTrapToRemove = null;
				}
				if (null != _thiefTrapToRemove) {
					_thiefTrapToRemove.RemoveFromMap();
					_thiefTrapToRemove = null;
				}
				IdentifyTrapsToRemove();
			}
		} else if (!destroyed) {
			// A landed chute returns itself to the pool on the next LateUpdate.
			destroyed = true;
			gameController.DestroyPooled(gameObject);
		}

		// Sway grows with the square of remaining distance over 20: the full 15 degrees from 20
		// units up, 3.75 degrees at 10, none on the ground.
		float stabilizer = Mathf.Clamp01(fallDist * STABILIZER_DENOMINATOR);
		bobTime += Time.deltaTime * 3f;
		transform.localRotation = toSniper * Quaternion.AngleAxis(Mathf.Sin(bobTime) * 15f * (stabilizer * stabilizer), Vector3.back);
	}
	
	void IdentifyTrapsToRemove()
	{
		if (buddyGadget == null) return;
		var collider = buddyGadget.GetComponent<Collider>();
		if (null != collider) {
			Vector3 extents = collider.bounds.extents;
			// The squared horizontal half-diagonal of the gadget's bounds is the radius searched
			// around the landing spot.
			float magnitude2sq = extents.x * extents.x + extents.z * extents.z;
			{
				var traps = SignalGrid.List<SniperTrap>();
				//Discard those who have a parent transform
				for (int i = 0, n = traps.Count; i < n; i++) {
					if (traps[i].transform.parent != null) continue;
					Vector3 position = traps[i].transform.position;
					position.x -= landingSpot.x;
					position.y = 0;
					position.z -= landingSpot.z;
					if ((position.x*position.x + position.z*position.z) <= magnitude2sq) {
						// Only the first match of each trap type is kept per scan.
						_sniperTrapToRemove = traps[i];
						break;
					}
				}
			}
			{
				var traps = SignalGrid.List<ThiefTrap>();
				//Discard those who have a parent transform
				for (int i = 0, n = traps.Count; i < n; i++) {
					if (traps[i].transform.parent != null) continue;
					Vector3 position = traps[i].transform.position;
					position.x -= landingSpot.x;
					position.y = 0;
					position.z -= landingSpot.z;
					if ((position.x*position.x + position.z*position.z) <= magnitude2sq) {
						_thiefTrapToRemove = traps[i];
						break;
					}
				}
			}
		}
	}

	public override Transform GetAITarget()
	{
		return target.transform;
	}
}
