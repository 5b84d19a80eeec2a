/*
 * Portrait of a thief at round end that adds an end-state icon, stolen and earned cash, and a
 * friend-request button. Initialise(stole, earned) runs the base Initialise first, so player must
 * already be set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class EORThief : EORPortrait
	{
		public Text _cashStolen;

		public Text _cashEarned;

		public Image _performanceIcon;

		public Sprite _escapedIcon;

		public Sprite _arrestedIcon;

		public Sprite _killedIcon;

		public Sprite _slowestIcon;

		public Sprite _fastestIcon;

		public Sprite _headshotIcon;

		public bool slowest { get; set; }

		public bool fastest { get; set; }

		public MaskLoader mask;

		public GameObject FriendButton, FriendsAlready;

		public Text FriendText;

		private void ToggleFriendButton(bool show, string label)
		{
			FriendButton.SetActive(show);
			FriendsAlready.SetActive(!show);
			// With an empty label the friend text is left unchanged.
			if (!string.IsNullOrEmpty(label))
			{
				FriendText.text = TextBible.instance.GetText("friends_text", label);
			}
		}

		public void OnClicked()
		{
			// After sending, the button is swapped for FriendsAlready with the pending label.
			PlayerProfile.instance.SendFriendRequest(player.persona.publicID, string.Empty);
			ToggleFriendButton(false, "FRIEND_PENDING");
		}

		public void Initialise(int stole, int earned)
		{
			base.Initialise();
			switch (player.endState)
			{
			case GamePlayerEndState.Escaped:
				// If both flags are set, fastest wins because it is assigned last. End states not
				// listed in the switch leave the sprite unchanged.
				if (slowest)
				{
					_performanceIcon.sprite = _slowestIcon;
				}
				if (fastest)
				{
					_performanceIcon.sprite = _fastestIcon;
				}
				if (!slowest && !fastest)
				{
					_performanceIcon.sprite = _escapedIcon;
				}
				break;
			case GamePlayerEndState.Arrested:
				_performanceIcon.sprite = _arrestedIcon;
				break;
			case GamePlayerEndState.Killed:
				_performanceIcon.sprite = _killedIcon;
				break;
			case GamePlayerEndState.Headshot:
				_performanceIcon.sprite = _headshotIcon;
				break;
			}
			// Amounts get a literal dollar prefix in front of the text from
			// Constants.FormatCurrency.
			_cashStolen.text = string.Format("${0}", Constants.FormatCurrency(stole));
			_cashEarned.text = string.Format("${0}", Constants.FormatCurrency(earned));
		}
	}
}
