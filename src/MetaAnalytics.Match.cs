using System.Collections.Generic;

/// <summary>
/// The analytics calls of a match and its end of round; times are the match clock in seconds.
/// </summary>
public partial class MetaAnalytics
{
	public static void OnIntroStart()
	{
		Record(new DeltaDNA.GameEvent("introStarted"));
	}

	public static void OnIntroEnd()
	{
		Record(new DeltaDNA.GameEvent("introEnded"));
	}

	public static void OnRoundStarted(List<GamePlayer> players)
	{
		Record(new DeltaDNA.GameEvent("roundStarted")
			.AddParam("players", players.Count));
	}

	public static void OnRoundEnd(List<GamePlayer> players, float gameTime)
	{
		Record(new DeltaDNA.GameEvent("roundEnded")
			.AddParam("players", players.Count)
			.AddParam("gameTime", gameTime));
	}

	public static void OnThiefEscaped(Thief thief, float gameTime)
	{
		Record(new DeltaDNA.GameEvent("thiefEscaped")
			.AddParam("playerID", thief.gamePlayer.playerID)
			.AddParam("cash", thief.gamePlayer.cash)
			.AddParam("gameTime", gameTime));
	}

	public static void OnThiefDeath(Thief thief, float gameTime)
	{
		Record(new DeltaDNA.GameEvent("thiefDied")
			.AddParam("playerID", thief.gamePlayer.playerID)
			.AddParam("gameTime", gameTime));
	}

	/// <summary>
	/// One parameter per gacha item the round gave, besides the xp and customer changes.
	/// </summary>
	public static void OnClaimReward(DALBEVEL.RoundResolution.BaseReward reward)
	{
		var gameEvent = new DeltaDNA.GameEvent("claimRoundReward")
			.AddParam("xpChange", reward.xpChange)
			.AddParam("customerChange", reward.customerChange);
		foreach (var kvp in reward.gachaRewards)
		{
			gameEvent.AddParam(kvp.Key.productID, kvp.Value);
		}
		Record(gameEvent);
	}
}
