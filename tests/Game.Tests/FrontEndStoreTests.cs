using System;
using System.Collections.Generic;
using Brameren;
using DALBEVEL;
using DeltaDNA;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.FrontEnd;
using static Game.Tests.Services;

namespace Game.Tests {
	/// <summary>The gear, currency, gacha and black market stores, the mask book and the profile screen.</summary>
	[Collection("Host")]
	public class FrontEndStoreTests {
		/// <summary>The cells a store's content holds, shown ones only.</summary>
		static List<T> Shown<T>(GameObject content) where T : Component {
			var cells = new List<T>();
			foreach (Transform t in content.transform)
				if (t.gameObject.activeSelf)
					cells.Add(t.GetComponent<T>());
			return cells;
		}

		/// <summary>A drag of this product let go over the slot.</summary>
		static void Drop(Component product, DragSlot slot) {
			slot.OnDrop(new PointerEventData(EventSystem.current) { pointerDrag = product.gameObject });
		}

		// The bag store lists the bags; a picked bag the player owns is equipped, on the
		// profile and the server. Its mods show in mod mode, and a mod dragged onto the bag's slot
		// is attached to it by the server.
		[Fact]
		public void BagStoreEquipsABagAndAttachesADraggedMod() {
			var director = Boot(new Dictionary<string, Action<GameObject>> {
				{ "bag_rifle_store", Builds<BagRifleStore>(s => {
					s.conversationText = Child<TalkyText>(s.transform, "conversation");
					s.upsellAbout = Child<TalkyText>(s.transform, "upsell");
					s.bagModSlots = new[] { Wire(Child<ModSlot>(s.transform, "mod slot")) };
				}) },
			}, ",\"gadget_5\":{\"productId\":\"bag_sturdy\",\"amount\":1,\"maxMods\":2,\"mods\":[\"\",\"\"]}" +
				",\"gadget_6\":{\"productId\":\"bagmod_capacity\",\"amount\":1}");
			var profile = PlayerProfile.instance;
			director.currentScreen.eventListener.OnEvent(Noteable.EnterBagStore);
			var store = director.Reach<BagRifleStore>("_bagStore");

			var cells = Shown<UpgradableProductCell>(store.itemContent);
			Assert.Equal(new[] { "bag_basic", "bag_sturdy" }, cells.ConvertAll(c => c.commodity.productID));
			Assert.True(cells[0].equippedTag.activeSelf);
			Tap(cells[1]);
			Assert.True(store.equipButton.interactable);
			store.EquipSelected();
			Assert.Equal("bag_sturdy", profile.equippedBag.bag.productID);
			Until(() => server.Last("change bag") != null);
			Assert.False(store.equipButton.interactable);

			store.AttemptPurchase();
			Assert.True(BagRifleStore.modMode);
			var mod = Assert.Single(Shown<ProductCell>(store.modContent));
			Assert.Equal("bagmod_capacity", mod.commodity.productID);
			Drop(mod, store.bagModSlots[0]);
			Until(() => server.Last("modify item") != null);
			Assert.Contains("\"itemToModify\":\"bag_sturdy\"", server.Last("modify item"));
			Until(() => profile.equippedBag.GetMod(0) != null);
			Assert.Equal("bagmod_capacity", profile.equippedBag.GetMod(0).productID);
		}

		/// <summary>A gadget slot as the equip screen's prefab holds it: its count on a badge, its lock hidden.</summary>
		static InventorySlot Slot(Transform screen) {
			var slot = Child<InventorySlot>(screen, "slot");
			slot._quantityLabel = Child<Text>(Child(slot.transform, "badge").transform, "count");
			Wire(slot)._locked.SetActive(false);
			return slot;
		}

		// A gadget dragged from one slot of the equip screen onto another is equipped there
		// at once; when the server refuses, the slot goes back to what it held.
		[Fact]
		public void GadgetSlotTakesADraggedGadgetUnlessTheServerRefuses() {
			var director = Boot(new Dictionary<string, Action<GameObject>> {
				{ "equip_gadgets", Builds<EquipScreen>(s => s._slots = new[] { Slot(s.transform), Slot(s.transform) }) },
			}, ",\"gadget_7\":{\"productId\":\"gadget_stamina\",\"amount\":2}", profile: ",\"thief_gadget_1\":7");
			server.held.Add("equip gadget");
			director.DoAction("thief@equip_gadgets");
			var slots = director.Reach<EquipScreen>("_equipGadgets")._slots;
			Assert.Equal("gadget_stamina", slots[0].commodity.productID);
			Assert.Null(slots[1].commodity);

			Drop(slots[0]._dragable, slots[1]);
			Assert.Equal("gadget_stamina", slots[1].commodity.productID);
			Until(() => server.Last("equip gadget") != null);
			Assert.Contains("\"slot\":\"thief_gadget_2\"", server.Last("equip gadget"));
			server.Answer("equip gadget", "{}", "refused");
			Until(() => slots[1].commodity == null);
			Assert.Null(PlayerProfile.instance._equippedThiefGadgets[1]);

			Drop(slots[0]._dragable, slots[1]);
			server.Answer("equip gadget", "{}");
			Host.Run(3);
			Assert.Equal("gadget_stamina", slots[1].commodity.productID);
			Assert.Equal("gadget_stamina", PlayerProfile.instance._equippedThiefGadgets[1].commodity.productID);
		}

		// The gold store lists the packs the app store prices; a pack bought is answered
		// unpaid by the app store: the store closes, the gold stays as it was and the server is
		// asked to credit nothing.
		[Fact]
		public void GoldPackAnsweredUnpaidClosesTheStore() {
			var profile = Start();
			var gold = Core.instance.goldStore;
			bool left = false;
			Core.instance.ShowGoldStore(null, () => left = true);
			Assert.True(gold.isShowing);
			Assert.Equal(new[] { "$0.99", "$4.99" }, Array.ConvertAll(gold.products, p => p.dollarValue.text));
			Assert.True(gold.products[1].bestValueItem.activeSelf);

			gold.products[1].OnClick();
			Assert.False(gold.attemptingPurchase);
			Assert.False(gold.mainAnimator.GetBool("show"));
			gold.OnAnimationHide();
			Assert.True(left);
			Assert.False(gold.isShowing);
			Assert.Equal(40, profile.gold);
			Host.Run(3);
			Assert.Null(server.Last("gu3iap"));
			Assert.Contains(DDNA.Instance.RecordedEvents, e => e.Name == "purchasePrompt");
		}

		// A pack the app store takes payment for is credited only once the server has
		// checked the receipt; a receipt the server refuses is reported as a failed purchase.
		[Fact]
		public void GoldPackWithARefusedReceiptIsAnError() {
			var profile = Start();
			server.held.Add("gu3iap");
			var gold = Core.instance.goldStore;
			Core.instance.ShowGoldStore(null, null);
			Billing.AppStore.SucceedNextPurchaseForTests();
			gold.products[0].OnClick();
			Assert.True(gold.attemptingPurchase);
			Until(() => server.Last("gu3iap") != null);
			Assert.Contains("\"sku\":\"com.galrenix.svt.gold_small\"", server.Last("gu3iap"));
			server.Answer("gu3iap", "{}", "receipt refused");
			Until(() => !gold.attemptingPurchase);
			Until(() => Core.instance._modal.isShowing);
			Assert.Equal(TextBible.instance.GetText("store_text", "ERROR_SOURCE_PURCHASE"), Core.instance._modal._message.text);
			Assert.True(gold.isShowing);
			Assert.Equal(40, profile.gold);
		}

		// The cash store lists the cash packs; buying one spends gold through the server,
		// flies the cash over and closes the store.
		[Fact]
		public void CashStoreBuysCashWithGold() {
			Start();
			var store = Core.instance.cashStore;
			bool left = false;
			Core.instance.ShowCashStore(null, () => left = true);
			Assert.True(store.isShowing);
			var small = store.content.transform.GetChild(0).GetComponent<CashProduct>();
			Assert.Equal("cash_small", small.sku.productID);
			Assert.Equal(Constants.PaymentModel.Gold, small.bundle.paymentModel);

			small.OnClick();
			Assert.True(store.attemptingPurchase);
			Until(() => !store.attemptingPurchase, 20);
			Assert.Contains("\"bundleId\":\"cash_small\"", server.Last("buy bundle"));
			Assert.False(store.canvasGroup.interactable);
			Until(() => !store.mainAnimator.GetBool("show"));
			store.OnAnimationHide();
			Assert.True(left);
			Assert.False(store.isShowing);
		}

		// A cash pack that costs more gold than the player has sends the player to the gold
		// store instead, and back to the cash store after.
		[Fact]
		public void CashPackBeyondTheGoldOpensTheGoldStore() {
			Start();
			var core = Core.instance;
			core.ShowCashStore(null, null);
			core.cashStore.content.transform.GetChild(1).GetComponent<CashProduct>().OnClick();
			Assert.False(core.cashStore.attemptingPurchase);
			Assert.True(core.goldStore.isShowing);
			Assert.Equal(TextBible.instance.GetText("store_text", "INSUFFICIENT_GOLD_MESSAGE"), core.goldStore.caption.text);
			Assert.False(core.cashStore.mainAnimator.GetBool("show"));

			core.goldStore.HideGoldStore();
			core.goldStore.OnAnimationHide();
			Assert.True(core.cashStore.mainAnimator.GetBool("show"));
			Assert.Null(server.Last("buy bundle"));
		}

		// A spin on a held token goes to the server with the briefcase brought up, and the
		// prizes the server reports are tallied and reported as a free spin.
		[Fact]
		public void GachaSpinsOnAHeldToken() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "gacha_store", Builds<GachaStore>() } },
				",\"token_5\":{\"productId\":\"token_bronze\",\"amount\":1}");
			server.held.Add("play gacha");
			director.currentScreen.eventListener.OnEvent(Noteable.EnterGachaStore);
			var gacha = director.Reach<GachaStore>("_gacha_store");
			Assert.True(gacha.freePrice.activeSelf);
			Assert.True(gacha._bronzeGacha._selectedBackground.activeSelf);

			gacha.OnClickPurchase();
			Until(() => server.Last("play gacha") != null, 20);
			Assert.Contains("\"tokenId\":\"token_bronze\"", server.Last("play gacha"));
			Assert.True(director._gachaBriefcase._apparatus.activeSelf);

			// A reply without prizes fails the spin: once the store's animation is back at idle the
			// screen fades back in, and spin (tapped until the store takes it) reaches the server again.
			server.Answer("play gacha", "{\"_custom\":{}}");
			gacha.OnReturnToIdle();
			Until(() => { gacha.OnClickPurchase(); return server.Count("play gacha") == 2; }, 150);

			server.Answer("play gacha", "{\"_custom\":{\"rewards\":{\"b_mask_2\":{\"count\":2}}}}");
			Until(() => DDNA.Instance.RecordedEvents.Exists(e => e.Name == "gachaDone"), 20);
			var done = DDNA.Instance.RecordedEvents.FindLast(e => e.Name == "gachaDone");
			Assert.Equal("token_bronze", done.Parameters["tokenID"]);
			Assert.Equal(0, Convert.ToInt32(done.Parameters["goldCost"]));
			Assert.Equal(0, Convert.ToInt32(done.Parameters["cashCost"]));
			// One mask per bundle, two bundles reported.
			Assert.Equal(2, Convert.ToInt32(done.Parameters["mask_2"]));
		}

		/// <summary>
		/// The black market as its scene holds it (its talking texts and its cell prefab), entered
		/// from the vault; its stock is asked of the server and held for the test to answer.
		/// </summary>
		static BlackMarket EnterMarket() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "black_market", Builds<BlackMarket>(m => {
				m.conversationText = Child<TalkyText>(m.transform, "conversation");
				m.selectedAbout = Child<TalkyText>(m.transform, "about");
			}) } });
			server.held.Add("black market items");
			director.currentScreen.eventListener.OnEvent(Noteable.EnterBlackMarket);
			var market = director.Reach<BlackMarket>("_black_market");
			Until(() => server.Last("black market items") != null);
			return market;
		}

		// The black market shows the server's stock of each offer; an offer picked is bought
		// from the market's stock through the server.
		[Fact]
		public void BlackMarketSellsFromItsStock() {
			var market = EnterMarket();
			Assert.True(market.emptyMarket.activeSelf);

			server.Answer("black market items", "{\"_custom\":{\"inventory\":{\"endsOn\":\"4102444800000\",\"totalItems\":\"2\",\"sgmod_capacity\":\"3\",\"sgmod_stock\":\"0\"}}}");
			Until(() => market.storeContent.activeSelf);
			var cells = Shown<BlackMarketCell>(market.storeContent);
			Assert.Equal(new[] { "bagmod_capacity", "riflemod_stock" }, cells.ConvertAll(c => c.commodity.productID));
			Assert.Equal(new[] { "3", "0" }, cells.ConvertAll(c => c.remaining.text));
			Assert.True(cells[1].soldOut.activeSelf);

			Tap(cells[0]);
			Assert.True(market.purchaseButton.interactable);
			market.AttemptPurchase();
			Until(() => server.Last("buy bundle") != null);
			Assert.Contains("\"salesGroupId\":\"sgmod_capacity\"", server.Last("buy bundle"));
			Assert.Contains("\"black_market\":true", server.Last("buy bundle"));
		}

		// A black market whose stock the server fails to send stays closed: no offers show;
		// it asks again on the next update.
		[Fact]
		public void BlackMarketWithoutItsStockStaysClosed() {
			var market = EnterMarket();
			server.Answer("black market items", "{}", "market closed");
			Host.Run(3);
			Assert.True(market.emptyMarket.activeSelf);
			Assert.False(market.storeContent.activeSelf);
			Assert.Empty(Shown<BlackMarketCell>(market.storeContent));
			market.UpdateInventory();
			Until(() => server.Count("black market items") == 2);
		}

		/// <summary>A page of the mask book as its prefab holds it: six stamps, saved hidden.</summary>
		static MaskPageSpread.Spread Page(Transform spread) {
			var page = new MaskPageSpread.Spread { _root = Child(spread, "page"), _stamps = new MaskStamp[6] };
			for (int i = 0; i < 6; i++) {
				var stamp = Child<MaskStamp>(page._root.transform, "stamp");
				stamp.gameObject.SetActive(false);
				stamp.gameObject.AddComponent<ClickableDuration>();
				stamp._quantityLabel = Child<Text>(Child(stamp.transform, "quantity").transform, "count");
				page._stamps[i] = Wire(stamp);
			}
			return page;
		}

		// The mask book opens on the collection the player owns masks from: its stamps in
		// their slots, owned and equipped ones marked. A tapped owned stamp shows its description;
		// the collection's achievement reward is claimed from its page, and then shows completed.
		[Fact]
		public void MaskBookShowsTheCollectionAndClaimsItsReward() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "mask_collection", Builds<MaskCollectionScreen>(b => {
				var spread = Child(b.transform, "spread").AddComponent<MaskPageSpread>();
				spread.gameObject.AddComponent<RectTransform>();
				spread._left = Page(spread.transform);
				spread._right = Page(spread.transform);
				spread._double = Page(spread.transform);
				b._currentSpread = Wire(spread);
			}) } }, ",\"message_11\":{\"id\":11,\"ctg\":\"a\",\"text\":\"ach_collection_first\",\"items\":{\"gold\":20}}");
			server.held.Add("claim items");
			director.currentScreen.eventListener.OnEvent(Noteable.EnterMaskStore);
			var book = director.Reach<MaskCollectionScreen>("_mask_store");

			var left = book._currentSpread._left;
			Assert.Equal("The Menagerie", left._title.text);
			Assert.Equal("1/1", left._count.text);
			Assert.True(book._currentSpread._blankRight.activeSelf);
			Assert.False(book._nextPageControl.activeSelf);
			// Masks 1 to 4 fill slots 0, 3, 1 and 4; the last two slots stay empty.
			Assert.Equal(new[] { "mask_1", "mask_3", null, "mask_2", "mask_4", null },
				Array.ConvertAll(left._stamps, st => st.gameObject.activeSelf ? st.Mask.productID : null));
			MaskStamp fox = left._stamps[0];
			Assert.Equal(1, fox.Quantity);
			Assert.True(fox._backgroundOwned.activeSelf);
			Assert.True(fox._equippedRoot.activeSelf);
			Assert.False(left._stamps[3]._backgroundOwned.activeSelf);
			Assert.Equal("2", left._stamps[3]._maskUnownedLabel.text);

			Tap(fox);
			Assert.True(book._descriptionRoot.activeSelf);
			Assert.Equal("Sly and quick.", book._descriptionContent.text);
			Assert.False(book._equipButton.interactable);
			Assert.False(book._sellButton.interactable);

			MaskAchievementButton reward = left._achievementButton;
			Assert.True(reward._collectable.activeSelf);
			Assert.True(reward._button.interactable);
			reward._button.onClick.Invoke();
			Until(() => server.Last("claim items") != null, 10);
			Assert.Contains("\"messageId\":11", server.Last("claim items"));
			server.Answer("claim items", "{\"achievements\":{\"completed\":{\"ach_collection_first\":1}}}");
			Until(() => reward._completed.activeSelf, 10);
			Assert.False(reward._collectable.activeSelf);
			Assert.False(reward._button.interactable);
		}

		/// <summary>The rows of a stat block that show.</summary>
		static string[] Ratings(ProfileStatBlock block) {
			return Shown<ProfileStatRow>(block.fields).ConvertAll(r => r._rating.text).ToArray();
		}

		// The profile screen opens on the player's stats; its titles view lists the earned
		// titles first, then the known ones still to earn; an earned title is selected and assigned
		// to the profile, and pressed again unassigned.
		[Fact]
		public void ProfileScreenAssignsAnEarnedTitle() {
			var director = Boot(new Dictionary<string, Action<GameObject>> { { "profile", Builds<ProfileScreen>(p => {
				p._titleBubbleRoot = Child(p.transform, "bubble");
				p._titleBubbleRoot.AddComponent<CanvasGroup>().alpha = 0f;
				p._titleBubbleAnimation = p._titleBubbleRoot.AddComponent<Animation>();
				p._titleBubbleContent = Child<TalkyText>(p._titleBubbleRoot.transform, "content");
				var title = Child(p.transform, "title").AddComponent<ProfileTitle>();
				title.gameObject.AddComponent<ClickableDuration>();
				title._titleActive = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
				p._titlePrefab = Wire(title);
			}) } }, ",\"title_5\":{\"productId\":\"title_thief\",\"quality\":1,\"variety\":1,\"dateAwarded\":1700000000}" +
				",\"stats\":{\"customersMax\":150,\"thiefRounds\":12}");
			var profile = PlayerProfile.instance;
			director.currentScreen.eventListener.OnEvent(Noteable.RequestPlayerProfile);
			var screen = director.Reach<ProfileScreen>("_profile");
			Assert.True(screen._statsRoot.activeSelf);
			Assert.False(screen.assignTitleButton.gameObject.activeSelf);
			Assert.Contains(profile.publicID, Ratings(screen._generalStats));
			Assert.Contains("12", Ratings(screen._thiefStats));

			screen.OnSelectTitlesFilter(true);
			Assert.False(screen._statsRoot.activeSelf);
			var titles = Shown<ProfileTitle>(screen._titlesParent.gameObject);
			Assert.Equal(Constants.KnownTitles.Count, titles.Count);
			var thief = titles[0];
			Assert.True(thief.earned);
			Assert.Equal("Master Thief", thief._styling.text);
			Assert.False(titles[1].earned);
			Assert.False(screen.assignTitleButton.interactable);

			Tap(thief);
			Assert.True(thief._selected.activeSelf);
			Assert.True(screen.assignTitleButton.interactable);
			screen.OnClickActivateTitle();
			Assert.Same(thief.title, profile.currentTitle);
			Assert.Same(thief._titleActive, thief._active.sprite);
			long slot;
			profile.userData.GetSection("profile").Get("title", out slot);
			Assert.Equal(5, slot);

			Assert.Equal("Unassign", screen.assignTitleButtonText.text);
			screen.OnClickActivateTitle();
			Assert.Contains(DDNA.Instance.RecordedEvents, e => e.Name == "setTitle" && e.Parameters["titleID"] == null);
			Assert.Equal("Assign", screen.assignTitleButtonText.text);
		}
	}
}
