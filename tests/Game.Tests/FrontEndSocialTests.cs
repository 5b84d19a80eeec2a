using System;
using System.Collections.Generic;
using Brameren;
using DALBEVEL;
using DeltaDNA;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.FrontEnd;
using static Game.Tests.Services;

namespace Game.Tests {
	/// <summary>Achievements, leaderboards and events, seasons, daily rewards, inbox, friends, clans, chat, options.</summary>
	[Collection("Host")]
	public class FrontEndSocialTests {
		/// <summary>The shown children of a list, as components of a type.</summary>
		static List<T> Shown<T>(Component list) where T : Component {
			var items = new List<T>();
			foreach (Transform t in list.transform)
				if (t.gameObject.activeSelf && t.GetComponent<T>())
					items.Add(t.GetComponent<T>());
			return items;
		}

		/// <summary>A reward row as the achievement, daily reward and inbox prefabs hold it.</summary>
		static RewardPanel RewardPrefab(Transform parent) {
			var panel = Child<RewardPanel>(parent, "reward");
			panel.gameObject.AddComponent<Image>();
			panel._cashSprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
			return Wire(panel);
		}

		// Opening the achievements notifies the unlocks the server reports; a completed
		// achievement waits with its reward message; claiming it sends the message's claim and the
		// claim button goes.
		[Fact]
		public void AchievementRewardIsClaimedFromTheList() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "achievements", Builds<Achievements>(a => {
				a.AchievementsPanelPrefab = Child<AchievementButton>(a.transform, "button");
				a.AchievementsPanelPrefab._button = a.AchievementsPanelPrefab.gameObject.AddComponent<Button>();
				Wire(a.AchievementsPanelPrefab);
				a.RewardPanelPrefab = RewardPrefab(a.transform);
			}) } }, ",\"message_7\":{\"id\":7,\"ctg\":\"a\",\"text\":\"ach_played_1\",\"items\":{\"cash\":1000}}" +
				",\"achievements\":{\"completed\":{\"ach_played_1\":1}},\"stats\":{\"played\":12}");
			server.held.Add("refresh achievements");
			director.currentScreen.eventListener.OnEvent(Noteable.Achievements);
			var screen = director.Reach<Achievements>("_achievements");
			var notified = new List<NotificationData>();
			Core.instance._notifications.OnNotificationShown += notified.Add;
			Until(() => server.Last("refresh achievements") != null);
			server.Answer("refresh achievements", "{\"_custom\":{\"newAchievements\":[\"ach_played_1\"]}}");
			Host.Step();
			Core.instance._notifications.ShowNotification();
			Assert.Equal(Constants.FindAchievement("ach_played_1").unlockedMessage, Assert.Single(notified).Message);

			// Only the first (bronze) standard achievements are listed.
			var list = Shown<AchievementButton>(screen.AchievementContainer.transform);
			Assert.All(list, b => Assert.Equal(Constants.CommodityQuality.Bronze, b.Goal.quality));
			var played = list.Find(b => b.Goal.id == "ach_played_1");
			Assert.Equal(AchievementButton.AchievementState.Collectable, played.State);
			Assert.True(played._collectable.activeSelf);

			played._button.onClick.Invoke();
			Assert.True(played.isSelected);
			Assert.True(screen.ClaimButton.activeSelf);
			var reward = screen.RewardContainer.transform.GetChild(0).GetComponent<RewardPanel>();
			Assert.Same(screen.RewardPanelPrefab._cashSprite, reward._icon.sprite);

			// Left and shown again, the screen has nothing selected and no claim button.
			server.held.Clear();
			director.OnClickBack();
			director.Reach<UiScreen>("_enterVault");
			director.currentScreen.eventListener.OnEvent(Noteable.Achievements);
			Assert.Same(screen, director.Reach<Achievements>("_achievements"));
			Assert.False(screen.ClaimButton.activeSelf);
			played._button.onClick.Invoke();

			screen.OnClaimClicked();
			Until(() => server.Last("claim items") != null, 10);
			Assert.Contains("\"messageId\":7", server.Last("claim items"));
			Assert.Equal(AchievementButton.AchievementState.Completed, played.State);
			Assert.False(screen.ClaimButton.activeSelf);
			Assert.Contains(DDNA.Instance.RecordedEvents, e => e.Name == "claimReward");
		}

		// The vault's post-it shows the standard challenge's progress: each step fires its update
		// animation, also after a refresh that found no new progress.
		[Fact]
		public void ChallengePostItAnimatesEachStepOfProgress() {
			Boot(new Dictionary<string, Action<GameObject>> { { "enter_vault", Vault() } }, ",\"tempStats\":{\"stnd\":{}}");
			var vault = (EnterVault)Director.instance.currentScreen;
			var note = vault.StandardChallenge;
			for (int played = 1; played <= 2; played++) {
				note.claimAnimator.ResetTrigger("update");
				PlayerProfile.instance.TempStatsStandard["played"] = played;
				vault.UpdateText();
				Assert.True(note.claimAnimator.GetBool("update"));
				note.UpdateChallenge();
				vault.UpdateText();
			}
			Assert.Equal("67%", note.progress.text);
		}

		/// <summary>The server's answer to a ranking table: the users listed and their rows.</summary>
		static string Rankings(int offset, params string[] users) {
			var profiles = new List<string>();
			var rows = new List<string>();
			for (int i = 0; i < users.Length; i++) {
				string id = (2001 + i).ToString();
				profiles.Add("{\"uid\":\"" + id + "\",\"profile\":{\"nick\":\"" + users[i] + "\",\"mask\":1}}");
				rows.Add("{\"id\":\"" + id + "\",\"score\":" + (90 - i * 10) + "}");
			}
			return "{\"_custom\":{\"offset\":" + offset + ",\"users\":[" + string.Join(",", profiles) + "],\"rankings\":[" + string.Join(",", rows) + "]}}";
		}

		// The leaderboards open on a table the server ranks: the table's rows show the
		// players by position; a table the server fails to send shows no rows.
		[Fact]
		public void LeaderboardShowsTheServersRanking() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "dev_leaderboards", Builds<DevLeaderboards>(l => {
				l.guildTagText = Child<TextBibleLookup>(l.transform, "guild tag");
				l.guildTagText.volume = "leaderboards_text";
				Wire(l.guildTagText).key = "guild";
				l.content = Child(l.transform, "rows").transform;
				for (int i = 0; i < 3; i++)
					Wire(Child<LeaderboardEntry>(l.content, "row"));
			}) } });
			server.held.Add("list ranking table");
			director.currentScreen.eventListener.OnEvent(Noteable.RequestLeaderboards);
			var board = director.Reach<DevLeaderboards>("_leaderboards");
			// The action switched the snipers' tab on; its toggle reports the change (the engine
			// stand-in's toggle holds no listeners).
			Assert.True(board.topSnipers.isOn);
			board.TopSniperSelected(true);
			Until(() => server.Last("list ranking table") != null);
			Assert.Contains("\"tableName\":\"ThievesContained\"", server.Last("list ranking table"));
			Assert.Contains("\"maxResults\":3", server.Last("list ranking table"));
			Assert.True(board.fetchingData.activeSelf);

			server.Answer("list ranking table", Rankings(40, "Bo", "Cy"));
			Until(() => !board.fetchingData.activeSelf);
			var rows = Shown<LeaderboardEntry>(board.content);
			Assert.Equal(new[] { "Bo", "Cy" }, rows.ConvertAll(r => r.entryName.text));
			Assert.Equal(new[] { "41", "42" }, rows.ConvertAll(r => r.position.text));
			Assert.Equal("90", rows[0].thievesScore.text);
			Assert.True(rows[0].thieves.activeSelf);

			board.TopThiefSelected(true);
			Until(() => server.Last("list ranking table").Contains("CashCareerStolen"));
			server.Answer("list ranking table", "{}", "no table");
			Until(() => !board.fetchingData.activeSelf);
			Assert.False(board.content.gameObject.activeSelf);
			Assert.True(board.topTabsCanvasGroup.interactable);
		}

		/// <summary>The server's tuning that runs the bookie event from 2019 on.</summary>
		static void RunTheEvent() {
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"event_season\":{\"1\":{\"start\":\"201901010000\",\"end\":\"299901010000\"}}}}");
			Until(() => Constants.bets != null, 400);
		}

		// The running event's info names the event and its rewards, and its leaderboard
		// lists the bookie's winners around the player.
		[Fact]
		public void EventInfoShowsTheEventAndItsWinners() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "event_info", Builds<EventInfo>(e => {
				e.eventRewards = new[] { new EventInfo.RewardInfo { text = Child<Text>(e.transform, "reward") } };
				e.eventLeaderboard = Child<EventLeaderboard>(e.transform, "leaderboard");
				e.eventLeaderboard.entryPrefab = Wire(Child<LeaderboardEntry>(e.transform, "entry"));
				Wire(e.eventLeaderboard);
			}) } });
			server.held.Add("list ranking table");
			RunTheEvent();
			director.currentScreen.eventListener.OnEvent(Noteable.EventInfo);
			var info = director.Reach<EventInfo>("_eventInfo");
			Assert.Equal("The Bookie", info.eventTitle.text);
			Assert.Equal("Top 10 winners share the pot", info.eventRewards[0].text.text);

			Until(() => server.Last("list ranking table") != null);
			Assert.Contains("\"tableName\":\"bookieBetWins\"", server.Last("list ranking table"));
			Assert.Contains("\"mode\":\"FocusUser\"", server.Last("list ranking table"));
			server.Answer("list ranking table", Rankings(0, "Bo"));
			Until(() => info.eventLeaderboard.entryContainer.transform.childCount == 1);
			var row = Shown<LeaderboardEntry>(info.eventLeaderboard.entryContainer)[0];
			Assert.Equal("Bo", row.entryName.text);
			Assert.Equal("1", row.position.text);
		}

		// The event's bookie lists the bets open to the role; placing one without the cash
		// for it opens the cash store, and once topped up there holds its ante in escrow, and the
		// flow goes on to equip for that role and from there to the van.
		[Fact]
		public void EventBookieBetGoesOnToEquipAndTheVan() {
			var director = Boot(new Dictionary<string, Action<GameObject>> {
				{ "event_bookie", Builds<EventBookieScreen>(b => {
					b._optionTemplate = Child<EventBookieBetOption>(b.transform, "option");
					b._optionTemplate.button = b._optionTemplate.gameObject.AddComponent<Button>();
					b._optionTemplate.button.image = b._optionTemplate.gameObject.AddComponent<Image>();
					Wire(b._optionTemplate);
				}) },
				{ "equip_gadgets", Builds<EquipScreen>() },
			}, profile: ",\"cash\":500");
			var profile = PlayerProfile.instance;
			RunTheEvent();
			director.currentScreen.eventListener.OnEvent(Noteable.EventThiefBookie);
			var bookie = director.Reach<EventBookieScreen>("_eventBookie");
			var escape = Assert.Single(Shown<EventBookieBetOption>(bookie._optionContainer));
			Assert.Equal("escape", escape.bet.what);
			Assert.Equal("Escape", escape.betText.text);
			Assert.Equal(Color.white, escape.button.image.color);
			Assert.True(escape.cashSymbol.activeSelf);

			bookie.OnPlaceBet();
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"profile\":{\"cash\":9000}}}");
			Host.Step();
			Core.instance.cashStore.HideCashStore();
			Core.instance.cashStore.OnAnimationHide();
			Assert.Equal(escape.bet.id, profile.bookieBet);
			Assert.Equal(8000, profile.cash);
			Assert.Equal(9000, profile.cashExceptBookieEscrow);
			var equip = director.Reach<EquipScreen>("_equipGadgets");
			Assert.True(EquipScreen.thiefMode);
			Assert.Equal(GameRole.Thief, Matchmaking.matchRole);
			equip.OnReady();
			Until(() => director.feState == director._feDefinition._mmVan);
		}

		// The rank season screen shows the running season with its reward tiers, the best
		// tier the player's rank reaches marked earned, and the season's end date.
		[Fact]
		public void RankSeasonShowsTheTiersThePlayerReaches() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "rank_season", Builds<RankSeasonScreen>(r => {
				r.rewardContainer = Child(r.transform, "tiers");
				for (int i = 0; i < 4; i++)
					Wire(Child<RankSeasonReward>(r.rewardContainer.transform, "tier"));
			}) } }, profile: ",\"customers\":700");
			director.currentScreen.eventListener.OnEvent(Noteable.RequestRankSeasons);
			var screen = director.Reach<RankSeasonScreen>("_rank_season");
			var season = Constants.GetSeason("season_2");
			Assert.Equal(season.title, screen.seasonTitle.text);
			Assert.True(screen.seasonEnds.activeSelf);
			Assert.Equal(string.Format(TextBible.instance.GetText("general_text", "RANK_SEASON_ENDS"), TextBible.instance.GetDate(season.endsOnDT)), screen.seasonEndsDate.text);

			var tiers = Shown<RankSeasonReward>(screen.rewardContainer.transform);
			Assert.Equal(3, tiers.Count);
			// 700 customers reach the rank-3 tier but not the top one; only the best tier reached counts.
			Assert.Equal(new[] { false, true, false }, tiers.ConvertAll(t => t.earnedRank.activeSelf));
			Assert.True(tiers[0].goldReward.activeSelf);
			Assert.Equal(Constants.FormatCurrency(150), tiers[0].goldRewardAmount.text);
			Assert.Equal(Constants.FetchCommodity("token_silver").humanReadableID, tiers[2].itemName.text);
		}

		/// <summary>The vault as its scene holds it, its season screens and talking texts in place.</summary>
		static Action<GameObject> Vault() {
			return Builds<EnterVault>(v => {
				v.newSeason = Wire(Child<NewSeasonScreen>(v.transform, "new season"));
				v.newSeason.seasonScoring.sniperCustomerNumbers = new[] { Child<Text>(v.transform, "1"), Child<Text>(v.transform, "2") };
				v.newSeason.seasonScoring.thiefCustomerNumbers = new[] { Child<Text>(v.transform, "lost"), Child<Text>(v.transform, "escaped"), Child<Text>(v.transform, "all") };
			});
		}

		// A season's end message brings up the season's reward screen on the vault, with
		// the player's final rank; the message is used up, on the profile and the server.
		[Fact]
		public void SeasonEndShowsTheFinalRankOnTheVault() {
			Boot(new Dictionary<string, Action<GameObject>> { { "enter_vault", Vault() } },
				",\"message_9\":{\"id\":9,\"ctg\":\"se\",\"text\":\"season_1:700:-1\",\"items\":{\"gold\":100}}");
			var vault = (EnterVault)Director.instance.currentScreen;
			Until(() => server.Last("delete message") != null);
			Assert.Contains("\"messageId\":9", server.Last("delete message"));
			var end = vault.endSeason;
			Assert.Equal(Constants.GetSeason("season_1").title, end.seasonTitle.text);
			Assert.True(end.finalRankGroup.activeSelf);
			Assert.Equal(string.Format(TextBible.instance.GetText("general_text", "RANK_SHORTEST"), Constants.ComputePlayerRankForDisplay(700)), end.finalRank.text);
			Assert.True(end.claimButton.activeSelf);
			Assert.False(end.continueButton.activeSelf);
			Assert.False(PlayerProfile.instance.SeasonMessages.ContainsKey(9));
		}

		// A new season's message fills the announcement from the season table and moves
		// the nav bar's rank; its scoring panel opens on the sniper's numbers and switches to the
		// thief's.
		[Fact]
		public void NewSeasonIsAnnouncedOnTheVault() {
			Boot(new Dictionary<string, Action<GameObject>> { { "enter_vault", Vault() } },
				",\"message_9\":{\"id\":9,\"ctg\":\"sb\",\"text\":\"season_2:120:R1\"}");
			var screen = ((EnterVault)Director.instance.currentScreen).newSeason;
			Until(() => server.Last("delete message") != null);
			Assert.Equal("Second Season", screen.seasonTitle.text);
			Assert.Equal("R" + Constants.ComputePlayerRankForDisplay(120), screen.startingRank.text);
			Assert.Equal(TextBible.instance.GetDate(Constants.GetSeason("season_2").endsOnDT), screen.seasonEndsOn.text);
			Assert.Equal("Rank " + Constants.ComputePlayerRankForDisplay(120), Core.instance._navBars._playerRank.text);

			var scoring = screen.seasonScoring;
			screen.ShowScoring();
			Assert.True(scoring.isShowing());
			Assert.True(scoring.sniperScoring.activeSelf);
			Assert.False(scoring.thiefScoring.activeSelf);
			Assert.Equal(new[] { "+5", "+10" }, Array.ConvertAll(scoring.sniperCustomerNumbers, t => t.text));
			Assert.Equal(new[] { "-5", "+10", "+40" }, Array.ConvertAll(scoring.thiefCustomerNumbers, t => t.text));
			scoring.Switch();
			scoring.OnSwitch();
			Assert.True(scoring.thiefScoring.activeSelf);
			Assert.False(scoring.sniperScoring.activeSelf);
		}

		// The daily rewards popup lays out one panel per day of the rotation, each with the
		// rewards the server planned for that day; today is marked and past days are greyed. Closed,
		// it marks the reward seen on the profile.
		[Fact]
		public void DailyRewardsPopupShowsTheRotation() {
			var profile = Start(",\"dailyrewards\":{\"rotationLength\":3,\"rotationLastAwarded\":1,\"flag\":1," +
				"\"rwIndices\":[0,1,1,2],\"rwItems\":[\"cash\",\"gold\",\"gadget_health\",\"cash\"],\"rwCounts\":[100,5,2,300]}");
			Assert.True(profile.DailyReward.Flagged);
			var popup = Screen<DailyRewardsPopup>(p => {
				p.GetComponent<Animator>().enabled = false;
				p.DailyRewardPanelPrefab = Child<DailyRewardPanel>(p.transform, "day");
				p.DailyRewardPanelPrefab.gameObject.AddComponent<Image>();
				p.DailyRewardPanelPrefab.RewardPanelPrefab = RewardPrefab(p.transform);
				Wire(p.DailyRewardPanelPrefab);
			});
			popup.gameObject.SetActive(false);
			bool closed = false;
			popup.Show(ModalType.Message, "Daily", null, () => closed = true);
			Assert.True(popup.gameObject.activeSelf);

			var days = Shown<DailyRewardPanel>(popup.DaysLayout.transform);
			Assert.Equal(3, days.Count);
			Assert.Equal(Color.green, days[1].GetComponent<Image>().color);
			Assert.Equal(2, days[1].RewardContainer.transform.childCount);
			Assert.Equal("x2", days[1].RewardContainer.transform.GetChild(1).GetComponent<RewardPanel>()._amount.text);
			Assert.Equal(Color.gray, days[0].RewardContainer.transform.GetChild(0).GetComponent<Image>().color);

			popup.OnClosed();
			Assert.True(closed);
			Assert.False(popup.gameObject.activeSelf);
			Assert.False(profile.DailyReward.Flagged);
		}

		// The inbox lists the player's messages; one with rewards can only be claimed:
		// the claim goes to the server under the spinner, the row celebrates and goes. One without
		// can only be deleted.
		[Fact]
		public void InboxClaimsOneMessageAndDeletesAnother() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "inbox", Builds<InboxScreen>(i => {
				i.SmallMessagePrefab = Child<InboxSmallMessage>(i.transform, "row");
				i.SmallMessagePrefab.RewardPanelPrefab = RewardPrefab(i.transform);
				Wire(i.SmallMessagePrefab).celebration.SetActive(false);
			}) } }, ",\"message_7\":{\"id\":7,\"ctg\":\"i\",\"text\":\"Welcome\",\"from\":\"|2002|Bo\",\"time\":1700000000,\"items\":{\"cash\":500,\"gadget_health\":2}}" +
				",\"message_8\":{\"id\":8,\"ctg\":\"i\",\"text\":\"Hello\",\"from\":\"|2002|Bo\",\"time\":1600000000}");
			server.held.Add("claim items");
			var profile = PlayerProfile.instance;
			director.currentScreen.eventListener.OnEvent(Noteable.Inbox);
			var inbox = director.Reach<InboxScreen>("_inbox");
			var rows = Shown<InboxSmallMessage>(inbox.SmallMessageContainer.transform);
			Assert.Equal(new[] { "Welcome", "Hello" }, rows.ConvertAll(r => r.SnippetText.text));
			Assert.Equal(rows[0].Reward, rows[0].Background.color);
			Assert.Equal(2, rows[0].RewardLayout.transform.childCount);

			// A row's button calls the row's OnClick, as the row's prefab wires it.
			rows[0].OnClick();
			Assert.True(inbox.claimButton.interactable);
			Assert.False(inbox.deleteButton.interactable);
			inbox.OnClaimRewards();
			Assert.True(Core.instance._spinner.isShowing);
			Until(() => server.Last("claim items") != null, 10);
			Assert.Contains("\"messageId\":7", server.Last("claim items"));
			server.Answer("claim items", "{}");
			Until(() => rows[0].isCelebrating && !Core.instance._spinner.isShowing, 10);
			Assert.False(profile.InboxMessages.ContainsKey(7));
			Until(() => !rows[0], 90);

			var hello = Assert.Single(Shown<InboxSmallMessage>(inbox.SmallMessageContainer.transform));
			hello.OnClick();
			Assert.False(inbox.claimButton.interactable);
			inbox.OnDeleteMessage();
			Until(() => server.Last("delete message") != null, 10);
			Assert.Contains("\"messageId\":8", server.Last("delete message"));
			Until(() => !hello, 5);
		}

		// The friends screen sends a request for the id typed in, once, and answers a
		// pending request from the list.
		[Fact]
		public void FriendRequestsGoOutAndAreAccepted() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "friends", Builds<FriendsScreen>() } },
				",\"friends\":{\"list\":[],\"requests\":{\"2002\":\"Bo\"},\"sent\":{\"3003\":1}}");
			director.currentScreen.eventListener.OnEvent(Noteable.Friends);
			var screen = director.Reach<FriendsScreen>("_friends");
			Assert.Equal(PlayerProfile.instance.publicID, screen.YourUserID.text);
			Assert.True(screen.RequestsHolder.activeSelf);
			Assert.True(screen.NoFriends.activeSelf);

			screen.friendRequestInput.text = "4004";
			screen.OnSendFriendRequestClicked();
			string sentText = screen.friendRequestInput.text;
			screen.OnSendFriendRequestClicked();
			screen.friendRequestInput.text = "3003";
			screen.OnSendFriendRequestClicked();
			Until(() => server.Last("friend request") != null, 10);
			Host.Run(5);
			Assert.Equal(1, server.Count("friend request"));
			Assert.Contains("\"friendID\":\"4004\"", server.Last("friend request"));
			Assert.NotEqual(sentText, screen.friendRequestInput.text);

			var card = Assert.Single(Shown<FriendRequestCard>(screen.friendRequestsContainer));
			Assert.Equal("Bo : 2002", card.FromText.text);
			card.AcceptButton.onClick.Invoke();
			Assert.False(card.AcceptButton.interactable);
			Until(() => server.Last("accept friend") != null && server.Last("accept friend").Contains("\"friendID\":\"2002\""), 20);
		}

		// The clan browser lists the server's page of clans; picking one the player may
		// join and joining it starts with the server's check that the clan has room.
		[Fact]
		public void ClanBrowserJoinsAPickedClan() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "clan_join", Builds<ClanJoin>(c => {
				c.conversationText = Child<TalkyText>(c.transform, "conversation");
				c.clanContent = Child(c.transform, "clan rows");
				for (int i = 0; i < 2; i++)
					Wire(Child<JoinClanRow>(c.clanContent.transform, "row")).gameObject.AddComponent<ClickableDuration>();
			}) } });
			server.held.Add("get clans by age");
			director.currentScreen.eventListener.OnEvent(Noteable.RequestClans);
			var screen = director.Reach<ClanJoin>("_clanJoin");
			Until(() => server.Last("get clans by age") != null, 20);
			Assert.Contains("\"maxResults\":2", server.Last("get clans by age"));
			Assert.True(screen.gettingClans.activeSelf);

			server.Answer("get clans by age", "{\"_custom\":{\"totalClans\":1,\"clanList\":[{\"clanID\":\"c9\",\"numMembers\":\"3\",\"date\":\"0\"," +
				"\"profile\":{\"p\":{\"name\":\"Crew\",\"tag\":\"CRW\",\"min_level\":\"1\",\"description\":\"We rob.\"}}}]}}");
			Until(() => !screen.gettingClans.activeSelf, 20);
			var crew = Assert.Single(Shown<JoinClanRow>(screen.clanContent.transform));
			Assert.Equal("Crew", crew.clanName.text);

			Tap(crew);
			Assert.True(crew.isSelected);
			Assert.True(screen.joinButton.interactable);
			Assert.Equal("Crew", screen.conversationSalutation.text);
			screen.OnJoin();
			Until(() => server.Last("check full") != null, 20);
			Assert.Contains("\"clanID\":\"c9\"", server.Last("check full"));
		}

		// The clan's leader: a disband the server refuses leaves the player in the clan and takes
		// the spinner down; accepting changes with the minimum level field emptied still sends them.
		[Fact]
		public void ClanLeaderDisbandsAndEditsTheClan() {
			var profile = Start(",\"clan\":{\"id\":\"c9\"}");
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"c9\",\"profile\":{\"leader\":\"1001\"},\"member_1001\":{\"banned\":0}}}");
			Until(() => profile.inClan);
			var screen = Screen<ClanInspect>();
			var spinner = Core.instance._spinner;
			server.held.Add("disband clan");
			screen.OnDisbandClan();
			Core.instance._modalSmall._buttonAccept.onClick.Invoke();
			Until(() => server.Last("disband clan") != null && spinner.isShowing);
			server.Answer("disband clan", "{}", "not allowed");
			Until(() => !spinner.isShowing);
			Assert.Equal("c9", profile.clanID);

			screen.OnManageClan();
			screen.clanMinLevelInput.text = "";
			screen.OnAcceptChanges();
			Until(() => server.Last("change info") != null && !spinner.isShowing);
		}

		// The clan chat joins the clan's channel on the switchboard; a message posted there
		// comes back from the channel and shows in the chat's bubbles as the player's own. Once the
		// chat is left, nothing more is posted or shown.
		[Fact]
		public void ClanChatPostsToTheClansChannel() {
			var profile = Start(",\"clan\":{\"id\":\"c9\"}");
			var board = Core.instance.Switchboard;
			Until(() => board.CanChat, 30);
			var chat = Screen<ClanChat>(c => {
				c._chatValidationFont = new Font();
				c._chatView = Child<ChatiMessageStyle>(c.transform, "view");
				c._chatView.chatBufferLines = 2;
				c._chatView.bubblePool = new[] { Wire(Child<ChatBubble>(c.transform, "bubble")), Wire(Child<ChatBubble>(c.transform, "bubble")) };
			});
			chat.JoinChat();
			Until(() => ChatView._chatChannel.Subscribed, 30);
			Assert.Equal("clan_" + profile.clanID, ChatView._chatChannel.Channel);
			// Joined again while in the channel (the clan room shown again), a post shows once.
			chat.JoinChat();
			chat.PostChatMessage("hello");
			var last = chat._chatView.bubblePool[1];
			Until(() => last.gameObject.activeSelf, 30);
			Assert.True(last.RightSide.activeSelf);
			Assert.Contains("hello", last.RightMessage.text);
			Host.Run(5);
			Assert.False(chat._chatView.bubblePool[0].gameObject.activeSelf);

			chat.LeaveChat();
			chat.PostChatMessage("unheard");
			Host.Run(10);
			Assert.False(chat._chatView.bubblePool[0].gameObject.activeSelf);
			Assert.Contains("hello", last.RightMessage.text);

			// A core without a switchboard: the chat joins no channel.
			typeof(Core).GetProperty("Switchboard").SetValue(Core.instance, null);
			chat.JoinChat();
			Assert.Null(ChatView._chatChannel);
		}

		// The options screen turns music and vibration off in the profile's device
		// settings, which go to the server; its purchase history lists the profile's purchases and
		// its gold bought and earned; its help button, with no mail app here, says so.
		[Fact]
		public void OptionsTogglesAndPurchaseHistory() {
			var director = Boot(new Dictionary<string, Action<GameObject>> {
				{ "user_options", Builds<UserOptions>(o => {
					o.musicToggle = Child<Button>(o.transform, "music");
					o.musicToggle.onClick.AddListener(o.ToggleMusic);
					o.vibrationToggle = Child<Button>(o.transform, "vibration");
					o.vibrationToggle.onClick.AddListener(o.ToggleVibration);
				}) },
				{ "purchase_history", Builds<PurchaseHistory>(h => h.HistoryEntryPrefab = Wire(Child<BoughtItemHistoryEntry>(h.transform, "entry"))) },
			}, ",\"device_1\":{\"musicVolume\":1,\"sfxVolume\":1,\"disableVibration\":0}" +
				",\"stats\":{\"goldBought\":200,\"goldLifetime\":500}" +
				",\"iap_1\":{\"rcpt_name\":\"Gold pack\",\"ts\":1700000000}");
			var profile = PlayerProfile.instance;
			director.currentScreen.eventListener.OnEvent(Noteable.RequestUserOptions);
			var options = director.Reach<UserOptions>("_userOptions");
			Assert.Equal(profile.publicID, options.PlayerIDText.text);
			Assert.False(options.profilesButton.activeSelf);

			options.musicToggle.onClick.Invoke();
			options.vibrationToggle.onClick.Invoke();
			Assert.Equal(0f, profile.musicVolume);
			Assert.False(profile.vibrationEnabled);
			DataSection device = profile.userData.GetSection("device_1");
			float music;
			int vibrationOff;
			device.Get("musicVolume", out music);
			device.Get("disableVibration", out vibrationOff);
			Assert.Equal(0f, music);
			Assert.Equal(1, vibrationOff);
			Assert.True(profile.userData.modified);

			options.PurchaseHistory();
			var history = director.Reach<PurchaseHistory>("_purchase_history");
			Assert.Equal(new[] { "200", "300", "500" }, new[] { history.PurchasedAmount.text, history.FreeOfChargeAmount.text, history.TotalAmount.text });
			var entry = Assert.Single(Shown<BoughtItemHistoryEntry>(history.HistoryContainer.transform));
			Assert.StartsWith("Gold pack\n", entry.Textfield.text);

			options.GetHelp();
			Until(() => Core.instance._modal.isShowing);
			Assert.Equal(TextBible.instance.GetText("general_text", "EMAIL_NOT_ENABLED"), Core.instance._modal._message.text);
		}
	}
}
