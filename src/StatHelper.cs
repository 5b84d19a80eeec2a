/*
 * Adds 1 to the local sniper player's statusesAfflicted entry for the Freeze, StaminaDrain,
 * Boogie, Poison, Disease and BigHead area effects, each under a fixed string key. Any other
 * effect type, or a missing local sniper, records nothing.
 */
using UnityEngine;

public class StatHelper
{
	public static void ReportEffectStat( GameController gameController, AreaEffectType type, Thief thief )
	{
		// Several keys differ from the enum names (Freeze is frozen, Poison is poisoned, Disease
		// is diseased), so code reading these stats must use these exact strings.
		switch ( type ) 
		{
		case AreaEffectType.Freeze:
            if (gameController.localSniper)
            {
                gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.statusesAfflicted, "frozen", 1);
            }
            break;

		case AreaEffectType.StaminaDrain:
            if (gameController.localSniper)
            {
                gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.statusesAfflicted, "staminaDrain", 1);
            }
            break;

		case AreaEffectType.Boogie:
            if (gameController.localSniper)
            {
                gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.statusesAfflicted, "boogie", 1);
            }
            break;

		case AreaEffectType.Poison:
            if (gameController.localSniper)
            {
                gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.statusesAfflicted, "poisoned", 1);
            }
            break;

		case AreaEffectType.Disease:
            if (gameController.localSniper)
            {
                gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.statusesAfflicted, "diseased", 1);
            }
            break;

		case AreaEffectType.BigHead:
            if (gameController.localSniper)
            {
                gameController.localSniper.gamePlayer.IncrementDictionary(gameController.localSniper.gamePlayer.statusesAfflicted, "bigHead", 1);
            }
            break;
		}
	}
}
