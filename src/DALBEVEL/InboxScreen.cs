/*
 * Builds the inbox list from the player profile's messages, newest first, and rebuilds it whenever
 * the profile changes. It keeps the current selection across rebuilds by matching the underlying
 * InboxMessage. Selecting a row enables Delete when the message has no reward items and Claim when
 * it has some. Claiming hands control to the row, which calls OnDoneCelebrating when its
 * celebration ends, and rebuilds are held back while the selected row is still celebrating. When
 * the inbox tutorial gate is not cleared and the inbox is empty, PerformInvoke waits for mail
 * under a status modal instead of building at once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using Tutorial;

namespace DALBEVEL
{
	public class InboxScreen : UiScreen
	{
		public InboxSmallMessage SmallMessagePrefab;

		public Animator mainAnimator;
		public GameObject SmallMessageContainer;
        public GameObject NoMessages;
		public RectTransform SmallMessageTransform;
		public Button deleteButton;
		public Button claimButton;

		/// <summary>
		/// Rows built by the latest rebuild; the list is replaced on each rebuild.
		/// </summary>
		private List<InboxSmallMessage> SmallMessages;
		/// <summary>
		/// Selection is kept as the message, not the row, because rows are destroyed and recreated
		/// on every rebuild.
		/// </summary>
		private InboxMessage selectedInboxMessage;
		private InboxSmallMessage selectedInboxSmallMessage;
		public delegate void DoneCelebrating(InboxSmallMessage message);

		protected override void Awake()
		{
			base.Awake();
			PlayerProfile.profileChangeCallback += OnPlayerProfileUpdated;
		}
		protected void OnDestroy()
		{
			PlayerProfile.profileChangeCallback -= OnPlayerProfileUpdated;
		}

		public override void OnPlayerProfileUpdated(PlayerProfile pp)
		{
			if(null != pp)
			{
				// Don't rebuild anything while a message is still celebrating
				if(null == selectedInboxSmallMessage || !selectedInboxSmallMessage.isCelebrating)
				{
					// Unity's Destroy takes effect at the end of the frame, so the old rows are
					// still children of the container until then.
					SmallMessages = new List<InboxSmallMessage>();

					foreach(Transform smallMessage in SmallMessageContainer.transform)
					{
						Destroy(smallMessage.gameObject);
					}

					bool wasSelectedUpdated = false;
					if(null == pp.InboxMessages || pp.InboxMessages.Count == 0)
					{
						NoMessages.SetActive(true);
					}
					else // We've got messages
					{
						NoMessages.SetActive(false);

						// Newest first, for example timestamps 100, 300 and 200 give rows in the
						// order 300, 200, 100.
						foreach(var m in pp.InboxMessages.OrderByDescending(x => x.Value.Timestamp))
						{
							InboxSmallMessage smallMessage = Instantiate(SmallMessagePrefab);
							smallMessage.transform.SetParent(SmallMessageContainer.transform, false);
							InboxMessage inboxMessage = m.Value;
							// Reference comparison against the message chosen before the rebuild,
							// so the new row for that message takes over the selection.
							bool isSelected = inboxMessage == selectedInboxMessage;
							smallMessage.Init(inboxMessage, isSelected, OnSelectMessage);
							SmallMessages.Add(smallMessage);

							if(isSelected)
							{
								selectedInboxSmallMessage = smallMessage;
								wasSelectedUpdated = true;
							}
						}

						{
							// The tutorial is only told the inbox is ready when at least one row
							// was built.
							TutorialManager tutMan = TutorialManager.instance;
							if(null != tutMan)
							{
								tutMan.OnTutorialEvent(TutorialEvent.INBOX_READY);
							}
						}
					}

					// The previously selected message is gone from the profile, so the selection
					// is dropped.
					if(!wasSelectedUpdated)
					{
						selectedInboxMessage = null;
					}
				}
			}

			// Runs even when the rebuild was skipped, so that a cleared message selection always
			// clears the row reference too.
			if(null == selectedInboxMessage)
			{
				selectedInboxSmallMessage = null;
			}
		}

		public void OnShown()
		{
			// Don't think we care
		}

		public void OnHidden()
		{
			ResetDismissedComponents();
		}

		#region ImplementsUiScreen

		protected override void PerformInvoke()
		{
			PlayerProfile.instance.RefreshTransactionQueue(null);

			mainAnimator.SetBool(UiScreen._animIdShow, true);

			// Clearing the selection through OnSelectMessage also unhighlights any row left
			// selected from the last visit.
			OnSelectMessage(null);

			deleteButton.interactable = false;
			claimButton.interactable = false;

			// Waiting applies only while a tutorial manager exists and the inbox tutorial gate is
			// not yet cleared.
			bool wait = (null != TutorialManager.instance) && !TutorialManager.instance.IsGateCleared(TutorialGate.InboxTutorialComplete);
			if(wait && (null == PlayerProfile.instance.InboxMessages || PlayerProfile.instance.InboxMessages.Count == 0))
			{
				StartCoroutine(WaitForMail());
			}
			else
			{
				OnPlayerProfileUpdated(PlayerProfile.instance);
			}
		}

		/// <summary>
		/// Keeps the status modal up and checks once per frame until at least one message exists,
		/// then builds the list before dismissing the modal.
		/// </summary>
		IEnumerator WaitForMail()
		{
			ModalParams showCommunicating = new ModalParams();
			showCommunicating.Type = ModalType.Status;
			showCommunicating.Features = ModalFeature.Spinner | ModalFeature.TitlePleaseWait;
			showCommunicating.Message = TextBible.instance.GetText("general_text", "COMMUNICATING");
			int modal;
			Core.instance.ShowSmallModal(out modal, showCommunicating);

			while(null == PlayerProfile.instance.InboxMessages || PlayerProfile.instance.InboxMessages.Count == 0)
			{
				yield return null;
			}
			OnPlayerProfileUpdated(PlayerProfile.instance);

			Core.instance.DismissSmallModal(ref modal);
		}

		protected override void PerformDismiss()
		{
			mainAnimator.SetBool(UiScreen._animIdShow, false);

			foreach(Transform smallMessage in SmallMessageContainer.transform)
			{
				Destroy(smallMessage.gameObject);
			}
		}

		protected override void ResetDismissedComponents()
		{
			//resend the animations to buttons to return them to their right form
			deleteButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			claimButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");

			OnDismissed();
		}

		#endregion

		// Button handler
		public override bool OnBackButtonPressed()
		{
			// While the inbox tutorial is unfinished, the quit modal is shown once (guarded by
			// _showingQuitModal) and the press always reports as handled; the base handler still
			// runs in every case.
			bool wait = (null != TutorialManager.instance) && !TutorialManager.instance.IsGateCleared(TutorialGate.InboxTutorialComplete);
			if(!_showingQuitModal && wait)
			{
				ShowQuitModal();
			}

			return base.OnBackButtonPressed() || wait;
		}

		public void OnSelectMessage(InboxSmallMessage message)
		{
			// OnSelect(false) only changes the highlight and does not call back into this method.
			if(null != selectedInboxSmallMessage)
			{
				selectedInboxSmallMessage.OnSelect(false);
			}

			selectedInboxSmallMessage = message;
			selectedInboxMessage = (null != message) ? message.message : null;

			// A message counts as having rewards only when its RawItemList is non-null and
			// non-empty; the two buttons are then mutually exclusive, and with no selection both
			// are disabled.
			bool hasRewards = (null != selectedInboxSmallMessage) && (null != selectedInboxSmallMessage.message.RawItemList) && (selectedInboxSmallMessage.message.RawItemList.Count > 0);
			deleteButton.interactable = (null != selectedInboxSmallMessage) && !hasRewards;
			claimButton.interactable = (null != selectedInboxSmallMessage) && hasRewards;
		}

		public void OnClaimRewards()
		{
			// Uses Unity's object test, which is false for a row that has already been destroyed.
			if(selectedInboxSmallMessage)
			{
				selectedInboxSmallMessage.OnClaim(OnDoneCelebrating);
			}
			claimButton.interactable = false;
		}

		public void OnDoneCelebrating(InboxSmallMessage message)
		{
			// The row sets isCelebrating to false before calling this method, so the rebuild below
			// is not held back by it.
			if(selectedInboxSmallMessage == message)
			{
				OnSelectMessage(null);
			}
			OnPlayerProfileUpdated(PlayerProfile.instance);
		}
	
		public void OnDeleteMessage()
		{
			if(null != selectedInboxSmallMessage)
			{
				// The row sends the deletion request; it is then destroyed locally without waiting
				// for a profile update.
				selectedInboxSmallMessage.OnDelete();

				Destroy(selectedInboxSmallMessage.gameObject);
			}
			OnSelectMessage(null);

			deleteButton.interactable = false;		
		}
	}
}
