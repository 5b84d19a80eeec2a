/*
 * A networked balloon pawn: it turns to face horizontally away from the sniper spawn, may take its
 * countdown and quality from instantiation data, and stays tethered while LateUpdate counts down.
 * At zero the tether line is hidden, the joint gets slack past maxDriftHeight and OnRelease runs;
 * afterwards the local owner despawns it once the balloon reaches that height. Non-attack damage
 * that brings health to zero calls Explode.
 */
using System;
using Brameren;
using UnityEngine;

/// <summary>
/// The PopupGadget is an in-game balloon item.
/// It starts out tethered to its spring joint (balloons).
/// When the timeToRelease timer is <= 0, it is released and drifts upwards.
/// Once it reaches a certain height, the local client despawns it.
/// </summary>
public abstract class PopupGadget : Pawn
{
	public float timeToRelease = 10f; // in seconds
	public float maxDriftHeight = 100f; // in Unity3d worldspace units
	public ParticleSystem explodeParticles; // optional
	public MeshRenderer balloon;
	public SpringJoint springJoint;
	public LineRenderer line;
	public GameObject balloonAITarget;
	public float damageScale = 1f;
	public float explodeDespawnDelay = 0.1f;

	protected Constants.CommodityQuality _quality;
	
	protected void Awake()
	{
		base.Awake();
		// Zeroing y before normalizing keeps the rotation a pure yaw, so the gadget never tilts
		// toward a higher or lower spawn point.
		Vector3 direction = this.gameController.sniperSpawnPoint.position - this.replicated.position;
		direction.y = 0f;
		direction.Normalize();
		this.replicated.rotation = Quaternion.LookRotation(-direction);

		object[] data; 
		// Element 0 must be a boxed float and element 1 a boxed int; unboxing any other type
		// throws InvalidCastException.
		if(this.photonView.instantiationData != null){
			data = this.photonView.instantiationData;
			timeToRelease = (float)data[0];
			_quality = (Constants.CommodityQuality)((int)data[1]);
		}
	}
	
	protected virtual void Explode( bool shotDown )
	{
		if (explodeParticles != null) {
			explodeParticles.gameObject.SetActive (true);
		}
		this.balloon.enabled = false;
		this.balloon.GetComponent<Collider> ().enabled = false; 
		this.line.enabled = false; 
		// Only the local copy schedules DespawnSelf, and the call is made by name, so renaming
		// that method would stop the despawn.
		this.gameObject.GetComponent<Rigidbody> ().isKinematic = true;
		if( this.isLocal ) {
			this.Invoke( "DespawnSelf", explodeDespawnDelay );
		}
	}

	protected override void OnHealthChange(DamageType type, int damage, Vector4 effect, int newHealth, short anim, short cookie)
	{
		base.OnHealthChange(type, damage, effect, newHealth, anim, cookie);
		bool attack = (cookie < 0);
		
		if (this.isLocal && newHealth != 0) {
			// Example: effect (0,1,0), damage 5 and damageScale 2 add 10 units/s upward;
			// VelocityChange ignores the body's mass.
			Vector3 impactVector = ((Vector3) effect * ((float) damage * damageScale));
			this.replicated.GetComponent<Rigidbody>().AddForce(impactVector, ForceMode.VelocityChange);
		}
		
		if (!attack && newHealth == 0) {
			Explode (true);
		}
	}

	protected virtual void OnRelease ()
	{
	}

	protected void LateUpdate()
	{
		speed = (Fixed16)balloon.GetComponent<Rigidbody> ().velocity.magnitude;

		base.LateUpdate();
		// Release happens once, on the frame the timer crosses zero; a timer that starts at or
		// below zero skips release and OnRelease entirely.
		if (timeToRelease > 0f) {
			timeToRelease -= Time.deltaTime;
			if (timeToRelease <= 0f) {
				line.enabled = false;
				springJoint.maxDistance = (maxDriftHeight + 10f);
				OnRelease();
			}
			line.SetPosition( 0, springJoint.transform.rotation * ( springJoint.anchor * springJoint.transform.localScale.x ) + springJoint.transform.position );
			line.SetPosition( 1, this.transform.position + springJoint.connectedAnchor );
		} else if (this.isLocal) { 
			if( this.balloon.transform.position.y >= maxDriftHeight ) {
				DespawnSelf();
			}
		}
	}

	public override Transform GetAITarget ()
	{
		return this.balloonAITarget.transform;
	}

}
