/*
 * Drives a clan browser screen that pages through clans fetched from the player profile, lets the
 * player pick one to join or switch into a create form, and sends join or create requests to the
 * server. Joining is a callback chain: CheckIfFull_Join sends "check full", GetClanDataset loads
 * the clan, JoinClan sends "join clan" on the loaded clan data, and DelaySwitchToInspect waits for
 * clanLoaded before raising RequestClans. Creating runs OnAcceptCreate, a balance check or store
 * detour, AttemptCreate and SuccesfullyCreatedClan. A status modal handle (_joinModal or
 * _createModal) is held across each chain, and its failure branches dismiss it. Update refreshes
 * the list every REFRESH_RATE seconds unless a filter or create mode is active, and it polls the
 * touch keyboard for a typed clan ID.
 */
using Brameren;
using static Brameren.Dataset;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace DALBEVEL
{
	public class ClanJoin : StoreScreen
	{
		/// <summary>
		/// These hold the last accepted text of the create-form inputs, and the change handlers
		/// restore it when an edit fails validation.
		/// </summary>
		private string previousInput = string.Empty; 
		private string previousTag = string.Empty;
		private string previousDescription = string.Empty;

		/// <summary>
		/// This is the filter text passed to GetClans, and while it is non-empty the automatic
		/// refresh in Update is paused.
		/// </summary>
		private string manualClanID = string.Empty;

		/// <summary>
		/// Seconds between automatic list refreshes. refreshTime counts down from this value in
		/// Update and is reset after every reply and after every filter change.
		/// </summary>
		private const float REFRESH_RATE = 60.0f;
		private float refreshTime = REFRESH_RATE;
		
		public GameObject costCash;
		public GameObject costGold;
		public Text costCashAmount;
		public Text costGoldAmount;
		
		public GameObject createLocked;
		public Text createLockedLevel;
		
		public GameObject conversation;
		public Text conversationText;
		public Text conversationSalutation;
		
		public ScrollRect clanScroll;
		public GameObject clanContent;
		public GameObject gettingClans;
		public GameObject noClans;
		public Button prevButton;
		public Button nextButton;
		public Button joinButton;
		public Button createButton;
		public Button cancelCreateButton;
		
		public InputField clanNameInput;
		public InputField clanTagInput;
		public InputField clanDescriptionInput;
		public InputField clanMinLevelInput;
		
		public GameObject noJoin;
		public Text noJoinLevel;
		
		/// <summary>
		/// pageSize is the number of row objects under clanContent, so each page requests as many
		/// clans as there are rows. The offset is pageIndex * pageSize; for example, page 2 with 8
		/// rows starts at clan 16.
		/// </summary>
		private int pageIndex = 0;
		private int pageSize;

		/// <summary>
		/// This is the highlighted row. It is cleared when the list reloads, when a manual ID is
		/// entered, when a join starts, and when create mode opens.
		/// </summary>
		private JoinClanRow selectedClan;
		private bool createMode = false;
		/// <summary>
		/// OnCreate records this join button state and OnCancelCreate puts it back.
		/// </summary>
		private bool oldJoinState = false;

		/// <summary>
		/// OnManualEntry opens this keyboard, and Update polls it until it is done and then drops
		/// the reference.
		/// </summary>
		private TouchScreenKeyboard keyboard;

		protected override void Awake()
		{
			base.Awake();
			// The row count is read once here, so rows added later do not change the page size.
			pageSize = clanContent.transform.childCount;
		}

		protected override void PerformInvoke()
		{
			// The filter is cleared before the base call runs, so every invocation starts
			// unfiltered on the first page.
			this.manualClanID = string.Empty;
			base.PerformInvoke();
			pageIndex = 0;
			noJoin.SetActive(false);
		}

		protected override void PerformDismiss()
		{
			base.PerformDismiss();
			mainAnimator.SetBool("create", false);
			// Leaving create mode here means the next invocation opens on the list view.
			this.createMode = false;
		}

		protected override void ResetDismissedComponents()
		{
			StartCoroutine(DoResetDismissedComponents());
		}
		
		/// <summary>
		/// Sends a Reset trigger to each button's Animator, then waits 0.1 seconds before calling
		/// OnDismissed.
		/// </summary>
		private System.Collections.IEnumerator DoResetDismissedComponents()
		{
			prevButton.                            gameObject.GetComponent<Animator>().SetTrigger("Reset");
			nextButton.                            gameObject.GetComponent<Animator>().SetTrigger("Reset");
			joinButton.                            gameObject.GetComponent<Animator>().SetTrigger("Reset");
			createButton.                          gameObject.GetComponent<Animator>().SetTrigger("Reset");
			cancelCreateButton.                    gameObject.GetComponent<Animator>().SetTrigger("Reset");
			
			yield return new WaitForSeconds(0.1f);
			OnDismissed();
		}

		protected override void RegisterSpeechBubbles()
		{
			// The TalkyText on the conversation text raises the begin and finish events.
			// DeregisterSpeechBubbles removes these same two handlers, so the two methods must
			// stay paired.
			TalkyText talk = conversationText.GetComponent<TalkyText>();
			talk.OnBeginSpeaking += OnSpeechBegin;
			talk.OnFinishSpeaking += OnSpeechEnd;
		}
		
		protected override void DeregisterSpeechBubbles()
		{
			base.DeregisterSpeechBubbles();
			TalkyText talk = conversationText.GetComponent<TalkyText>();
			
			talk.OnBeginSpeaking -= OnSpeechBegin;
			talk.OnFinishSpeaking -= OnSpeechEnd;
		}

		/// <summary>
		/// Puts the screen into its loading state by hiding the rows, showing gettingClans,
		/// disabling the paging, join and cancel buttons and clearing the selection, and then
		/// requests one page. OnGetClans fills the rows when the reply arrives. The create button
		/// and cost badges are set from the player's level and GameGlobals, whatever the fetch
		/// returns.
		/// </summary>
		protected override void UpdateContents()
		{
			clanContent.SetActive(false);
			gettingClans.SetActive(true);
			noClans.SetActive(false);
			prevButton.interactable = false;
			nextButton.interactable = false;
			joinButton.interactable = false;
			cancelCreateButton.interactable = false;
			
			selectedClan = null;
			
			string costString = Constants.FormatCurrency(Constants.GameGlobals.clanCreateCost);			
			costCashAmount.text = costString;
			costGoldAmount.text = costString;
			
			PlayerProfile.instance.GetClans(this.manualClanID, pageIndex * pageSize, pageSize, true, OnGetClans);
			
			ShowConversation();
			
			bool enoughLevel = (PlayerProfile.instance.Level >= Constants.GameGlobals.clanCreateMinLevel);
			createButton.interactable = enoughLevel;
			createLocked.SetActive(!enoughLevel);
			createLockedLevel.text = Constants.GameGlobals.clanCreateMinLevel.ToString();
			// A cost badge shows only when the player may create, the cost is positive and that
			// badge's currency is configured. For example, a cost of 0 hides both badges, and Gold
			// currency shows only costGold.
			costCash.SetActive(enoughLevel && Constants.GameGlobals.clanCreateCost > 0 && Constants.GameGlobals.clanCreateCurrency == Constants.PaymentModel.Cash);
			costGold.SetActive(enoughLevel && Constants.GameGlobals.clanCreateCost > 0 && Constants.GameGlobals.clanCreateCurrency == Constants.PaymentModel.Gold);
		}
		
		private void OnGetClans(string error, int totalClans, List<CachedClan> clans)
		{
            // On an error this returns without touching the UI, so the loading state set by
            // UpdateContents stays until the next fetch.
            if (!string.IsNullOrEmpty(error))
            {
                return;
            }

            int clansLength = clans.Count;

			clanContent.SetActive(true);
            gettingClans.SetActive(false);
			noClans.SetActive(clans.Count == 0);

			// Rows are matched to clans by child index. With 8 rows and 3 clans, rows 0 to 2 are
			// configured and rows 3 to 7 are hidden.
			for (int c = 0; c < clanContent.transform.childCount ; ++c)
			{
				JoinClanRow ccr = clanContent.transform.GetChild(c).gameObject.GetComponent<JoinClanRow>();
				
				if (c < clansLength)
				{
					ccr.gameObject.SetActive(true);
					// OnClanClick is the row's click handler and does the selection and join
					// gating.
					ccr.Configure(clans[c], null, null, OnClanClick);
				}
				else
				{
					ccr.gameObject.SetActive(false);
				}
			}

			// A value of 1 scrolls the list back to the top for each new page.
			clanScroll.verticalNormalizedPosition = 1.0f;
			prevButton.interactable = pageIndex > 0;
			// Next is enabled only when clans exist past this page and the page came back full.
			// For example, on page 0 with pageSize 8, 8 returned and 20 in total, 0+8<20 enables
			// it; with a total of 8 it stays disabled.
			nextButton.interactable = ((pageIndex * pageSize) + clansLength < totalClans && clansLength == pageSize) ? true : false;
			// The refresh countdown restarts from the latest reply, so a manual page change
			// postpones the next automatic refresh.
			refreshTime = REFRESH_RATE;
		}

		/// <summary>
		/// The text depends on the state. Create mode gets the create prompt. With no selection, a
		/// generic prompt includes the minimum create level. A selected clan shows its description,
		/// or a fallback text, with the clan name as the salutation.
		/// </summary>
		protected override void ShowConversation()
		{
			conversation.SetActive(true);

			if (createMode)
			{
				conversationText.text = GetText("CONVERSATION_CLAN_CREATE");
				conversationSalutation.text = string.Format(GetText("SALUTATION"), PlayerProfile.instance.nick);
			}
			else if(selectedClan == null)
			{
				conversationText.text = string.Format(GetText("CONVERSATION_CLAN"), Constants.GameGlobals.clanCreateMinLevel);
				conversationSalutation.text = string.Format(GetText("SALUTATION"), PlayerProfile.instance.nick);
			}
			else
			{
				conversationText.text = (!string.IsNullOrEmpty(selectedClan.clan.description)) ? selectedClan.clan.description : GetText("CONVERSATION_CLAN_NO_DESCRIPTION");
				conversationSalutation.text = selectedClan.clan.name;
			}
		}
		
		protected override void HideConversation()
		{
			conversation.SetActive(false);
        }

        public void OnClanClick(float duration, JoinClanRow clan)
        {
            // The previous row is unhighlighted first, so at most one row appears selected.
            if (selectedClan != null)
            {
                selectedClan.Select(false);
            }

            selectedClan = clan;
            selectedClan.Select(true);

            // Join is allowed only when the player's level is at least the clan's minLevel and the
            // clan has fewer than clanMaxMembers. For example, minLevel 10, player level 12 and 29
            // of 30 members enables it.
            joinButton.interactable = (selectedClan.clan.minLevel <= PlayerProfile.instance.Level) && (selectedClan.clan.numMembers < Constants.GameGlobals.clanMaxMembers);
            // noJoin shows whenever join is disabled and always displays the minimum level, even
            // when the clan was rejected for being full.
            noJoin.SetActive(!joinButton.interactable);
            noJoinLevel.text = selectedClan.clan.minLevel.ToString();
            ShowConversation();
        }

        public void OnClanNameChange(string change)
        {
            // A non-empty edit that fails validation is replaced by the last accepted text, and an
            // empty field is always accepted. The same pattern is used for the tag and the
            // description.
            if (!string.IsNullOrEmpty(change) && !RegexHelper.IsValidNickName(change, false))
            {
                clanNameInput.text = previousInput;
            }

            previousInput = clanNameInput.text;
        }

        public void OnClanTagChange(string change)
        {
            if (!string.IsNullOrEmpty(change) && !RegexHelper.IsValidClanTag(change))
            {
                clanTagInput.text = previousTag;
            }

            previousTag = clanTagInput.text;
        }

        public void OnClanDescriptionChange(string change)
        {
            if (!string.IsNullOrEmpty(change) && !RegexHelper.IsValidDescription(change))
            {
                clanDescriptionInput.text = previousDescription;
            }

            previousDescription = clanDescriptionInput.text;
        }

        public void OnManualEntry()
        {
            // The typed result is read later in Update once keyboard.done is true, and the current
            // row is deselected now.
            keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.Default);

            if (selectedClan != null)
            {
                selectedClan.Select(false);
                selectedClan = null;
            }
        }
		
		public void OnPrevPage()
		{
			// There is no bounds check here. The method relies on OnGetClans enabling prev only
			// when pageIndex > 0 and next only when more clans remain.
			pageIndex--;
			UpdateContents();						
		}
		
		public void OnNextPage()
		{
			pageIndex++;
			UpdateContents();						
		}
		
		/// <summary>
		/// Empty IDs are ignored. Otherwise it shows a please-wait modal, disables join, clears the
		/// selection and starts the same join chain OnJoin uses.
		/// </summary>
		public void OnManualJoin(string clanID)
		{
			if (!string.IsNullOrEmpty(clanID))
			{
				Core.instance.ShowSmallModal(out _joinModal, new ModalParams
				                             {
					Type = ModalType.Status,
					Features = ModalFeature.TitlePleaseWait,
					Message = UiScreen.GetGeneralText("COMMUNICATING"),
				});
				joinButton.interactable = false;
				
				if (selectedClan != null)
				{
					selectedClan.Select(false);
					selectedClan = null;
				}

				CheckIfFull_Join(clanID);
			}
		}

		/// <summary>
		/// This reads selectedClan, so it needs a highlighted row; the join button is only made
		/// interactable by OnClanClick.
		/// </summary>
		public void OnJoin()
		{
			Core.instance.ShowSmallModal(out _joinModal, new ModalParams
			                             {
				Type = ModalType.Status,
				Features = ModalFeature.TitlePleaseWait,
				Message = UiScreen.GetGeneralText("COMMUNICATING"),
			});
			joinButton.interactable = false;
			createButton.interactable = false;
			
			CheckIfFull_Join(selectedClan.clan.clanID);
		}

		/// <summary>
		/// These are modal handles filled by ShowSmallModal and passed by ref to DismissSmallModal.
		/// </summary>
		private int _createModal;
		private int _joinModal=0;
		private int _checkModal;

		/// <summary>
		/// Sends "check full" with the clan ID. It continues to GetClanDataset only when there is
		/// no transport error and GetErrorCode returns an empty code; otherwise it just dismisses
		/// the join modal, with no message.
		/// </summary>
		private void CheckIfFull_Join(string clanID)
		{
			if (PlayerProfile.instance != null)
			{
				PlayerProfile.instance.userData.Execute("check full", (json) =>
				{
					json.Name("clanID").Value(clanID);
				}, (err, recv, changes) =>
				{
					if (err == null)
					{
						string errorCode = PlayerProfile.instance.GetErrorCode(recv, true);
						if (string.IsNullOrEmpty(errorCode))
						{
							// No errors. Continue.
							GetClanDataset(clanID);
						}
						else
						{
							Core.instance.DismissSmallModal(ref _joinModal);
						}
					}
					else
					{
						Core.instance.DismissSmallModal(ref _joinModal);
					}
				});
			}
		}

		private void GetClanDataset(string uid)
		{			
			// Loads the clan into PlayerProfile, and GotClanDataset continues the chain.
			PlayerProfile.instance.GetClan(uid, GotClanDataset);
		}
		
		/// <summary>
		/// Continues to JoinClan when err is empty; JoinClan reads the id from the loaded
		/// clanData.
		/// </summary>
		private void GotClanDataset(string err)
		{	
			if (!string.IsNullOrEmpty(err))
			{
				Core.instance.DismissSmallModal(ref _joinModal);
				return;
			}
			JoinClan();			
		}

		private void JoinClan()
		{	
			// The ID is read from the freshly loaded clanData, not from the ID that was requested.
			string clanID = PlayerProfile.instance.clanData.uniqueId;
			if (!string.IsNullOrEmpty(clanID))
			{
				var pp = PlayerProfile.instance;
				// clanLoaded is cleared before the request, so DelaySwitchToInspect cannot proceed
				// until the success branch sets it again.
				pp.clanLoaded = false;
				pp.clanData.Execute("join clan", (json) =>
				                    {
					json.Name("userID").Value(pp.publicID);
					json.Name("userLevel").Value(pp.Level);
				}, (error, recv, changes) =>
				                    {
					ParseNode pn;
					// Any "result" other than "OK" replaces error, so server rejections go through
					// the same switch as transport errors. For example, a result of "full" shows
					// the full message and refetches the page.
					if (recv.TryGetValue("result", out pn))
					{
						string val = pn.value as string;
						if ("OK" != val)
						{
							error = val;
						}
					}

					if (error != null)
					{
						Core.instance.DismissSmallModal(ref _joinModal);
						ModalParams param = new ModalParams
						{
							Type = ModalType.Error,
							Title = GetText("CLAN_ERROR_JOIN_TITLE"),
							Features = ModalFeature.Ok,
						};
						int errorModal;
                        
						// After any error it calls GetClan with an empty ID, and that callback,
						// OnEmptyClanLoaded, does nothing.
						pp.GetClan(string.Empty, OnEmptyClanLoaded);

						// An error not listed here shows no message, and the player only sees the
						// wait modal close.
						switch (error)
						{
							case "invalid":
							case "disbanded":
							case "clan_disbanded":
								param.Message = GetText("CLAN_ERROR_INVALID_ID");
                                Core.instance.ShowSmallModal(out errorModal, param);
								break;
							case "low level":
							case "clan_low_level":
								param.Message = GetText("CLAN_ERROR_LOW_LEVEL");
                                Core.instance.ShowSmallModal(out errorModal, param);
								break;
							case "full":
							case "clan_full":

								param.Message = GetText("CLAN_ERROR_FULL");
                                Core.instance.ShowSmallModal(out errorModal, param);
								// Only the full case refetches the current page, with the same
								// filter and offset.
								PlayerProfile.instance.GetClans(this.manualClanID, pageIndex * pageSize, pageSize, true, OnGetClans);
								break;
						}
					}
					else
					{
						// clanLoaded is already true when the coroutine starts, so
						// DelaySwitchToInspect skips its wait loop.
						pp.clanLoaded = true;
						pp.SetClanID(clanID);
                        StartCoroutine(DelaySwitchToInspect());
					}
					
					// Runs for both outcomes, with error null on success.
					MetaAnalytics.OnClanJoin(clanID, error);
					
					if (selectedClan != null)
					{
						selectedClan.Select(false);
						selectedClan = null;
					}
				});
			}
		}

		private void OnEmptyClanLoaded(string err)
		{
			// NOP
		}

		public void OnCreate()
		{
			// Entering create mode enables cancel, disables join and create, prefills the
			// description and minimum level, and clears the selection.
			mainAnimator.SetBool("create", true);
			createMode = true;
			cancelCreateButton.                    interactable = true;
			joinButton.                            interactable = false;
			createButton.                          interactable = false;

			oldJoinState = joinButton.             interactable;   // remember join state
			
			clanDescriptionInput.text = GetText("CONVERSATION_CLAN_NO_DESCRIPTION");
			
			if (selectedClan != null)
			{
				selectedClan.Select(false);
			}
			selectedClan = null;
	
			clanMinLevelInput.text = Constants.GameGlobals.clanDefaultMinLevel.ToString();
			
			ShowConversation();
			
		}

		public void OnCancelCreate()
		{
			mainAnimator.SetBool("create", false);
			createMode = false;
			cancelCreateButton.                    interactable = false;
			joinButton.                            interactable = oldJoinState;    // revert join state
			createButton.                          interactable = true;
			
			ShowConversation();
		}

		/// <summary>
		/// Only an empty name is rejected here, and other fields rely on the change handlers. Next
		/// the balance in the configured currency is checked. If it is short, the matching store
		/// opens with OnReturnFromCurrencyStore as the callback.
		/// </summary>
		public void OnAcceptCreate()
		{
			string sName = clanNameInput.text;
			if (string.IsNullOrEmpty(sName))
			{
				ModalParams modalParams = new ModalParams
				{
					Type = ModalType.Status,
					Title = GetText("CLAN_ERROR_CREATE_TITLE"),
					Features = ModalFeature.Ok,
                    Message = TextBible.instance.GetText("error_codes_text", "INVALID_NAME")
				};
				
				int weirdModal;
				Core.instance.ShowSmallModal(out weirdModal, modalParams);
                
				return;
			}
			
			int paymentAmount = Constants.GameGlobals.clanCreateCost;
			
			if ((Constants.GameGlobals.clanCreateCurrency == Constants.PaymentModel.Cash) ? PlayerProfile.instance.cash >= paymentAmount :
			    PlayerProfile.instance.gold >= paymentAmount)
			{
				AttemptCreate();
			}
			else
			{
				if (Constants.GameGlobals.clanCreateCurrency == Constants.PaymentModel.Cash)
				{
					Core.instance.ShowCashStore(GetText("INSUFFICIENT_CASH_MESSAGE"), OnReturnFromCurrencyStore);
				}
				else
				{
					Core.instance.ShowGoldStore(GetText("INSUFFICIENT_GOLD_MESSAGE"), OnReturnFromCurrencyStore);
				}
			}
		}

		private void OnReturnFromCurrencyStore()
		{
			// The balance is checked again after the store. If it is still short nothing happens
			// and the form stays open.
			int paymentAmount = Constants.GameGlobals.clanCreateCost;
			
			if ((Constants.GameGlobals.clanCreateCurrency == Constants.PaymentModel.Cash) ? PlayerProfile.instance.cash >= paymentAmount :
			    PlayerProfile.instance.gold >= paymentAmount)
			{
				AttemptCreate();
			}
		}

		private void AttemptCreate()
		{
			Core.instance.ShowSmallModal(out _createModal, new ModalParams
			                             {
				Type = ModalType.Status,
				Features = ModalFeature.TitlePleaseWait,
				Message = UiScreen.GetGeneralText("COMMUNICATING"),
			});

			// clanLoaded is cleared here for the same reason as in JoinClan, before "create clan"
			// is sent.
			PlayerProfile.instance.clanLoaded = false;
			PlayerProfile.instance.userData.Execute("create clan", (json) =>
				{
					int minLevel;
					// The minimum level falls back to clanDefaultMinLevel when it does not parse
					// and is clamped to clanDefaultMinLevel..100. For example, "150" becomes 100,
					// "abc" becomes the default, and "1" with a default of 5 becomes 5.
					if (!int.TryParse(clanMinLevelInput.text, out minLevel))
					{
						minLevel = Constants.GameGlobals.clanDefaultMinLevel;
					}

					json.Name("clanName").           EscapedValue(clanNameInput.text);
					json.Name("clanTag").            EscapedValue(clanTagInput.text);
					json.Name("clanDescription").    EscapedValue(clanDescriptionInput.text);
					json.Name("minLevel").           Value(Mathf.Clamp(minLevel, Constants.GameGlobals.clanDefaultMinLevel, 100));
				}, (err, recv, changes) =>
				{
					// A failure is either a transport error or a non-empty error code. A code with
					// no transport error gets its own text from error_codes_text, and any other
					// failure gets the generic create error.
					string code = PlayerProfile.instance.GetErrorCode(recv, false);

					if (err != null || !string.IsNullOrEmpty(code))
					{
						Core.instance.DismissSmallModal(ref _createModal);
						ModalParams modalParams = new ModalParams
						{
							Type = ModalType.Error,
							Title = GetText("CLAN_ERROR_CREATE_TITLE"),
							Features = ModalFeature.Ok,
						};
						
						int failedModal;
						if (string.IsNullOrEmpty(err) && !string.IsNullOrEmpty(code))
						{
							modalParams.Message = TextBible.instance.GetText("error_codes_text", code);
							Core.instance.ShowSmallModal(out failedModal, modalParams);
						}
						else
						{
							modalParams.Message = GetText("CLAN_ERROR_CREATE");
							Core.instance.ShowSmallModal(out failedModal, modalParams);
						}
						
						bool enoughLevel = (PlayerProfile.instance.Level >= Constants.GameGlobals.clanCreateMinLevel);
						createButton.interactable = enoughLevel;
						createLocked.SetActive(!enoughLevel);
						
						// cancelCreateButton is re-enabled after UpdateContents because
						// UpdateContents disables it, and createMode is left on so the form stays
						// usable.
						UpdateContents();
						cancelCreateButton.interactable = true;
					}
					else
					{
						joinButton.                            interactable = false;
						createButton.                          interactable = false;

						ParseNode resultKey;
		                // A reply with a clanID loads the new clan and continues in
		                // SuccesfullyCreatedClan. Without one, the modal and form are closed and
		                // the list and currency are refreshed.
		                if (recv.TryGetValue("clanID", out resultKey))
		                {
							string clanID = resultKey.value.ToString();
							PlayerProfile.instance.GetClan(clanID, SuccesfullyCreatedClan);
							MetaAnalytics.OnCreateClan(clanID);
						}
						else
						{
							Core.instance.DismissSmallModal(ref _createModal);
							mainAnimator.SetBool("create", false);
							
							UpdateContents();
							Core.instance._navBars.UpdateCurrency(true);
						}
					}
				});
		}
		
		/// <summary>
		/// err is not inspected here. It dismisses the create modal, closes the form, marks the
		/// clan loaded, refreshes currency and starts the switch.
		/// </summary>
		private void SuccesfullyCreatedClan(string err)
		{
			Core.instance.DismissSmallModal(ref _createModal);
			mainAnimator.SetBool("create", false);
			PlayerProfile.instance.clanLoaded = true;
			Core.instance._navBars.UpdateCurrency(true);
			StartCoroutine(DelaySwitchToInspect());
		}
		
		/// <summary>
		/// Yields a frame each pass until clanLoaded is true, then resets a connected chat
		/// switchboard, dismisses the join modal and raises RequestClans if a listener is set.
		/// </summary>
		private System.Collections.IEnumerator DelaySwitchToInspect()
		{
			while (!PlayerProfile.instance.clanLoaded)
			{
				yield return null;
			}

			if (Core.instance.Switchboard != null)
			{
				ChatSwitchboard switchboard = Core.instance.Switchboard;
				if (switchboard.Connected)
				{
					switchboard.ResetConnection();
				}
			}
			
			Core.instance.DismissSmallModal(ref _joinModal);
			if (eventListener != null)
				eventListener.OnEvent(Noteable.RequestClans);
		}
		
		protected override void Update()
		{
			base.Update();
			
			// The countdown runs only with no filter and outside create mode.
			if (string.IsNullOrEmpty(manualClanID) && !createMode)
			{
		        refreshTime -= Time.deltaTime;
				if (refreshTime <= 0.0f)
				{
					// Adding the rate instead of assigning keeps any overshoot; for example, -0.02
					// becomes 59.98. OnGetClans later sets it back to the full rate.
					refreshTime += REFRESH_RATE;
					UpdateContents();
				}
			}
			
			if (keyboard != null && keyboard.done)
			{
				// A cancelled keyboard discards its text. In both cases the reference is cleared
				// so the result is handled once.
				if (!keyboard.wasCanceled)
				{
					manualClanID = keyboard.text;
					pageIndex = 0;
					refreshTime = REFRESH_RATE;
					UpdateContents();
				}

				keyboard = null;
			}
		}
		
		/// <summary>
		/// Uses the same reset as the keyboard path. Empty text clears the filter and resumes
		/// automatic refresh.
		/// </summary>
		public void OnManualFilter(string text)
		{
			manualClanID = text;
			pageIndex = 0;
			refreshTime = REFRESH_RATE;
			UpdateContents();						
		}
	}
}
