namespace Tutorial
{
	/// <summary>
	/// What the game reports to TutorialManager.OnTutorialEvent. A helper fires on its
	/// tutorialEvent and, when it has no button, ends on its clearEvent; NONE is the default.
	/// </summary>
	public enum TutorialEvent
	{
		NONE = 0,
		// front end
		TAP_VAULT,
		ENTER_SCREEN,
		LEAVE_SCREEN,
		ENTERED_VAULT_SCREEN,
		CHALLENGE_COMPLETED,
		INBOX_READY,
		SHOW_SEASON_START,
		// match
		INTRO_TIME,
		START_PLAYING,
		BEGIN_ZOOM,
		ZOOMED,
		BEGIN_LOOKED,
		LOOKED,
		USED_GADGET
	}
}
