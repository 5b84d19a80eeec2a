using System;
using System.Collections.Generic;
using Brameren;
using DALBEVEL;
using DeltaDNA;
using Tutorial;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.FrontEnd;
using static Game.Tests.Services;

namespace Game.Tests {
	/// <summary>The boot, the front end's flow, sign-in, round end, tutorial, ads, notifications, dev tools.</summary>
	[Collection("Host")]
	public class FrontEndFlowTests {
		// The boot, as the start runs it on the game-server stand-in and its data: it waits
		// for storage, needs no expansion download off Android, goes on to the bank scene, and the
		// Director finishes the boot in the title state, with the tuning in the tables and a new
		// player's starting profile; the boot's next lines, a second on, raise nothing.
		[Fact]
		public void BootRunsToItsEndOnTheServersData() {
			Host.Reset(true);
			// A fresh process: nothing loaded or initialised by an earlier test.
			typeof(Constants).GetProperty("loaded").GetSetMethod(true).Invoke(null, new object[] { false });
			typeof(PlayerProfile).GetProperty("initialized").GetSetMethod(true).Invoke(null, new object[] { false });
			string liveAddress = ServerMessenger.serverAddress, liveIpAddress = ServerMessenger.serverForPublicIp;
			ServerMessenger.serverAddress = GameServer.Start();
			ServerMessenger.serverForPublicIp = ServerMessenger.serverAddress.Replace("ws://", "http://");
			try {
				Program.Register();
				UnityEngine.SceneManagement.SceneManager.LoadScene("boot");
				Assert.True(ServerTests.RunUntil(Program.BootFinished), Program.Reached() + "\n" + Trace());
				Host.Run(Program.FramesPastBoot);
				Assert.True(Host.Exceptions.Count == 0, Trace());
				Assert.Equal(30, Application.targetFrameRate);
				Assert.Equal("title", Director.instance.feState.name);
				Assert.Equal(2200, Constants.FindThiefBag("bag_sturdy").baseCapacity);
				var profile = PlayerProfile.instance;
				Assert.Equal(Dataset.userUniqueId, profile.publicID);
				Assert.Equal("Thief", profile.nick);
				Assert.Equal("bag_basic", profile.equippedBag.bag.productID);
				Assert.StartsWith("The boot finished", Program.Reached());
			} finally {
				GameServer.Stop();
				ServerMessenger.serverAddress = liveAddress;
				ServerMessenger.serverForPublicIp = liveIpAddress;
			}
		}

		// A screen's note or an action moves the flow on; the states that can be returned
		// to stack up (repeats and the ones between them do not), and back returns through them.
		[Fact]
		public void FlowStackAndBack() {
			var director = Boot();
			var defs = director._feDefinition;
			var vault = director.currentScreen;
			Assert.Same(director, vault.eventListener);

			vault.eventListener.OnEvent(Noteable.Achievements);
			Until(() => director.feState == defs._achievements && director.currentScreen != vault);
			Until(() => !vault.gameObject.activeSelf, 30);
			Assert.Same(director, director.currentScreen.eventListener);

			// An action names a state; a role's equip screen is told the role.
			director.DoAction("thief@equip_gadgets");
			Assert.True(EquipScreen.thiefMode);
			Until(() => director.feState == defs._equipGadgets);

			// Back skips the achievements, which are not a state to return to.
			director.OnClickBack();
			Until(() => director.feState == defs._enterVault);
			Assert.Same(vault, director.currentScreen);
			Assert.True(vault.gameObject.activeSelf);

			director.OnClickBack();
			Host.Run(10);
			Assert.Same(defs._enterVault, director.feState);
		}

		// The video camera eases onto a shot over the definitions' move time, and fades
		// through its composition material.
		[Fact]
		public void CameramanMovesOntoTheShotAndFades() {
			Host.Reset();
			var defs = ScriptableObject.CreateInstance<Definition>();
			defs._cameraMoveTime = 0.5f;
			defs._fadeSpeed = 2f;
			var go = new GameObject("video main");
			go.SetActive(false);
			go.AddComponent<Camera>();
			var cameraman = go.AddComponent<Cameraman>();
			cameraman._compositionMaterial = new Material((Shader)null);
			go.SetActive(true);
			cameraman.Initialise(true, defs);
			Assert.True(cameraman.isFaded);

			var shot = new GameObject("shot").AddComponent<CameraData>();
			shot.transform.position = new Vector3(4f, 2f, 0f);
			shot._fieldOfView = 40f;
			cameraman.ExecuteMove(shot);
			Assert.True(cameraman.isMoving);
			Host.Step();
			Assert.InRange(cameraman.transform.position.x, 0.001f, 3.999f);
			// The move lasts its move time: still under way a few frames before it, done just after.
			Host.Run(12);
			Assert.True(cameraman.isMoving);
			Until(() => !cameraman.isMoving, 3);
			Assert.Equal(shot.transform.position, cameraman.transform.position);
			Assert.Equal(40f, cameraman.ownedCamera.fieldOfView);

			cameraman.ChangeFadeLevel(Cameraman.NoFade, false, 0f, 1f);
			Assert.True(cameraman.adjustingFadeBlur);
			Until(() => !cameraman.adjustingFadeBlur, 120);
			Assert.False(cameraman.isFaded);
		}

		// Modal requests queue behind the dialog on show; a dismissed request never shows,
		// and when the dialog frees the newest request still waiting comes up.
		[Fact]
		public void ModalRequestsWaitForTheDialog() {
			Start();
			var core = Core.instance;
			bool accepted = false;
			int first, second, third;
			core.ShowModal(out first, new ModalParams { Type = ModalType.Message, Message = "one", Features = ModalFeature.Ok, OnPositveAction = () => accepted = true });
			core.ShowModal(out second, new ModalParams { Type = ModalType.Message, Message = "two", Features = ModalFeature.Ok });
			core.ShowModal(out third, new ModalParams { Type = ModalType.Message, Message = "three", Features = ModalFeature.Ok });
			Host.Step();
			Assert.Equal("one", core._modal._message.text);
			Assert.True(core.isShowingModal);

			core.DismissModal(ref third);
			Assert.Equal(0, third);
			core._modal.OnShown();
			core._modal._buttonAccept.onClick.Invoke();
			Assert.True(accepted);
			Until(() => core._modal._message.text == "two" && core._modal.isShowing, 30);

			core.DismissModal(ref second);
			Until(() => !core.isShowingModal, 30);
			Host.Run(5);
			Assert.Equal("two", core._modal._message.text);
		}

		// A modal that waits on the server brings the spinner up with it. The spinner
		// counts its holders: it stays while one is left and goes with the last.
		[Fact]
		public void WaitingModalHoldsTheSpinnerWithOtherHolders() {
			Start();
			var core = Core.instance;
			int wait, done;
			core.ShowSmallModal(out wait, new ModalParams { Type = ModalType.Status, Message = "Communicating...",
				Features = ModalFeature.Spinner | ModalFeature.TitlePleaseWait });
			Assert.True(core._spinner.isShowing);
			Assert.Equal("Please wait", core._modalSmall._title.text);
			Assert.False(core._modalSmall._buttons.activeSelf);
			Assert.Single(Array.FindAll(core._spinner._variations, v => v.activeSelf));

			core._spinner.Show();
			core.ShowSmallModal(out done, new ModalParams { Type = ModalType.Message, Message = "done", Features = ModalFeature.Ok });
			core.DismissSmallModal(ref wait);
			Assert.True(core._spinner.isShowing);
			Until(() => core._modalSmall._message.text == "done" && core._modalSmall.isShowing, 30);
			Assert.True(core._modalSmall._buttonAcceptRoot.activeSelf);
			Assert.False(core._modalSmall._buttonCancelRoot.activeSelf);

			core._spinner.Hide();
			Assert.False(core._spinner.isShowing);
			Assert.All(core._spinner._variations, v => Assert.False(v.activeSelf));
		}

		// The core's sprite cache: a sprite is loaded from the resources once and handed out
		// at once after; a sprite the resources lack is handed out as null and not kept.
		[Fact]
		public void SpritesAreLoadedOnceAndMissingOnesAreNotKept() {
			Start();
			var core = Core.instance;
			var icon = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
			Host.RegisterResource("icon_test", () => icon);
			Sprite first = null, again = null, missing = icon;
			core.LoadSprite("icon_test", (n, sprite) => first = sprite);
			Assert.Null(first);
			Until(() => first != null, 5);
			Assert.Same(icon, first);
			core.LoadSprite("icon_test", (n, sprite) => again = sprite);
			Assert.Same(icon, again);

			bool answered = false;
			core.LoadSprite("icon_none", (n, sprite) => { missing = sprite; answered = true; });
			Until(() => answered, 5);
			Assert.Null(missing);
			answered = false;
			core.LoadSprite("icon_none", (n, sprite) => answered = true);
			Assert.False(answered);
		}

		// The nickname sign-in renames the player on the server. A refused name keeps the
		// screen with the sign-in button back; once the server takes the name the screen hides and
		// reports SignedIn to the Director.
		[Fact]
		public void SignInRenamesThePlayerBeforeSignedIn() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "sign_in", Builds<SignIn>() } });
			server.held.Add("change nick");
			var notes = new List<Noteable>();
			director.onNoteable += notes.Add;
			director.DoAction("unregistered_boot");
			var screen = director.Reach<SignIn>("_unregisteredUserBoot");
			var animator = screen.GetComponent<Animator>();
			Assert.Equal("Al", screen._inputNickname.text);
			Assert.True(animator.GetBool("show"));

			screen._nicknameDisplay.text = "Bobby ";
			screen.OnSignIn();
			Until(() => server.Last("change nick") != null, 10);
			Assert.Contains("\"nick\":\"Bobby\"", server.Last("change nick"));
			Assert.False(screen._buttonSignIn.gameObject.activeSelf);
			server.Answer("change nick", "{\"_custom\":{\"errCode\":\"NAME_TAKEN\"}}");
			Until(() => screen._buttonSignIn.gameObject.activeSelf, 10);
			Assert.EndsWith("That name is taken.", screen._logText.text);
			Assert.True(animator.GetBool("show"));

			screen._nicknameDisplay.text = "Bobby2";
			screen.OnSignIn();
			Until(() => server.Last("change nick").Contains("Bobby2"), 10);
			server.Answer("change nick", "{\"_custom\":{\"errCode\":\"OK\"}}");
			Until(() => !animator.GetBool("show"), 10);
			screen.OnMenuHidden();
			Assert.Contains(Noteable.SignedIn, notes);
		}

		// After sign-in the player is prompted to open the vault door after a while idle,
		// then the door is forced open.
		[Fact]
		public void PostSignInPromptsThenForcesTheVaultDoor() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "post_sign_in", Builds<PostSignIn>() } });
			var notes = new List<Noteable>();
			director.onNoteable += notes.Add;
			director.DoAction("post_registration");
			var screen = director.Reach<PostSignIn>("_postRegistration");
			var animator = screen.GetComponent<Animator>();
			Assert.Contains(Noteable.SignedIn, notes);
			Assert.False(screen._loginContainer.activeSelf);
			Until(() => animator.GetBool("show"), 4 * 30);
			Until(() => notes.Contains(Noteable.ForceVaultDoor), 6 * 30);
			Assert.False(animator.GetBool("show"));
		}

		// Facebook and Google Play sign-in find no account: the Facebook login ends
		// cancelled, reports its error and tells the server nothing; Google Play leaves the
		// profile to sync under its own id and registers no account.
		[Fact]
		public void FacebookAndGooglePlaySignInEndSignedOut() {
			Start();
			var meta = Meta.Instance;
			bool failed = false, done = false;
			meta.facebook.onLoginError += () => failed = true;
			meta.facebook.Login(() => done = true);
			Assert.True(done && failed);
			Assert.Equal("Facebook login failed", meta.facebook.lastError);
			Assert.False(meta.facebook.IsLoginInProgress);

			var play = meta.googlePlayServices;
			Until(() => !play.Authenticating, 10);
			Assert.False(play.Authenticated);
			Assert.True(play.UserData.allowNew);
			Host.Run(5);
			Assert.Null(server.Last("gu3fblogin"));
			Assert.Null(server.Last("gu3gpslogin"));
		}

		// A disabled account boots into the disabled screen, whose links open the terms and
		// the privacy policy; its help button, with no mail app here, says so.
		[Fact]
		public void DisabledAccountBootsIntoItsScreen() {
			Start("", false);
			// The server disables the account after the profile loaded.
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"profile\":{\"enabled\":0}}}");
			Host.Step();
			Assert.False(PlayerProfile.instance.accountEnabled);
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "user_disabled", Builds<UserDisabled>() } }, started: true);
			var screen = director.Reach<UserDisabled>("_userAccountDisabled");
			screen.OnClickPrivacy();
			Assert.Contains("Log: OpenURL: " + TextBible.instance.GetText("options_text", "PRIVACY_POLICY_LINK"), Host.Log);

			screen.GetHelp();
			Until(() => Core.instance._modal.isShowing);
			Assert.Equal(TextBible.instance.GetText("general_text", "EMAIL_NOT_ENABLED"), Core.instance._modal._message.text);
		}

		// After a round the front end boots into the end of round, which resolves the
		// round's players with the server; a player who quit goes straight on to the vault with
		// the round's results handed on.
		[Fact]
		public void EndOfRoundResolvesThenReturnsToTheVault() {
			Start("", false);
			server.held.Add("resolve eor");
			// The round's roster as the match leaves it: the player sniping (and quitting), two bots.
			GamePlayer.players = new List<GamePlayer> {
				new GamePlayer(MatchPersona.GetLocalPersona(GameRole.Sniper), 0, GamePlayerWho.You) { didQuit = true },
				new GamePlayer(new MatchPersona { name = "BOT_1", role = GameRole.Thief, gearMods = new List<string>() }, 1, GamePlayerWho.AI) { endState = GamePlayerEndState.Escaped, playTime = 80f },
				new GamePlayer(new MatchPersona { name = "BOT_2", role = GameRole.Thief, gearMods = new List<string>() }, 2, GamePlayerWho.AI) { endState = GamePlayerEndState.Killed },
			};
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "end_of_round", Builds<EOR>() } }, "", Noteable.PlayedSniperRound, true);
			director.Reach<EOR>("_endOfRound");

			Until(() => server.Last("resolve eor") != null, 20);
			string request = server.Last("resolve eor");
			Assert.Contains("\"publicId\":\"1001\"", request);
			Assert.Contains("\"didQuit\":1", request);
			Assert.Contains("\"endState\":\"Killed\"", request);

			server.Answer("resolve eor", "{\"_custom\":{\"xpChange\":40,\"customerChange\":3,\"sniperRewards\":{\"playerId\":\"1001\",\"xp\":40,\"customers\":3,\"thievesContained\":1}}}");
			Until(() => director.feState == director._feDefinition._enterVault);
			Assert.True(EnterVault.isEOR);
			Assert.Equal(40, EnterVault.lastRoundData.xpChange);
			Assert.Equal(3, EnterVault.lastRoundData.customerChange);
			Assert.Equal(1, EnterVault.lastRoundData.sniperRewards.thievesContained);
			var claimed = DDNA.Instance.RecordedEvents.FindLast(e => e.Name == "claimRoundReward");
			Assert.Equal(40, Convert.ToInt32(claimed.Parameters["xpChange"]));
		}

		// After a thief round whose rewards hold no entry for the player's seat, the end of round
		// still presents its results.
		[Fact]
		public void EndOfRoundPresentsAThiefRoundWithNoRewardForThePlayer() {
			Start("", false);
			server.held.Add("resolve eor");
			GamePlayer.players = new List<GamePlayer> { new GamePlayer(MatchPersona.GetLocalPersona(GameRole.Thief), 0, GamePlayerWho.You) { endState = GamePlayerEndState.Escaped } };
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "end_of_round", Builds<EOR>(e => e._thieves = new[] { Wire(Child<EORThief>(e.transform, "thief")) }) } }, "", Noteable.PlayedThiefRound, true);
			var eor = director.Reach<EOR>("_endOfRound");
			Until(() => server.Last("resolve eor") != null, 20);
			server.Answer("resolve eor", "{\"_custom\":{\"thiefRewards\":[{\"playerId\":\"1001\",\"index\":1}]}}");
			Until(() => eor.GetComponent<Animator>().GetBool("loaded"));
			Assert.True(Host.Exceptions.Count == 0, Trace());
		}

		/// <summary>
		/// The tutorial overlay as the core scene holds it; it wakes once and is put away.
		/// </summary>
		static TutorialScreen StartTutorialScreen() {
			var screen = Screen<TutorialScreen>(s => s.hilight = Child((s.hilight_root = Child(s.transform, "hilight root")).transform, "hilight"));
			screen.gameObject.SetActive(false);
			return screen;
		}

		/// <summary>
		/// A helper placed in a screen, with the empty lists the scene gives it; it registers with
		/// the manager when it wakes and then hides.
		/// </summary>
		static TutorialHelper Helper(Transform screen, TutorialGate gate, TutorialEvent evt, Button tap) {
			var go = Child(screen, "helper " + gate);
			go.SetActive(false);
			var helper = go.AddComponent<TutorialHelper>();
			helper.gate = gate;
			helper.tutorialEvent = evt;
			helper.tapButton = tap;
			helper.enableObjects = helper.disableObjects = helper.enableObjectsOnComplete = helper.disableObjectsOnComplete = new GameObject[0];
			helper.enableObjectNames = helper.disableObjectNames = helper.enableObjectNamesOnComplete = helper.disableObjectNamesOnComplete = new string[0];
			go.SetActive(true);
			return helper;
		}

		// A helper fires on its event, the overlay waits for the tap on the helper's
		// button, and the tap clears the helper's gate on the server; the helper fires no more.
		[Fact]
		public void TutorialHelperRunsUntilItsButtonClearsTheGate() {
			Start(",\"tutorials\":{\"clearedB\":0}");
			var manager = new GameObject("tutorial manager").AddComponent<TutorialManager>();
			var screen = StartTutorialScreen();
			Host.Step();

			var inbox = new GameObject("inbox");
			var claim = Child<Button>(inbox.transform, "claim");
			var helper = Helper(inbox.transform, TutorialGate.InboxTutorialComplete, TutorialEvent.INBOX_READY, claim);
			Assert.False(helper.gameObject.activeSelf);

			manager.OnTutorialEvent(TutorialEvent.INBOX_READY);
			Until(() => TutorialScreen.IsRunningScreen(), 10);
			Assert.True(helper.gameObject.activeSelf);
			Host.Step();
			Assert.False(screen.IsInputBlocked());
			Assert.Contains(DDNA.Instance.RecordedEvents, e => e.Name == "tutorialGateEncountered");

			claim.onClick.Invoke();
			Until(() => !TutorialScreen.IsRunningScreen() && server.Last("clear tutorial gate") != null, 10);
			Assert.True(manager.IsGateCleared(TutorialGate.InboxTutorialComplete));
			Assert.False(manager.IsGateCleared(TutorialGate.TutorialCompleted));
			Assert.Contains("\"id\":" + (int)TutorialGate.InboxTutorialComplete, server.Last("clear tutorial gate"));
			Assert.False(helper.gameObject.activeSelf);
			Assert.False(screen.gameObject.activeSelf);
			Until(() => DDNA.Instance.RecordedEvents.Exists(e => e.Name == "tutorialGateCleared"), 10);

			manager.OnTutorialEvent(TutorialEvent.INBOX_READY);
			Host.Step();
			Assert.False(TutorialScreen.IsRunningScreen());
		}

		// A helper that waits for its popup's speech holds the tap until Mr Thumb has
		// said the text (the talky text's finish event wired to the popup, as the editor wires
		// it); its object shows hilighted on the overlay, placed through the canvases' cameras;
		// back while it runs offers the skip and leaves the screen where it is.
		[Fact]
		public void TutorialPopupSpeaksHilightsAndBackOffersTheSkip() {
			var director = Boot(sections: ",\"tutorials\":{\"clearedB\":0}");
			var vault = director.currentScreen;
			var manager = new GameObject("tutorial manager").AddComponent<TutorialManager>();
			var screen = StartTutorialScreen();
			screen.tutorialCanvas.worldCamera = screen.tutorialCamera;
			screen.skipTutorialDialog.SetActive(false);
			var popup = Screen<TutorialPopup>();
			popup.conversationText.onFinishSpeaking = new UnityEngine.EventSystems.EventTrigger.TriggerEvent();
			popup.conversationText.onFinishSpeaking.AddListener(e => popup.OnMrThumbDoneTalking());
			var canvas = Child<Canvas>(vault.transform, "canvas");
			canvas.worldCamera = Child<Camera>(canvas.transform, "camera");
			var claim = Child<Button>(canvas.transform, "claim");
			var helper = Helper(vault.transform, TutorialGate.InboxTutorialComplete, TutorialEvent.INBOX_READY, claim);
			helper.popup = popup;
			helper.textBibleKey = "vault_interaction_1";
			helper.waitForPresentationDone = true;
			helper.hilightObjects = new[] { claim.gameObject };

			manager.OnTutorialEvent(TutorialEvent.INBOX_READY);
			Until(() => TutorialScreen.IsRunningScreen(), 10);
			Host.Step();
			Assert.Equal("claim(Clone)", Assert.Single(screen.hilight.GetComponentsInChildren<Button>()).name);
			claim.onClick.Invoke();
			Host.Step();
			Assert.True(TutorialScreen.IsRunningScreen());

			director.OnClickBack();
			Assert.True(screen.skipTutorialDialog.activeSelf);
			screen.OnContinueTutorial();
			Host.Run(5);
			Assert.Same(vault, director.currentScreen);

			Until(() => popup.conversationText.text == "Tap the vault door to go in." && !helper.waitForPresentationDone, 90);
			claim.onClick.Invoke();
			Until(() => !TutorialScreen.IsRunningScreen(), 10);
		}

		// The skip gate counts every step as cleared and switches the tutorial off, but an
		// always-trigger gate is never cleared, and clearing it asks nothing of the server.
		[Fact]
		public void SkippedTutorialClearsEveryGateButAlwaysTrigger() {
			Start(",\"tutorials\":{\"clearedB\":1}");
			var manager = new GameObject("tutorial manager").AddComponent<TutorialManager>();
			Host.Step();
			Assert.True(manager.skipTutorial);
			Assert.True(manager.AreAllGatesCleared());
			Assert.True(manager.IsGateCleared(TutorialGate.FirstThiefMatchComplete));
			Assert.False(manager.IsGateCleared(TutorialGate.AlwaysTrigger));
			Assert.False(manager.gameObject.activeSelf);

			bool? cleared = null;
			manager.ClearGate(TutorialGate.AlwaysTrigger, ok => cleared = ok);
			Host.Run(3);
			Assert.True(cleared);
			Assert.Null(server.Last("clear tutorial gate"));

			// A helper shown while skipped (one meant to take its tap area from a button it has
			// not got) is only switched on, and leaves no input blocked.
			var screen = StartTutorialScreen();
			var helper = Helper(new GameObject("inbox").transform, TutorialGate.InboxTutorialComplete, TutorialEvent.INBOX_READY, null);
			helper.takeTapAndIndicatorFromButton = true;
			TutorialScreen.Show(helper);
			Assert.True(helper.gameObject.activeSelf);
			Assert.False(screen.IsInputBlocked());
		}

		// The Director is the front end's ad service; with no ad network an engagement
		// brings no ad, and showing one reports the failure to the listener.
		[Fact]
		public void RewardedAdWithoutANetworkFails() {
			var director = Boot();
			Ads.IAdService ads = Core.instance.AdService;
			Assert.Same(director, ads);
			var states = new List<Ads.AdState>();
			ads.OnRewardedAdState += (state, tag) => states.Add(state);
			bool? ready = null;
			ads.TryCreateAd(Ads.AdType.Rewarded, Ads.Tags.FreeGold, (type, tag, ok) => ready = ok);
			Assert.False(ready.Value);
			ads.ShowRewardedAd(Ads.Tags.FreeGold);
			Assert.Equal(new[] { Ads.AdState.Failed }, states);
		}

		/// <summary>
		/// Puts an image for a house ad into the texture cache, under the address the banner asks
		/// for (the localised file name under houseads/ on the CDN).
		/// </summary>
		static void CacheAdImage(string folder, string name, int width) {
			string url = BuildVersion.GetCloudFrontPath("houseads/" + folder + "/" + TextBible.instance.GetLocalisedFilename(name) + ".png");
			Meta.AddTextureToCache(url, new Texture2D(width, 2), Meta.NeverExpireCache);
		}

		// The main screen's promo banner takes the active house ads of its folder; a cached
		// image shows at once, the carousel moves on after its time, and a click hands on the ad's
		// screen action and counts the ad as seen.
		[Fact]
		public void PromoBannerRotatesTheHouseAds() {
			var profile = Start(",\"houseAds\":{}", false);
			server.Push("{\"id\":\"gu3sync\",\"index\":-1,\"payload\":{\"uid\":\"\"," +
				"\"had_3\":{\"active\":1,\"imageUrl\":\"MainScreenPromos/vault.png\",\"actions\":{\"screen\":\"blackmarket\"}}," +
				"\"had_4\":{\"active\":1,\"imageUrl\":\"MainScreenPromos/masks.png\",\"actions\":{\"screen\":\"maskstore\"}}," +
				"\"had_5\":{\"active\":1,\"imageUrl\":\"LootPromos/gold.png\",\"actions\":{}}," +
				"\"had_6\":{\"active\":0,\"imageUrl\":\"MainScreenPromos/old.png\",\"actions\":{}}}}");
			Host.Step();
			Assert.Equal(4, profile.HouseAds.Count);
			CacheAdImage("MainScreenPromos", "vault", 8);
			CacheAdImage("MainScreenPromos", "masks", 6);

			// The banner's data is a value the core holds: it is read afresh each time.
			var core = StartCore(true);
			Until(() => core.promoBannerData.adSprite != null, 5);
			Assert.Equal(2, core.promoBannerData.ads.Count);
			Assert.Equal(0, core.promoBannerData.adIndex);
			Assert.Same(core.promoBannerData.adSprites[3].sprite, core.promoBannerData.adSprite);
			Assert.Equal("\u2022\u25e6", core.promoBannerData.adIndexText);

			Until(() => core.promoBannerData.adIndex == 1, 30 * 31);
			Assert.Same(core.promoBannerData.adSprites[4].sprite, core.promoBannerData.adSprite);
			string screen;
			Assert.True(core.promoBannerData.Click(out screen));
			Assert.Equal("maskstore", screen);
			Assert.Equal(1, profile.HouseAds[4].timesSeen);
			Assert.True(core.promoBannerData.Dismiss(1));
			Until(() => core.promoBannerData.adIndex == 0, 5);
		}

		// Queued notifications come up one panel at a time; those without a panel (level
		// and rank changes) only go to the chat ticker; a panel takes itself down after its time
		// and the next one follows.
		[Fact]
		public void NotificationsShowOnePanelAtATime() {
			Host.Reset();
			var notes = Screen<Notifications>(n => n.AchievementUnlockedPrefab = Wire(new GameObject("panel").AddComponent<NotificationPanel>()));
			var chat = new List<NotificationData>();
			notes.OnNotificationShown += chat.Add;

			notes.AddNotificationToQueue(new NotificationData { Type = NotificationTypes.LevelChange, ID = "6", Title = "Level Update", TimeToShowSeconds = 3f });
			notes.AddNotificationToQueue(new NotificationData { Type = NotificationTypes.AchievementUnlocked, ID = "ach_played_1", Title = "Played", TimeToShowSeconds = 1f });
			notes.AddNotificationToQueue(new NotificationData { Type = NotificationTypes.ChallengeComplete, ID = "ch_1", Title = "Challenge", TimeToShowSeconds = 1f });
			notes.ShowNotification();

			Assert.Equal(new[] { "6", "ach_played_1" }, chat.ConvertAll(d => d.ID));
			var panels = notes.GetComponentsInChildren<NotificationPanel>();
			Assert.Single(panels);
			Assert.Equal("Played", panels[0].Title.text);
			Until(() => chat.Count == 3);
			Assert.False(panels[0]);
			panels = notes.GetComponentsInChildren<NotificationPanel>();
			Assert.Equal("Challenge", Assert.Single(panels).Title.text);
		}

		// The dev options' test end of round opens the test screen, whose rows become the
		// round's players for the end-of-round screen.
		[Fact]
		public void DevTestEndOfRoundHandsItsPlayersOn() {
			var director = Boot(new Dictionary<string, Action<GameObject>> {
				{ "dev", Builds<DevOptions>() },
				{ "dev_test_eor", Builds<DevTestEOR>(t => t._thiefInfoTemplate = Wire(Child<DevThiefInfo>(t.transform, "thief")).gameObject) },
			});
			director.currentScreen.eventListener.OnEvent(Noteable.DevOptions);
			var options = director.Reach<DevOptions>("_devScreen");
			options.OnShown();
			options.OnTestEOR();
			var test = director.Reach<DevTestEOR>("_devTestEOR");
			Host.Step();
			Assert.Equal("PLAYING SNIPER", test._roleDescription.text);

			test.OnResolveEOR();
			Assert.Equal(5, GamePlayer.players.Count);
			Assert.Equal(GamePlayerWho.You, GamePlayer.players[0].who);
			Assert.Equal(PlayerProfile.instance.publicID, GamePlayer.players[0].persona.publicID);
			Assert.Equal(GamePlayerWho.AI, GamePlayer.players[4].who);
			Assert.Equal("BOT_3", GamePlayer.players[4].persona.name);
			Until(() => director.feState == director._feDefinition._endOfRound);
		}

		// The dev options skip the current challenge: the server completes it and sends
		// its completion message, which is then claimed.
		[Fact]
		public void DevOptionsSkipAChallenge() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "dev", Builds<DevOptions>() } });
			server.held.Add("skip challenge");
			director.currentScreen.eventListener.OnEvent(Noteable.DevOptions);
			director.Reach<DevOptions>("_devScreen").OnSkipChallenge();
			Until(() => server.Last("skip challenge") != null);
			server.Answer("skip challenge", "{\"message_8\":{\"id\":8,\"ctg\":\"c\",\"text\":\"0\",\"items\":{\"cash\":600}}}");
			Until(() => server.Last("claim items") != null);
			Assert.Contains("\"messageId\":8", server.Last("claim items"));
		}

		static MatchPersona Persona(string id, string name, GameRole role, bool ai = false) {
			return new MatchPersona { publicID = id, name = name, role = role, ai = ai };
		}

		// The lobby's seating plan seats party
		// members as they join and the rest as matchmaking reports them: the local thief always in
		// seat 1, others in seats 0, 3, 2, a bot by name, the sniper in none. A seat freed by a
		// leaving member goes to the next arrival, and humans missing from the final list are
		// unseated.
		[Fact]
		public void SeatingPlanSeatsTheLobbyInTurn() {
			var profile = Start("", false);
			var go = new GameObject("matchmaking");
			go.SetActive(false);
			var matchmaking = go.AddComponent<Matchmaking>();
			var seating = new SeatingPlan();
			seating.Initialise(matchmaking);
			var seats = new List<string>();
			var removed = new List<int>();
			seating.OnPersonaAdded += (p, seat) => seats.Add(p.name + "@" + seat);
			seating.OnPersonaUpdated += (p, seat) => seats.Add(p.name + "~" + seat);
			seating.OnPersonaRemoved += removed.Add;

			profile.Party.OnMemberJoined("2002", new Dictionary<string, string> { { "uid", "2002" }, { "name", "Bo" } });
			var local = Persona(profile.publicID, "Al", GameRole.Thief);
			var rex = Persona("bot", "Rex", GameRole.Thief, true);
			var sam = Persona("3003", "Sam", GameRole.Sniper);
			foreach (var p in new[] { local, Persona("2002", "Bo", GameRole.Thief), rex, rex, sam })
				matchmaking.OnPersonaAdded(p);
			Assert.Equal(new[] { "Bo@0", "Al@1", "Bo~0", "Rex@3", "Rex@3", "Sam@-1" }, seats);

			profile.Party.OnMemberLeft("2002");
			Assert.Equal(new[] { 0 }, removed);
			matchmaking.OnPersonaAdded(Persona("4004", "Cy", GameRole.Thief));
			Assert.Equal("Cy@0", seats[seats.Count - 1]);
			Assert.Equal(0, seating.FindHumanSeat("4004"));

			matchmaking.OnMMFinalPersonaListReceived(new[] { local, rex, sam });
			Assert.Equal(new[] { 0, 0 }, removed);
			Assert.Equal(SeatingPlan.NoSeatAvailable, seating.FindHumanSeat("4004"));
			Assert.Equal(1, seating.FindHumanSeat(profile.publicID));
		}
	}
}
