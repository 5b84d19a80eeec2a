using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A trap lets its area effect off once, at the first thing that sets it off: the effect reaches
/// that thing and every living pawn within the effect radius that may set traps off. The script
/// authority applies the effect; other clients only mark the trap triggered.
/// </summary>
public class Trap : Effector
{
	[Tooltip("The AreaEffect that the trap lets off when triggered (optional)")]
	public AreaEffect areaEffect;

	internal bool triggered;

	private readonly List<Effector> _reached = new List<Effector>(8);

	protected void OnEnable()
	{
		triggered = false;
	}

	/// <summary>
	/// A plain trap has nothing to do each frame; derived traps run their own timers after it.
	/// </summary>
	protected void Update()
	{
	}

	/// <summary>
	/// other is what set the trap off, or null when the trigger comes from another client. Only the
	/// first call has an effect.
	/// </summary>
	public void TriggerTrap(GameObject other)
	{
		if (triggered)
		{
			return;
		}
		triggered = true;

		if (areaEffect == null || areaEffect.def == null || gameController == null || !gameController.isScriptAuthority)
		{
			return;
		}

		Constants.AreaEffectDef def = areaEffect.def;
		bool underground = def.damageType == DamageType.UndergroundExplosion;

		_reached.Clear();
		if (other != null)
		{
			Effector e = other.GetComponent<Effector>();
			if (e != null)
			{
				_reached.Add(e.rootEffector);
			}
		}
		foreach (Pawn p in Pawn.all)
		{
			if (p != null && !_reached.Contains(p) && (p.centerOfMassApprox - transform.position).magnitude <= def.effectRadius && p.canTriggerAreas(this))
			{
				_reached.Add(p);
			}
		}

		for (int i = 0; i < _reached.Count; i++)
		{
			Effector e = _reached[i];
			if (e.isAlive && e.isUnderground == underground)
			{
				e.InvokeAreaEffectEnterOnOwner(areaEffect);
			}
		}
	}
}
