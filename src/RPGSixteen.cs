using UnityEngine;
using Brameren;

/// <summary>
/// A specific version of the RPG sub-class. When the RPG rocket hits a Sniper, it applies
/// the sixteen effect to the sniper for the RPG's duration.
/// </summary>
public class RPGSixteen : RPG
{
	public bool eightBit;
	
	protected override void OnExploded()
	{
		// The sniper may be gone by the time the rocket arrives.
		if (gameController.sniper != null) {
			gameController.sniper.HitBySixteen(duration, eightBit);
		}
	}
}
