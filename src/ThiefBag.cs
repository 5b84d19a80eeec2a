/*
 * Holds a bag's renderer, collider and money particle system. It reparents itself at a stored
 * local pose and links its Effector to the parent's. It also switches and sets the rate of the
 * money-drip emission, and spawns pooled copies of the drip as a shower.
 */
using UnityEngine;

public class ThiefBag : MonoBehaviour
{
	[HideInInspector]
	public Vector3 _localPosition;			// relative to parent
	[HideInInspector]
	public Quaternion _localOrientation;	// relative to parent

	public Renderer _renderer;
	public Collider _collider;
	public ParticleSystem _moneyDrip;

	public Transform footballSlot;			// connection point for football


	public void AttachTo(Transform tx, Effector parentEffector)
	{
		transform.parent = tx;
		transform.localPosition = _localPosition;
		transform.localRotation = _localOrientation;

		Effector effector = GetComponent<Effector>();
		if(null != effector)
		{
			effector.parentEffector = parentEffector;
		}
	}

	public void ShowMoneyDrip(bool show)
	{
		var emission = _moneyDrip.emission;
		emission.enabled = show;
	}

	public void SetLeakRate(float rate)
	{
		var emission = _moneyDrip.emission;
		emission.rate = new ParticleSystem.MinMaxCurve(rate);
	}

	public float GetLeakRate()
	{
		// Reading constantMax returns the rate set by SetLeakRate, because that method always sets
		// a constant curve.
		return _moneyDrip.emission.rate.constantMax;
	}

	public void CreateMoneyShower(GameController gameController, Vector3 position, Quaternion orientation)
	{
		Brameren.ObjectPoolAux.InstantiatePooled(gameController, _moneyDrip.gameObject, position, orientation, 2.1f);
	}
}
