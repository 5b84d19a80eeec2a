using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	/// <summary>
	/// The event's bookie: lists the bets open to the chosen role, and stakes the selected bet's
	/// ante as an escrow before the player goes on to equip for that role. The Director sets
	/// asThief before the screen is shown.
	/// </summary>
	public class EventBookieScreen : StoreScreen
	{
		public static bool asThief;

		public EventBookieBetOption _optionTemplate;
		public Transform _optionContainer;
		public Button _placeBetButton;

		private EventBookieBetOption _selected;

		/// <summary>
		/// Fills the option rows with the bets that accept the role, reusing existing rows in
		/// order and hiding the ones left over, and selects the first.
		/// </summary>
		protected override void UpdateContents()
		{
			int existing = _optionContainer.childCount;
			int active = 0;
			_selected = null;

			for (int i = 0, j = Constants.bets.Count; i < j; ++i)
			{
				Constants.BetDef bet = Constants.bets[i];
				if (!bet.Accept(asThief))
				{
					continue;
				}

				EventBookieBetOption option;
				if (active < existing)
				{
					option = _optionContainer.GetChild(active).GetComponent<EventBookieBetOption>();
					option.gameObject.SetActive(true);
				}
				else
				{
					option = Instantiate(_optionTemplate);
					option.transform.SetParent(_optionContainer, false);
				}
				active++;

				option.SetBet(bet);
				option.button.onClick.RemoveAllListeners();
				option.button.onClick.AddListener(() => Select(option));

				if (null == _selected)
				{
					Select(option);
				}
				else
				{
					option.Deselect();
				}
			}

			while (active < existing)
			{
				_optionContainer.GetChild(active++).gameObject.SetActive(false);
			}

			_placeBetButton.interactable = null != _selected;
		}

		private void Select(EventBookieBetOption option)
		{
			if (null != _selected)
			{
				_selected.Deselect();
			}

			_selected = option;
			_selected.Select();
		}

		/// <summary>
		/// The ante goes through the store's direct purchase as an escrow: the funds check (and a
		/// trip to the currency store when short) comes first, then the bet is held on the profile
		/// until matchmaking clears it.
		/// </summary>
		public void OnPlaceBet()
		{
			if (null == _selected)
			{
				return;
			}

			EventBookieBetOption option = _selected;
			AttemptDirectPurchase(null, option.prod, Constants.PurchaseType.BookieEscrow, (bool success) => {
				if (success)
				{
					PlayerProfile.instance.PlaceBookieBet(option.bet, option.prod);
					eventListener.OnEvent(asThief ? Noteable.SelectedThiefRole : Noteable.SelectedSniperRole);
				}
			});
		}

		protected override void ResetDismissedComponents()
		{
			OnDismissed();
		}
	}
}
