/*
 * Drives the store screen for the player's clan: the header, rank, effort progress, member list,
 * clan chat and leader management. Showing the screen joins the chat, resets the timers and
 * selection, and checks whether the player was kicked. Update refreshes the effort text every
 * second, syncs clan data once the effort period ends, and reloads everything every 60 seconds.
 * UpdateState fills the header and requests member profiles, and OnClanMemberResponse sorts and
 * lays out the rows, then compares them with cachedFriendIDs to announce joins and leaves in chat.
 * Each server action shows a spinner whose handle field is dismissed in that action's callback.
 */
using Brameren;
using static Brameren.Dataset;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace DALBEVEL
{
	public class ClanInspect : StoreScreen
	{
		/// <summary>
		/// Seconds between effort text refreshes in Update.
		/// </summary>
		private const float EFFORT_UPDATE_SEC = 1.0f;
        /// <summary>
        /// Seconds between full reloads in Update, each of which refetches members.
        /// </summary>
        private const float REFRESH_UPDATE_SEC = 60f;

        /// <summary>
        /// Last accepted values of the edit fields. A change handler writes the stored value back
        /// when new input fails validation, so a rejected keystroke is undone.
        /// </summary>
        private string previousInput = string.Empty;
		private string previousTag = string.Empty;
        private string previousMOTD = string.Empty;
        /// <summary>
        /// Last MOTD pushed to chat, so each message is shown once. It is cleared on invoke, so the
        /// current MOTD reappears in the freshly cleared chat.
        /// </summary>
        private string lastShownMOTD = string.Empty;
        private string previousDescription = string.Empty;

		/// <summary>
		/// Party chosen by the latest join or create; written by OnJoinParty and by the create
		/// callback.
		/// </summary>
		public static string partyID { get; private set; }

		public Text clanName;
        public Text clanID;
		public Text clanRank;
		public ScrollRect memberScroll;
		public GameObject memberContent;
		public ClanMemberRow rowTemplate;
		public GameObject gettingMembers;
		public Button createPartyButton;
		public Button joinPartyButton;
		public Button kickMemberButton;
		public Button setLeaderButton;
		public Button acceptChangesButton;
		public Button cancelChangesButton;
		public GameObject manageClanButton;
		public GameObject leaveClanButton;
		public InputField clanNameInput;
		public InputField clanTagInput;
		public InputField clanDescriptionInput;
		public InputField clanMODTInput;
		public InputField clanMinLevelInput;
		public Text effortText;
		public Text effortTime;
		public Text topReward;
		public GameObject [] effortIcon;

		/// <summary>
		/// True until the first member response is processed; join and leave lines are suppressed
		/// while cachedFriendIDs is first filled.
		/// </summary>
		private bool firstTime = true;
		/// <summary>
		/// Set once the player confirms leaving. UpdateState then returns early, and the kick path
		/// skips its popup. Reset on invoke.
		/// </summary>
		private bool leftClan = false;
		private bool clanLeader = false;
		public ClanChat clanChat;
		private bool manageMode = false;
		/// <summary>
		/// True while OnManageClan fills the input fields, so the change handlers fired by those
		/// assignments leave the accept button disabled.
		/// </summary>
		private bool initManageMode = false;
		private ClanMemberRow selectedMember = null;
		/// <summary>
		/// Member IDs from the previous response, compared with the next list to detect joins and
		/// leaves. Cleared on kick or leave.
		/// </summary>
		private List<int> cachedFriendIDs = null;
		/// <summary>
		/// Both timers start at their full interval, so the first Update refreshes at once.
		/// </summary>
		private float accEffortTime = EFFORT_UPDATE_SEC;
        private float accRefreshTime = REFRESH_UPDATE_SEC;

		/// <summary>
		/// Modal handles, passed by ref to DismissSmallModal when a request finishes.
		/// </summary>
		protected int _leaveModal;
		protected int _disbandModal;
		protected int _leaderModal;
		protected int _kickModal;
		protected int _joinModal;
		protected int _createModal;
		protected int _acceptModal;

		protected override void PerformInvoke()
		{
			// Per-visit flags are reset, so the first member list of this visit is not announced
			// as joins.
			firstTime = true;
			leftClan = false;

            base.PerformInvoke();

			// The list stays hidden behind the loading indicator until OnClanMemberResponse.
			memberContent.SetActive (false);

			gettingMembers.SetActive(true);
			clanChat.JoinChat();
			PlayerProfile pp = PlayerProfile.instance;
			pp.SetActivity (string.Empty);

			if(selectedMember != null)
			{
				selectedMember.Select(false);
				selectedMember = null;
			}

			accEffortTime = EFFORT_UPDATE_SEC;
            accRefreshTime = REFRESH_UPDATE_SEC;
            // Emptying this forces UpdateMOTD to post the current message into the chat that
            // JoinChat just cleared.
            lastShownMOTD = string.Empty;

            UpdateMOTD();

			memberScroll.verticalNormalizedPosition = 1.0f;
			string str = pp.currentClanTopPrizeGlobal;
			// Shows the part after the first colon: "gold:500" shows "500".
			topReward.text = !string.IsNullOrEmpty(str) ? str.Split(':')[1] : string.Empty;
			UpdateEffortText ();
            // For a player removed while away, the popup's OK requests the clan list. The flag is
            // then cleared so the popup appears once.
            pp.CheckIfKickedFromClan();
            if (pp.kickedFromClan)
            {
                if (cachedFriendIDs != null)
                {
                    cachedFriendIDs.Clear();
                }
                int modalID;
                ModalParams mp = new ModalParams();
                mp.Type = ModalType.Status;
                mp.Features = ModalFeature.Ok;
                mp.Title = TextBible.instance.GetText("store_text", "CLAN_KICKED_POPUP_TITLE");
                mp.Message = string.Format(TextBible.instance.GetText("store_text", "CLAN_KICKED_POPUP_MESSAGE"), pp.clanName);
                mp.OnPositveAction = delegate{
                    eventListener.OnEvent(Noteable.RequestClans);
                };
                Core.instance.ShowSmallModal(out modalID, mp);
                pp.kickedFromClan = false;
            }
		}

		private void UpdateEffortText()
		{
			PlayerProfile pp = PlayerProfile.instance;
			string str = StoreScreen.GetText("CLAN_EFFORT");
			this.effortText.text = string.Format(str, StoreScreen.GetText(pp.clanCurrentEffort));
			
			// Both times are converted from milliseconds to whole seconds before the remaining
			// time is formatted.
			int now = (int)(TimeHelper.now / Constants.MillisecondsInSecond);
			int nextReset = (int)(pp.clanEffortEndDate / Constants.MillisecondsInSecond);

			float showPercentage = 0;
			effortTime.text = Constants.FormatProgress(Constants.AchievementProgressFormat.TimeDifference, "greater than", now, nextReset, out showPercentage );
			
			if (effortIcon != null) {
				string pp_effort = PlayerProfile.instance.clanCurrentEffort;
				// Only the icon whose index matches the current effort level stays active.
				int icon_index = PlayerProfile.convertEffortToIndex (pp_effort);
				
				for (int i = 0; i < effortIcon.Length; i++) {
					if (effortIcon != null) {
						effortIcon[i].SetActive(icon_index == i);
					}
				}
			}

		}

		protected override void Update ()
		{
            accEffortTime += Time.deltaTime;
            accRefreshTime += Time.deltaTime;
            if (accEffortTime >= EFFORT_UPDATE_SEC)
			{
				// Subtracting the interval instead of zeroing keeps leftover time, so refreshes
				// hold a one-second cadence.
				accEffortTime -= EFFORT_UPDATE_SEC;
                UpdateEffortText ();
                int now = (int)(TimeHelper.now / Constants.MillisecondsInSecond);
                int nextReset = (int)(PlayerProfile.instance.clanEffortEndDate / Constants.MillisecondsInSecond);
                // Once the period end has passed, clan data is synced and the screen reloaded in
                // the callback. This repeats every second until the synced end date lies ahead of
                // now.
                if (now > nextReset)
                {
                    PlayerProfile.instance.clanData.Sync(delegate (string err, Dictionary<string, ParseNode> recv, List<DataChange> changes)
                    {
                        UpdateContents();
                    });
                }
			}
            if (accRefreshTime >= REFRESH_UPDATE_SEC)
            {
                accRefreshTime -= REFRESH_UPDATE_SEC;
                UpdateContents();
            }
		}

		protected override void PerformDismiss ()
		{
			base.PerformDismiss ();
			// Leaves the chat room and returns the animator to the non-leader layout.
			clanChat.LeaveChat();
			mainAnimator.SetBool ("leader", false);
		}

		protected override void ResetDismissedComponents ()
		{
			StartCoroutine (DoResetDismissedComponents());
		}

		/// <summary>
		/// Resets all six button animators, waits 0.1 s, then reports the dismissal.
		/// </summary>
		private IEnumerator DoResetDismissedComponents()
		{
			createPartyButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			joinPartyButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			kickMemberButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			setLeaderButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			acceptChangesButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			cancelChangesButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
			yield return new WaitForSeconds(0.1f);
			OnDismissed();
		}

		public override bool OnBackButtonPressed ()
		{
			bool handled = false;
            // The back press is consumed only in manage mode, where it cancels edits. Returning
            // false lets the caller handle it otherwise.
            if (manageMode)
            {
                OnCancelChanges();
                handled = true;
            }

			return handled;
		}

		public override void OnPlayerProfileUpdated (PlayerProfile pp)
		{
			base.OnPlayerProfileUpdated (pp);
			// Read before CheckIfKickedFromClan, which may change membership.
			bool wasInClan = pp.inClan;
			pp.CheckIfKickedFromClan();
			if (pp.kickedFromClan && eventListener != null)
			{
				// Closes any disband spinner, because a successful disband arrives here as a kick.
				Core.instance.DismissSmallModal(ref _disbandModal);
				if (cachedFriendIDs != null)
				{
					cachedFriendIDs.Clear();
				}
                // The popup appears only when someone else removed the player. A leader who
                // disbanded, or a player who chose to leave, goes straight to the clan list.
                if (!clanLeader && !leftClan)
                {
					int modalID;
					ModalParams mp = new ModalParams();
					mp.Type = ModalType.Status;
					mp.Features = ModalFeature.Ok;
					mp.Title = StoreScreen.GetText( "CLAN_KICKED_POPUP_TITLE");
	                mp.Message = string.Format( StoreScreen.GetText( "CLAN_KICKED_POPUP_MESSAGE"), pp.clanName);
	                mp.OnPositveAction = delegate{
	                    eventListener.OnEvent(Noteable.RequestClans);
	                };
	                Core.instance.ShowSmallModal(out modalID, mp);
                }
                else
                {
                    eventListener.OnEvent(Noteable.RequestClans);
                }
				
				pp.kickedFromClan = false;
			}
			else if (wasInClan && pp.clanLoaded )
            {
                // Still in a loaded clan: the header and members are refreshed, and a new MOTD is
                // posted.
                UpdateState(true);
                UpdateMOTD();
            }
		}

		protected void UpdateMemberList ()
		{
			PlayerProfile pp = PlayerProfile.instance;
			// Kick stays disabled, and the list stays hidden, until the profiles return.
			kickMemberButton.interactable = false;

			memberContent.SetActive (false);
			gettingMembers.SetActive (true);

			pp.GetClanMemberPublicProfiles (OnClanMemberResponse);
		}

		private void UpdateMOTD()
		{
			string msg = PlayerProfile.instance.clanMOTD;
            if (lastShownMOTD != msg)
            {
                // An empty MOTD is recorded but not posted, so a later non-empty one still
                // appears.
                if (!string.IsNullOrEmpty(msg))
                {
                    clanChat.ShowStatusMessage(string.Format(StoreScreen.GetText("CLAN_MOTD_PREFIX"), msg));
                }
                lastShownMOTD = msg;
            }
		}

		protected override void UpdateContents ()
		{
			UpdateState (true);
		}

		private void UpdateState (bool fetchMembers= true)
		{
			if (leftClan){
				return;
			}
			PlayerProfile pp = PlayerProfile.instance;
			
			// Every action button starts disabled. OnClanMemberResponse re-enables create party,
			// and member selection enables the others.
			createPartyButton.interactable = false;
			joinPartyButton.interactable = false;
			kickMemberButton.interactable = false;
			setLeaderButton.interactable = false;
			acceptChangesButton.interactable = false;
			cancelChangesButton.interactable = false;
			
			clanName.text = pp.clanName+"  " + pp.clanTag;
            clanID.text = string.Format(StoreScreen.GetText("CLAN_ID"), pp.clanID);
			var str = UiScreen.GetGeneralText("CLAN_RANK");
            // clanRank is zero-based: -1 shows the TBD text, and rank 0 shows "1".
            clanRank.text = string.Format(str, pp.clanRank == -1 ? UiScreen.GetGeneralText("CLAN_RANK_TBD") : (pp.clanRank+1).ToString());
			
			// Leaders see the manage button; everyone else sees leave.
			clanLeader = (pp.clanLeader == pp.publicID);
			manageClanButton.SetActive (clanLeader);
			leaveClanButton.SetActive (!clanLeader);
			
			if( ! leftClan )
			{
				if (fetchMembers){
					// Clan data is flagged dirty before member profiles are requested; the reply
					// lands in OnClanMemberResponse.
					pp.clanDirty = true;
					pp.GetClanMemberPublicProfiles (OnClanMemberResponse);
				}
			}
			
		}

		private void OnClanMemberResponse()
		{
			PlayerProfile pp = PlayerProfile.instance;
			List<int> members = pp.clanMembers;
			memberContent.SetActive (true);
			gettingMembers.SetActive (false);
			int childCount = members.Count;

			memberContent.SetActive (true);
			
			bool containsX;
			bool containsY;
			// Members with loaded profiles come first, by descending score. Score ties, and
			// members without profiles, order by ID with the larger ID first. For profiled members
			// 3 (score 10) and 8 (score 10), plus unprofiled member 5, the order is 8, 3, 5.
			members.Sort( delegate(int x, int y) {
				containsX = pp.clanMemberProfiles.ContainsKey (x);
				containsY = pp.clanMemberProfiles.ContainsKey (y);
				
				if (!containsX && !containsY)
				{
					return (x<=y)? 1:-1;
				}
				else if(!containsX && containsY)
				{
					return 1;
				}
				else if(containsX && !containsY)
				{
					return -1;
				}
				else
				{
					int xScore = pp.clanMemberProfiles[x].Score;
					int yScore = pp.clanMemberProfiles[y].Score;
					
					if(xScore > yScore)
					{
						return -1;
					}	
					if(xScore < yScore)
					{
						return 1;
					}
					
					return (x<=y)? 1:-1;
				}
			});

			// Keeps the previously selected member so the rebuilt row can be selected again.
			PlayerPublicProfile selectedMemberProfile = selectedMember != null? selectedMember.member : new PlayerPublicProfile();
			
			int iter = 0;
			foreach (int member in members)
			{
				// Rows are reused by index, and a new row is instantiated only when the children
				// run out. A member without a loaded profile still takes an index, but its row is
				// not configured.
				if (iter >= memberContent.transform.childCount) {
					ClanMemberRow row_memeberProfile = Object.Instantiate (rowTemplate) as ClanMemberRow;
					row_memeberProfile.transform.SetParent (memberContent.transform, false);
				}

				if (pp.clanMemberProfiles.ContainsKey(member))
				{
					var row = memberContent.transform.GetChild(iter).gameObject.GetComponent<ClanMemberRow>();
					row.gameObject.SetActive(true);
					PlayerPublicProfile p = pp.clanMemberProfiles[member];
					row.Configure(p, p.PlayerID.ToString() == pp.clanLeader, onDown: null, onUp:null,  onClick:OnMemberClick);

					if(p.PlayerID == selectedMemberProfile.PlayerID)
					{
						// Restores the selection, which also re-evaluates the button states.
						OnMemberClick(0f, row);
					}
				}
				
				iter++;
			}

			// Rows left over from a longer previous list are hidden, not destroyed.
			for (; iter < memberContent.transform.childCount; iter++) {
				var row = memberContent.transform.GetChild(iter).gameObject.GetComponent<ClanMemberRow>();
				row.gameObject.SetActive(false);
			}

			
			createPartyButton.interactable = true;
			if (cachedFriendIDs == null) {
				// Capacity comes from the maximum clan size.
				cachedFriendIDs = new List<int> (Constants.GameGlobals.clanMaxMembers);
			}
			
			// Find new entries
			string str;
			foreach(int member in members)
			{
				// Each unseen ID is cached. A join line is posted only after the first response,
				// and only when a nickname is known.
				if (!cachedFriendIDs.Contains(member))
				{
                    cachedFriendIDs.Add(member);
                    if (!firstTime && pp.clanMemberProfiles.ContainsKey(member))
					{
						str = pp.clanMemberProfiles[member].Nickname;
						clanChat.ShowStatusMessage(string.Format( StoreScreen.GetText("CLAN_JOIN_MESSAGE"), str));
					}
				}
			}
			
			// Find entries that left
			int i = 0;
			// The index advances only when nothing is removed, because Remove shifts later entries
			// down. With a cache of [5, 7, 9] and members [9], entries 5 and 7 are both removed at
			// index 0, and 9 is kept.
			while (i < cachedFriendIDs.Count)
			{
				int member = cachedFriendIDs[i];
				if (!members.Contains(member))
				{
					cachedFriendIDs.Remove(member);
                    if (!firstTime && pp.clanMemberProfiles.ContainsKey(member))
					{
						str = pp.clanMemberProfiles[member].Nickname;
						clanChat.ShowStatusMessage( string.Format( StoreScreen.GetText("CLAN_LEAVE_MESSAGE"), str));
					}
				} else {
					++i;
				}
			}
			firstTime = false;
		}

		protected void OnMemberClick(float druation, ClanMemberRow member)
		{
			if(selectedMember != null)
			{
				selectedMember.Select(false);
			}

			selectedMember = member;
			selectedMember.Select(true);
						
			var publicProfile = member.member;
			string playerID = publicProfile.PlayerID.ToString();
			var pp = PlayerProfile.instance;
			PlayerProfile.ClanMemberActivity memberActivity = default(PlayerProfile.ClanMemberActivity);
			if (pp.ClanMemberActivities != null && pp.ClanMemberActivities.ContainsKey (playerID)) {
				memberActivity = pp.ClanMemberActivities [playerID];
			}
			
			joinPartyButton.interactable = member.isPartyOwner && memberActivity.canJoin;
			
			if (manageMode)
			{
				var member_profile = member.member;
				bool member_activity = (member_profile.PlayerID.ToString() != pp.publicID);
				kickMemberButton.interactable = member_activity;
				setLeaderButton.interactable = member_activity;
			}
		}

		public void OnManageClan()
		{
			manageMode = true;
			// Setting the input texts fires the change handlers, and this flag keeps those
			// handlers from enabling accept.
			initManageMode = true;
			mainAnimator.SetBool ("leader", true);
			kickMemberButton.interactable = false;
			acceptChangesButton.interactable = false;
			cancelChangesButton.interactable = true;
			
			createPartyButton.interactable = false;
			joinPartyButton.interactable = false;

			var pp = PlayerProfile.instance;
			clanNameInput.text = pp.clanName ?? string.Empty;
			clanTagInput.text = pp.clanTagRaw ?? string.Empty;	// Clan names seem to be initialized with their tags (when available) but not always so do a null-check to prevent errors
			clanDescriptionInput.text = pp.clanDescription;
			clanMODTInput.text = pp.clanMOTD;
			// The limit is raised to 4 while the level and a trailing space are written, then set
			// back to 3 for typing.
			clanMinLevelInput.characterLimit = 4;
			clanMinLevelInput.text = pp.clanMinLevel.ToString() + " ";
			clanMinLevelInput.characterLimit = 3;

			if(selectedMember != null)
			{
				selectedMember.Select(false);
				selectedMember = null;
			}
			initManageMode = false;
		}

		public void OnClanNameChange(string change)
		{
			string newvalue = change;
			// Valid input replaces previousInput. Invalid input is overwritten with the last valid
			// name, and the same pattern holds for the tag, MOTD and description handlers.
			bool isValid = RegexHelper.IsValidNickName(newvalue, false);
			if(isValid)
				previousInput = newvalue;
			
			clanNameInput.text = previousInput;
			OnClanInfoChange(change);
		}

		public void OnClanTagChange(string change)
		{
			string newValue = change;
			if(RegexHelper.IsValidClanTag(newValue))
			{
				previousTag = newValue;
			}
			clanTagInput.text = previousTag;
			OnClanInfoChange(change);
		}

		public void OnClanMOTDChange(string change)
		{
			string newValue = change;
			if (RegexHelper.IsValidMOTD(newValue)) {
				previousMOTD = newValue;
			}
			clanMODTInput.text = previousMOTD;
			OnClanInfoChange(change);
		}

		public void OnClanDescriptionChange(string change)
		{
			string newValue = change;
			if (RegexHelper.IsValidDescription(newValue)) {
				previousDescription = newValue;
			}
			clanDescriptionInput.text = previousDescription;
			OnClanInfoChange(change);
		}

		public void OnClanInfoChange(string change)
		{
			// Any edit after the fields are initialized enables accept.
			if(!initManageMode)
				acceptChangesButton.interactable = true;
		}

		/// <summary>
		/// Shows a wait spinner and returns its handle for a later DismissSmallModal.
		/// </summary>
		private void ShowModalSmall(out int handle)
		{
			ModalParams mp = new ModalParams();
			mp.Type = ModalType.Status;
			mp.Features = ModalFeature.Spinner  | ModalFeature.TitlePleaseWait;
			mp.Message = UiScreen.GetGeneralText("COMMUNICATING");
			Core.instance.ShowSmallModal(out handle, mp);
		}

		public void OnLeaveClan()
		{
			int modalID;
			ModalParams mp = new ModalParams();
			mp.Type = ModalType.Status;
			mp.Features = ModalFeature.Yes | ModalFeature.No | ModalFeature.TitleConfirm;
			mp.Message = UiScreen.GetGeneralText("ARE_YOU_SURE_LEAVE");
			mp.OnPositveAction = OnActuallyLeaveClan;
			Core.instance.ShowSmallModal(out modalID, mp);
		}

		private void OnActuallyLeaveClan()
		{
			// Set before the request, so UpdateState stops redrawing and the kick path skips its
			// popup.
			leftClan = true;
			ShowModalSmall (out _leaveModal);

			PlayerProfile pp = PlayerProfile.instance;
			pp.LeaveClan(delegate (string err)
			             {
                Core.instance.DismissSmallModal(ref _leaveModal);
                Core.instance.DismissSmallModal(ref _disbandModal);

                // Reset now that we've left the clan so we can re-join it later with clean slate
                if (string.IsNullOrEmpty(err))
                {
                    if (cachedFriendIDs != null)
                    {
                        cachedFriendIDs.Clear();
                    }


                    // The chat connection is reset only after a successful leave.
                    if (Core.instance.Switchboard != null)
                    {
                        ChatSwitchboard sb = Core.instance.Switchboard;
                        if (sb.Connected)
                        {
                            sb.ResetConnection();
                        }
                    }
                }
			});
		}

		public void OnDisbandClan()
		{
			int modalID;
			ModalParams mp = new ModalParams();
			mp.Type = ModalType.Status;
			mp.Features = ModalFeature.TitleConfirm | ModalFeature.Ok | ModalFeature.No;
			mp.Message = UiScreen.GetGeneralText("ARE_YOU_SURE_DISBAND");
			mp.OnPositveAction = ProceedWithDisband;
			Core.instance.ShowSmallModal(out modalID, mp);
		}

		private void ProceedWithDisband()
		{
			ShowModalSmall (out _disbandModal);
			// On success the disband spinner is dismissed from OnPlayerProfileUpdated when the kick
			// state arrives; on error it is dismissed in this callback.
			manageMode = false;

			PlayerProfile pp = PlayerProfile.instance;
        	pp.DisbandClan(delegate (string err)
                {
            		if (!string.IsNullOrEmpty(err))
            		{
            			Core.instance.DismissSmallModal(ref _disbandModal);
            			return;
            		}
            		// After a successful disband, a connected switchboard is reset.
            		if (Core.instance.Switchboard != null)
            		{
            			ChatSwitchboard sb = Core.instance.Switchboard;
            			if (sb.Connected)
            			{
            				sb.ResetConnection();
            			}
            		}
            	});
		}

        public void OnSetLeader()
        {
            if (selectedMember != null)
            {
                ModalParams mp = new ModalParams();
                mp.Type = ModalType.Status;
                mp.Features = ModalFeature.Yes | ModalFeature.No | ModalFeature.TitleConfirm;
                mp.Message = string.Format(UiScreen.GetGeneralText("ARE_YOU_SURE_SET_LEADER"), selectedMember.member.Nickname);
                mp.OnPositveAction = OnActuallySetLeader;
                // This handle belongs to the confirmation; OnActuallySetLeader then stores the
                // spinner in the same field.
                Core.instance.ShowSmallModal(out _leaderModal, mp);
            }
        }

		
		private void OnActuallySetLeader()
		{
			ShowModalSmall (out _leaderModal);
			PlayerProfile pp = PlayerProfile.instance;
			// Whether or not the request fails, manage mode ends and the screen reloads.
			pp.SetClanLeader(selectedMember.member.PlayerID.ToString(), delegate (string err){
				Core.instance.DismissSmallModal(ref _leaderModal);
				mainAnimator.SetBool("leader", false);
				manageMode = false;
				UpdateContents();
			});
		}
		
		public void OnKickMember()
		{
			if (selectedMember != null)
			{
				ModalParams mp = new ModalParams();
				mp.Type = ModalType.Status;
				mp.Features = ModalFeature.Yes | ModalFeature.No | ModalFeature.TitleConfirm;
				mp.Message = string.Format(UiScreen.GetGeneralText("ARE_YOU_SURE_KICK"), selectedMember.member.Nickname);
				mp.OnPositveAction = OnActuallyKickMember;
				Core.instance.ShowSmallModal(out _kickModal, mp);
			}
		}
		
		private void OnActuallyKickMember()
		{
			// The confirmation is closed before its handle field is reused for the spinner.
			Core.instance.DismissSmallModal(ref _kickModal);
			ShowModalSmall (out _kickModal);
			PlayerProfile pp = PlayerProfile.instance;
			pp.KickClanMember(selectedMember.member.PlayerID, delegate (string err){
				Core.instance.DismissSmallModal(ref _kickModal);
				setLeaderButton.interactable = false;
			});
		}

		public void OnJoinParty()
		{
			OnJoinParty (string.Empty, false);
		}

		public void OnJoinParty( string partyId, bool reset)
		{
			// With no ID given, the party created by the selected member is looked up by that
			// member's ID. This needs a selection and a matching entry.
			if(string.IsNullOrEmpty(partyId))
			{
		        if (PlayerProfile.instance.PartiesByCreator != null)
		        {
		            partyID = PlayerProfile.instance.PartiesByCreator[selectedMember.member.PlayerID.ToString()].partyID;
		        }
			}
			else
			{
				partyID = partyId;
			}

			// Nothing happens when no party is known.
			if (string.IsNullOrEmpty (partyID))
				return;

			ShowModalSmall (out _joinModal);
			if(eventListener != null)
				eventListener.OnEvent(Noteable.CreatingOrJoiningParty);
            Matchmaking.matchRole = GameRole.Thief;

            // While the party has a pending action, a coroutine checks each frame and joins once
            // it clears.
            if (PlayerProfile.instance.Party.pendingAction != Party.PendingAction.None)
            {
            	StartCoroutine(WaitJoinParty(partyId, reset));
            }
            else
            {
            	FinishJoinParty(partyId, reset);
        	}
        }

        private IEnumerator WaitJoinParty(string partyId, bool reset)
        {
        	while (PlayerProfile.instance.Party.pendingAction != Party.PendingAction.None)
        	{
        		yield return null;
        	}

        	FinishJoinParty(partyId, reset);

        }

        private void FinishJoinParty(string partyId, bool reset)
        {
			MatchPersona persona = MatchPersona.GetLocalPersona(Matchmaking.matchRole);
		    // Joins the party stored in the static partyID, using the persona for the current
		    // match role.
		    PlayerProfile.instance.Party.JoinParty(partyID, reset, persona, OnJoinedOrCreated);

			MetaAnalytics.OnJoinClanParty(PlayerProfile.instance.clanID, partyID);
        }

		public void OnCreateParty()
		{
			PlayerProfile pp = PlayerProfile.instance;

			// A player who already created a party announces it and rejoins with reset true,
			// instead of creating another.
			if (pp.PartiesByCreator != null && pp.PartiesByCreator.ContainsKey(pp.publicID))
			{
				clanChat.PostStatusMessage(string.Format(UiScreen.GetGeneralText("CHAT_STARTED_PARTY"), PlayerProfile.instance.nick));
			    OnJoinParty(pp.PartiesByCreator[pp.publicID].partyID, true);
			}
			else if (eventListener != null)
			{
				ShowModalSmall(out _createModal);
				eventListener.OnEvent(Noteable.CreatingOrJoiningParty);
				// Otherwise the server is asked to create a party for the player's ID. On error
				// the spinner closes. On success the partyID is read from the reply, empty if
				// absent, and joined.
				pp.clanData.Execute("create party", json => { json.Name("userID").Value(PlayerProfile.instance.publicID); }, delegate(string error, Dictionary<string, ParseNode> recv, List<DataChange> changes)
				                    {
					if(error != null) {
						Brameren.Debug.LogError(error);
						Core.instance.DismissSmallModal(ref _createModal);
					} else {
						string partyID = string.Empty;
						ParseNode parsed;
						if(recv.TryGetValue("partyID", out parsed))
						{
							partyID = parsed.value.ToString();
						}
						ClanInspect.partyID = partyID;
						
						Matchmaking.matchRole = GameRole.Thief;				
						clanChat.PostStatusMessage(string.Format(UiScreen.GetGeneralText("CHAT_STARTED_PARTY"), PlayerProfile.instance.nick));

						MatchPersona persona = MatchPersona.GetLocalPersona(Matchmaking.matchRole);
						PlayerProfile.instance.Party.JoinParty(partyID, true, persona, OnJoinedOrCreated);

						MetaAnalytics.OnCreateClanParty(pp.clanID, partyID);
					}
				});
			}
		}

		private void OnJoinedOrCreated(bool success)
		{
			// Both spinners are dismissed, since either path may have opened one. The stay flag is
			// set before the event is raised.
			Core.instance.DismissSmallModal(ref _createModal);
			Core.instance.DismissSmallModal(ref _joinModal);
			if (success) {
				stayInPartyOnTransition = true;
				eventListener.OnEvent(Noteable.CreateOrJoinParty);
			}
		}

		public void OnSeeLeaderboards()
		{
			if (eventListener != null)
			{
				eventListener.OnEvent(Noteable.RequestCartelLeaderboards);
			}
		}

		public void OnCancelChanges()
		{
			// Leaves manage mode without sending anything. The edited inputs keep their text until
			// OnManageClan refills them.
			mainAnimator.SetBool ("leader", false);
			manageMode = false;
			kickMemberButton.interactable = false;
			acceptChangesButton.interactable = false;
			cancelChangesButton.interactable = false;
			createPartyButton.interactable = true;

			if(selectedMember != null)
			{
				selectedMember.Select(false);
				selectedMember = null;
			}
		}

		public void OnAcceptChanges()
		{
			kickMemberButton.interactable = false;
			acceptChangesButton.interactable = false;
			cancelChangesButton.interactable = false;
			if(selectedMember != null)
			{
				selectedMember.Select(false);
				selectedMember = null;
			}
			ShowModalSmall (out _acceptModal);
			PlayerProfile pp = PlayerProfile.instance;
			// The minimum level is clamped between the game default and 100. Text that is not a
			// number keeps the current minimum level.
			int minLevel;
			if (!int.TryParse(clanMinLevelInput.text, out minLevel))
				minLevel = pp.clanMinLevel;
			// The level text written by OnManageClan ends in a space, and int.TryParse accepts
			// that trailing space under its default style. "150" is sent as 100. The spinner
			// closes and manage mode ends even on error, but the screen refreshes only on success.
			pp.ChangeClanInfo(clanDescriptionInput.text, clanMODTInput.text, Mathf.Clamp(minLevel, Constants.GameGlobals.clanDefaultMinLevel, 100), delegate(string err)
	                  {
							Core.instance.DismissSmallModal(ref _acceptModal);
							mainAnimator.SetBool("leader", false);
							manageMode = false;
			                if(string.IsNullOrEmpty(err))
							{
								UpdateContents();
							}
						});
						
		}
	}
}
