using UnityEngine;

/// <summary>
/// Throw down thief
/// </summary>
class Thumper : SniperTrap
{
	/// <summary>
	/// The Update() method.
	/// </summary>
	protected new void Update()
	{
		base.Update();
		
		// Knocks down every thief inside the trigger radius each frame while the collider is
		// enabled.
		if(GetComponent<Collider>().enabled)
		{
			// Squared radius so the comparison against sqrMagnitude needs no square root.
			float sqrDist = areaTrigger.collider.radius * areaTrigger.collider.radius;
			for(int i = 0; i < Thief.thieves.Count; i++)
			{
				Thief thief = Thief.thieves[i];
				if((thief.transform.position - transform.position).sqrMagnitude <= sqrDist)
				{
					thief.Thump();
				}
			}
		}
	}
}
