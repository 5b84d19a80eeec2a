namespace Tutorial
{
	/// <summary>
	/// Steps of the tutorial. Each gate n is bit n of TutorialManager.clearedTutorialGates (kept by
	/// the server as "clearedB"). Skip is bit 0: once it is set every positive gate counts as
	/// cleared, so it must stay 0. Negative gates are never cleared.
	/// </summary>
	public enum TutorialGate
	{
		AlwaysTrigger = -1,
		Skip = 0,
		FirstSniperMatchComplete,
		SecondSniperMatchComplete,
		FirstThiefMatchComplete,
		InboxTutorialComplete,
		GachaTutorialComplete,
		TutorialCompleted
	}
}
