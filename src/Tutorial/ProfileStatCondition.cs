/*
 * Tutorial condition that reads one player-profile statistic, chosen by stat, and compares it with
 * the fixed value using comp. IsMet re-reads the profile on every access, so the result follows
 * the live profile state.
 */
using UnityEngine;

namespace Tutorial
{
	public class ProfileStatCondition : TutorialCondition
	{
		public enum Stat
		{
			Level,
			XP,
			Rank,
			Customers,
			Cash,
			Gold,
			ContainedThieves,
			BronzeKeys,
			SilverKeys,
			GoldKeys,
			InboxMessages,
		}
		
		public enum Comparator
		{
			EqualTo,
			LessThan,
			GreaterThan,
			LessThanOrEqualTo,
			GreaterThanOrEqualTo,
		}

		public Stat stat;
		public Comparator comp;
		public long value;

		/// <summary>
		/// The chosen stat is read into a long and then compared with the stat on the left. For
		/// example, LessThan with value 5 is met when the stat is 0 to 4. A stat not matched by any
		/// case stays 0.
		/// </summary>
		public override bool IsMet
		{
			get
			{
				long semValor = 0;
				switch (stat)
				{
					case Stat.Level : semValor = PlayerProfile.instance.Level; break;
					case Stat.XP : semValor = PlayerProfile.instance.xp; break;
					case Stat.Rank : semValor = PlayerProfile.instance.DisplayRank; break;
					case Stat.Customers : semValor = PlayerProfile.instance.customers; break;
					case Stat.Cash : semValor = PlayerProfile.instance.cash; break;
					case Stat.Gold : semValor = PlayerProfile.instance.gold; break;
					case Stat.ContainedThieves:
					{
						semValor = PlayerProfile.instance.stats.GetStat("thievesContained");
						break;
					}
					case Stat.BronzeKeys:
					{
						// Key counts are whole keys: the available tokens are integer-divided by
						// the token's tariff. For example, 250 tokens at a tariff of 100 gives 2.
						// Indexes 0, 1 and 2 of GachaTokens serve the bronze, silver and gold
						// cases.
						Constants.GachaToken token = Constants.GachaTokens[0];
						semValor = PlayerProfile.instance.GetAvailableTokens(token) / token.tariff;
						break;
					}
					case Stat.SilverKeys:
					{
						Constants.GachaToken token = Constants.GachaTokens[1];
						semValor = PlayerProfile.instance.GetAvailableTokens(token) / token.tariff;
						break;
					}
					case Stat.GoldKeys:
					{
						Constants.GachaToken token = Constants.GachaTokens[2];
						semValor = PlayerProfile.instance.GetAvailableTokens(token) / token.tariff;
						break;
					}
					case Stat.InboxMessages:
					{
						semValor = PlayerProfile.instance.InboxMessages.Count;
						break;
					}
				}
				
				switch (comp)
				{
					case Comparator.EqualTo: return semValor == value;
					case Comparator.LessThan: return semValor < value;
					case Comparator.GreaterThan: return semValor > value;
					case Comparator.LessThanOrEqualTo: return semValor <= value;
					case Comparator.GreaterThanOrEqualTo: return semValor >= value;
				}
				// Reached only for a comparator value outside the enum.
				return false;
			}
		}
	}
}
