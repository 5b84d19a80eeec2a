/*
 * The condition is met when the player is not in a clan and their level is at least
 * clanDefaultMinLevel.
 */
using UnityEngine;
using static Constants;

namespace Tutorial
{
	public class UnlockedCartelsCondition : TutorialCondition
	{
		public override bool IsMet
		{
			get { return PlayerProfile.instance.inClan == false && PlayerProfile.instance.Level >= GameGlobals.clanDefaultMinLevel; }
		}
	}
}
