/*
 * Every public call here builds one DeltaDNA.GameEvent, chains AddParam for its arguments and
 * hands the event to Record, the only place that reaches DDNA.Instance.RecordEvent. Start is the
 * only instance code; it starts the SDK once, and Ready reads the SDK's own started flag, so the
 * class keeps no state of its own. Most calls pass their values through unchanged. The rest shape
 * them first: enums are recorded by name, arrays and lists are joined into one string, and item
 * dictionaries are spread into one parameter per entry.
 */
using System.Collections.Generic;
using Brameren;
using DeltaDNA;
using UnityEngine;

/// <summary>
/// The game's analytics. It sits on the services object next to Meta and starts the DeltaDNA
/// SDK; each static On... call then records one event through DDNA, with the values it was given
/// as the event's parameters. The calls that need match types are in MetaAnalytics.Match.cs.
/// </summary>
public partial class MetaAnalytics : MonoBehaviour
{
	/// <summary>
	/// True once the SDK has started. The boot and the Director wait for this and for Meta.
	/// </summary>
	public static bool Ready
	{
		// Reads the SDK's flag directly, so it stays false at least until Start below has run
		// StartSDK.
		get { return DDNA.Instance.HasStarted; }
	}

	/// <summary>
	/// Unity calls Start once, on the first frame the component is enabled, so no SDK start happens
	/// while the services object is inactive.
	/// </summary>
	protected void Start()
	{
		// The environment key and both URLs come from BuildVersion as they stand; this is the only
		// place the SDK is started.
		DDNA.Instance.StartSDK(BuildVersion.DDNA_ENVIRONMENT_KEY, BuildVersion.DDNA_COLLECT_URL, BuildVersion.DDNA_ENGAGE_URL);
	}

	/// <summary>
	/// Single funnel for every event in both parts of the class; changing how events are sent here
	/// changes it for all of them.
	/// </summary>
	static void Record(DeltaDNA.GameEvent gameEvent)
	{
		DDNA.Instance.RecordEvent(gameEvent);
	}

	/// <summary>
	/// Shared by the gear calls; a null item, or an item with no commodity, throws
	/// NullReferenceException here.
	/// </summary>
	static string ProductID(InventoryItem item)
	{
		return item.commodity.productID;
	}

	#region Boot

	public static void DownloadStart()
	{
		Record(new DeltaDNA.GameEvent("downloadStarted"));
	}

	/// <summary>
	/// The percentage is recorded as given, with no clamping to 0–100.
	/// </summary>
	public static void DownloadProgress(int percent)
	{
		Record(new DeltaDNA.GameEvent("downloadProgress")
			.AddParam("percent", percent));
	}

	public static void DownloadComplete(bool success)
	{
		Record(new DeltaDNA.GameEvent("downloadCompleted")
			.AddParam("success", success));
	}

	public static void OnMetagameInitialised()
	{
		Record(new DeltaDNA.GameEvent("metagameInitialised"));
	}

	public static void OnLevelBeginLoad(MatchResponse response)
	{
		Record(new DeltaDNA.GameEvent("levelBeginLoad")
			.AddParam("matchID", response.matchID)
			.AddParam("levelName", response.levelName));
	}

	public static void OnLevelLoaded(float seconds)
	{
		Record(new DeltaDNA.GameEvent("levelLoaded")
			.AddParam("seconds", seconds));
	}

	public static void SendError(string log, string stack)
	{
		Record(new DeltaDNA.GameEvent("clientError")
			.AddParam("log", log)
			.AddParam("stack", stack));
	}

	#endregion

	#region Screens and links

	/// <summary>
	/// The screen name and the back flag are recorded exactly as the caller gives them.
	/// </summary>
	public static void OnEnterScreen(string screen, bool back)
	{
		Record(new DeltaDNA.GameEvent("enterScreen")
			.AddParam("screen", screen)
			.AddParam("back", back));
	}

	public static void OnOpenURL(string url)
	{
		Record(new DeltaDNA.GameEvent("openURL")
			.AddParam("url", url));
	}

	/// <summary>
	/// The path parts are joined with '/', so { "store", "offer" } is recorded as "store/offer".
	/// </summary>
	public static void OnCompletePromoAction(string[] action)
	{
		Record(new DeltaDNA.GameEvent("completePromoAction")
			.AddParam("action", string.Join("/", action)));
	}

	public static void OnShowSeason(SeasonMessage season)
	{
		Record(new DeltaDNA.GameEvent("showSeason")
			.AddParam("seasonID", season.seasonID)
			.AddParam("start", season.startSeason)
			.AddParam("customers", season.customers));
	}

	public static void OnUserReviewRequested(bool agreed, int requests)
	{
		Record(new DeltaDNA.GameEvent("userReviewRequested")
			.AddParam("agreed", agreed)
			.AddParam("requests", requests));
	}

	#endregion

	#region Tutorial

	/// <summary>
	/// The gate is recorded by its enum member name via ToString, so renaming a member changes the
	/// recorded value.
	/// </summary>
	public static void OnTutorialGateEncountered(Tutorial.TutorialGate gate)
	{
		Record(new DeltaDNA.GameEvent("tutorialGateEncountered")
			.AddParam("gate", gate.ToString()));
	}

	public static void OnTutorialGateCleared(Tutorial.TutorialGate gate, float seconds)
	{
		Record(new DeltaDNA.GameEvent("tutorialGateCleared")
			.AddParam("gate", gate.ToString())
			.AddParam("seconds", seconds));
	}

	public static void OnTutorialUseUI(string name)
	{
		Record(new DeltaDNA.GameEvent("tutorialUseUI")
			.AddParam("name", name));
	}

	#endregion

	#region Rewards and challenges

	public static void OnDailyRewardsSeen()
	{
		Record(new DeltaDNA.GameEvent("dailyRewardsSeen"));
	}

	/// <summary>
	/// One parameter per item the message carries: its product, bundle or currency id and count.
	/// </summary>
	public static void OnClaimReward(InboxMessage message)
	{
		var gameEvent = new DeltaDNA.GameEvent("claimReward")
			.AddParam("messageID", message.Id)
			.AddParam("category", message.Category);
		// Item keys become parameter names as they stand, so the set of parameters differs from
		// message to message.
		foreach (var item in message.RawItemList)
		{
			gameEvent.AddParam(item.Key, item.Value);
		}
		Record(gameEvent);
	}

	public static void OnSkipChallenge(string challengeID, int progress, int cost, int paid)
	{
		Record(new DeltaDNA.GameEvent("skipChallenge")
			.AddParam("challengeID", challengeID)
			.AddParam("progress", progress)
			.AddParam("cost", cost)
			.AddParam("paid", paid));
	}

	/// <summary>
	/// Collapses the list into one comma-separated parameter rather than one parameter per
	/// challenge.
	/// </summary>
	public static void OnNotifiedChallenges(List<ParseNode> challenges)
	{
		var ids = new string[challenges.Count];
		for (int i = 0; i < ids.Length; ++i)
		{
			// Convert.ToString turns a null value into an empty string, so nodes with values "a",
			// null and "b" give "a,,b"; an empty list gives "".
			ids[i] = System.Convert.ToString(challenges[i].value);
		}
		Record(new DeltaDNA.GameEvent("notifiedChallenges")
			.AddParam("challenges", string.Join(",", ids)));
	}

	public static void OnLevelUp(int oldLevel, int newLevel)
	{
		Record(new DeltaDNA.GameEvent("levelUp")
			.AddParam("oldLevel", oldLevel)
			.AddParam("newLevel", newLevel));
	}

	/// <summary>
	/// The role is recorded by its enum name, like the payment model in OnBuyItem.
	/// </summary>
	public static void OnOfferAdvertising(bool accepted, GameRole role)
	{
		Record(new DeltaDNA.GameEvent("offerAdvertising")
			.AddParam("accepted", accepted)
			.AddParam("role", role.ToString()));
	}

	public static void OnClaimAdvertisingCashBonus(int cash)
	{
		Record(new DeltaDNA.GameEvent("claimAdvertisingBonus")
			.AddParam("cash", cash));
	}

	/// <summary>
	/// This call and its two neighbours share the event name "claimAdvertisingBonus"; only the
	/// parameters present (cash, gold, or productID with quantity) tell them apart.
	/// </summary>
	public static void OnClaimAdvertisingGoldBonus(int gold)
	{
		Record(new DeltaDNA.GameEvent("claimAdvertisingBonus")
			.AddParam("gold", gold));
	}

	public static void OnClaimAdvertisingBonus(Constants.Commodity item, int quantity)
	{
		Record(new DeltaDNA.GameEvent("claimAdvertisingBonus")
			.AddParam("productID", item.productID)
			.AddParam("quantity", quantity));
	}

	public static void OnClaimSaleBonus(string bonusType, int amount, int duration)
	{
		Record(new DeltaDNA.GameEvent("claimSaleBonus")
			.AddParam("bonusType", bonusType)
			.AddParam("amount", amount)
			.AddParam("duration", duration));
	}

	#endregion

	#region Gear

	public static void OnEquipBag(InventoryItem bag)
	{
		Record(new DeltaDNA.GameEvent("equipBag")
			.AddParam("productID", ProductID(bag)));
	}

	public static void OnEquipRifle(InventoryItem rifle)
	{
		Record(new DeltaDNA.GameEvent("equipRifle")
			.AddParam("productID", ProductID(rifle)));
	}

	public static void OnEquipMask(InventoryItem mask)
	{
		Record(new DeltaDNA.GameEvent("equipMask")
			.AddParam("productID", ProductID(mask)));
	}

	public static void OnEquipThiefGadget(InventoryItem gadget, int slot)
	{
		Record(new DeltaDNA.GameEvent("equipThiefGadget")
			.AddParam("productID", ProductID(gadget))
			.AddParam("slot", slot));
	}

	public static void OnEquipSniperGadget(InventoryItem gadget, int slot)
	{
		Record(new DeltaDNA.GameEvent("equipSniperGadget")
			.AddParam("productID", ProductID(gadget))
			.AddParam("slot", slot));
	}

	public static void OnAttachModification(InventoryItem item, Constants.Commodity mod, int slot)
	{
		Record(new DeltaDNA.GameEvent("attachModification")
			.AddParam("productID", ProductID(item))
			.AddParam("modID", mod.productID)
			.AddParam("slot", slot));
	}

	public static void OnSetTitle(Constants.Title title)
	{
		// A null title is recorded as a null titleID instead of throwing.
		Record(new DeltaDNA.GameEvent("setTitle")
			.AddParam("titleID", null == title ? null : title.id));
	}

	#endregion

	#region Store

	/// <summary>
	/// paymentModel goes in as its enum name; cost is the caller's figure, recorded as given.
	/// </summary>
	public static void OnBuyItem(Constants.ProductBundle bundle, bool blackMarket, Constants.PaymentModel paymentModel, int cost)
	{
		Record(new DeltaDNA.GameEvent("buyItem")
			.AddParam("bundleID", bundle.id)
			.AddParam("blackMarket", blackMarket)
			.AddParam("paymentModel", paymentModel.ToString())
			.AddParam("cost", cost));
	}

	public static void OnBuyItemError(Constants.ProductBundle bundle, bool blackMarket, string error)
	{
		Record(new DeltaDNA.GameEvent("buyItemError")
			.AddParam("bundleID", bundle.id)
			.AddParam("blackMarket", blackMarket)
			.AddParam("error", error));
	}

	/// <summary>
	/// sku is null when the store does not know the product.
	/// </summary>
	public static void OnPurchasePrompt(Brameren.IAP.SKU sku)
	{
		// When sku is null, both the sku and price parameters are recorded as null rather than
		// left out.
		Record(new DeltaDNA.GameEvent("purchasePrompt")
			.AddParam("sku", null == sku ? null : sku.sku)
			.AddParam("price", null == sku ? null : sku.price));
	}

	public static void OnPurchaseError(Brameren.IAP.IReceipt receipt)
	{
		Record(new DeltaDNA.GameEvent("purchaseError")
			.AddParam("cancelled", receipt.Cancelled));
	}

	/// <summary>
	/// Records only the Cancelled flag, just as OnPurchaseError does; the two outcomes are told
	/// apart by event name alone.
	/// </summary>
	public static void OnPurchaseDone(Brameren.IAP.IReceipt receipt)
	{
		Record(new DeltaDNA.GameEvent("purchaseDone")
			.AddParam("cancelled", receipt.Cancelled));
	}

	/// <summary>
	/// The server's answer to the sale, one parameter per plain value in it.
	/// </summary>
	public static void OnSellItem(Dictionary<string, ParseNode> response)
	{
		var gameEvent = new DeltaDNA.GameEvent("sellItem");
		foreach (var kvp in response)
		{
			var value = kvp.Value.value;
			// Only string, long, double and bool values become parameters; list, dictionary or
			// other node values are skipped, so a response holding a number and a list records
			// just the number.
			if (value is string || value is long || value is double || value is bool)
			{
				gameEvent.AddParam(kvp.Key, value);
			}
		}
		Record(gameEvent);
	}

	/// <summary>
	/// rewards is null when the spin failed.
	/// </summary>
	public static void OnGachaDone(Constants.GachaToken token, int tokensSpent, int goldCost, int cashCost, string error, Dictionary<Constants.Commodity, int> rewards)
	{
		// The error string is added even on success, where the caller may pass null.
		var gameEvent = new DeltaDNA.GameEvent("gachaDone")
			.AddParam("tokenID", token.productID)
			.AddParam("tokensSpent", tokensSpent)
			.AddParam("goldCost", goldCost)
			.AddParam("cashCost", cashCost)
			.AddParam("error", error);
		// Reward parameters are added only when rewards is not null; the cost fields are recorded
		// either way.
		if (null != rewards)
		{
			foreach (var kvp in rewards)
			{
				// Each rewarded commodity's productID becomes a parameter name, with its count as
				// the value.
				gameEvent.AddParam(kvp.Key.productID, kvp.Value);
			}
		}
		Record(gameEvent);
	}

	#endregion

	#region Clans

	public static void OnClanJoin(string clanID, string error)
	{
		// Success and failure of a join share one event name; the error parameter is what
		// separates them.
		Record(new DeltaDNA.GameEvent("clanJoin")
			.AddParam("clanID", clanID)
			.AddParam("error", error));
	}

	public static void OnCreateClan(string clanID)
	{
		Record(new DeltaDNA.GameEvent("createClan")
			.AddParam("clanID", clanID));
	}

	public static void OnLeaveClan(string clanID)
	{
		Record(new DeltaDNA.GameEvent("leaveClan")
			.AddParam("clanID", clanID));
	}

	public static void OnDisbandClan(string clanID)
	{
		Record(new DeltaDNA.GameEvent("disbandClan")
			.AddParam("clanID", clanID));
	}

	public static void OnKickClanMember(string clanID, int memberID)
	{
		Record(new DeltaDNA.GameEvent("kickClanMember")
			.AddParam("clanID", clanID)
			.AddParam("memberID", memberID));
	}

	public static void OnSetClanLeader(string clanID, string leaderID)
	{
		Record(new DeltaDNA.GameEvent("setClanLeader")
			.AddParam("clanID", clanID)
			.AddParam("leaderID", leaderID));
	}

	public static void OnJoinClanParty(string clanID, string partyID)
	{
		Record(new DeltaDNA.GameEvent("joinClanParty")
			.AddParam("clanID", clanID)
			.AddParam("partyID", partyID));
	}

	public static void OnCreateClanParty(string clanID, string partyID)
	{
		Record(new DeltaDNA.GameEvent("createClanParty")
			.AddParam("clanID", clanID)
			.AddParam("partyID", partyID));
	}

	#endregion
}
