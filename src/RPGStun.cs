using UnityEngine;
using Brameren;

/// <summary>
/// An RPG that stuns the sniper when it hits him.
/// </summary>
public class RPGStun : RPG
{
	protected override void OnExploded() {
		// The sniper may be gone by the time the rocket arrives.
		if (gameController.sniper != null) {
			gameController.sniper.Stunned(duration);
		}
	}
}
