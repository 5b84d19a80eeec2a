/*
 * A networked projectile that, from Start, moves a virtual point in a straight line toward where
 * the sniper stood at that moment, and offsets its real position by a random sideways and vertical
 * wobble. It explodes once the distance flown reaches the starting distance. Explode runs only
 * once: it hides the geometry and has the local owner despawn the projectile. It then calls the
 * subclass's OnExploded on arrival, or counts a shot-down for the local sniper.
 */
using System;
using UnityEngine;
using Brameren;

/// <summary>
/// An RPG is an in-game item that flies towards the sniper on a wavering path.
/// When it reaches him it explodes and applies the RPG's game mechanic effect.
/// It can also be shot down, which counts towards the local sniper's statistics.
/// 
/// This is an abstract template class for all RPG types.
/// </summary>
public abstract class RPG : Pawn
{
	public ParticleSystem explodeParticles; // optional
	public GameObject[] geo;
	protected float flightSpeed = 10f;
	protected float duration = 15f;
	protected float movementScale = 1f;

	protected bool exploded = false;
	private Vector3 toSniper;
	private Vector3 virtualPosition;
	private Vector3 offsetVector;
	private float initialDistance;
	private float flownDistance;

	protected void Awake()
	{
		base.Awake();
		for (int i = 0; i < geo.Length; i++) {
			geo[i].SetActive(true);
		}
		if (this.photonView != null && this.photonView.instantiationData != null) {
			object[] data = this.photonView.instantiationData;
			flightSpeed = (float)data[0];
			duration = (float)data[1];
			movementScale = (float)data[2];
		}
	}

	private void Start()
	{
		// The direction is fixed here, so a sniper who moves afterwards is not tracked.
		toSniper = gameController.sniper.transform.position - this.transform.position;
		initialDistance = toSniper.magnitude;
		flownDistance = 0f;
		toSniper.Normalize();

		virtualPosition = this.transform.position;
		this.transform.LookAt(gameController.sniper.transform.position);

		// Each component lies in [-1, 1] along the rocket's right and up axes after LookAt, so the
		// wobble is perpendicular to the flight path.
		offsetVector = (this.transform.right * ((float)UnityEngine.Random.value * 2f - 1f)
					 + this.transform.up * ((float)UnityEngine.Random.value * 2f - 1f));
	}

	protected abstract void OnExploded();

	private void Explode(bool shotDown)
	{
		if (exploded) {
			return;
		}

		if (explodeParticles != null && gameController.localSniper == null) {
			explodeParticles.gameObject.SetActive(true);
		}

		for (int i = 0; i < geo.Length; i++) {
			geo[i].SetActive(false);
		}

		if (this.isLocal) {
			this.Invoke("DespawnSelf", 2.1f);
		}

		if (!shotDown) {
			OnExploded();
		}
		else if (gameController.localSniper != null) {
			gameController.localSniper.gamePlayer.rpgsShotDown++;
		}

		exploded = true;
	}

	protected override void OnHealthChange(DamageType type, int damage, Vector4 effect, int newHealth, short anim, short cookie)
	{
		base.OnHealthChange(type, damage, effect, newHealth, anim, cookie);
		bool attack = (cookie < 0);

		if (!attack && newHealth == 0) {
			Explode(true);
		}
	}

	protected void LateUpdate()
	{
		if (exploded || gameController.sniper == null) {
			return;
		}
		speed = (Fixed16)flightSpeed;
		base.LateUpdate();

		float distanceThisFrame = flightSpeed * Time.deltaTime;
		flownDistance += distanceThisFrame;
		virtualPosition += toSniper * distanceThisFrame;

		// The offset is zero at both ends, since scale1 is sin(0) at launch and the lerp reaches
		// scale2 = sin(0) on arrival. At the midpoint of a 50-unit flight both are sin(5) times
		// movementScale.
		float scale1 = Mathf.Sin((flownDistance / 5f)) * movementScale;
		float scale2 = Mathf.Sin((initialDistance - flownDistance) / 5f) * movementScale;
		float finalScale = Mathf.Lerp(scale1, scale2, flownDistance / initialDistance);
		this.transform.position = virtualPosition + (offsetVector * finalScale);
		if (flownDistance >= initialDistance) {
			Explode(false);
		}

	}
}
