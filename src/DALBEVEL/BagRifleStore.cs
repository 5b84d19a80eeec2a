/*
 * Runs a store screen for bags or rifles (static bagMode), shown as an item list or a modification
 * view (static modMode). PerformInvoke picks the view; UpdateContents rebuilds the reused cell
 * lists from the store catalogue and player profile and refreshes mod slots, new-item badges and
 * the sale banner. Clicks pass through OnProductClick and SelectCell, which set the shared
 * selection fields that stat panels, conversation text, buttons and slot pricing read. Purchases,
 * sales and mod attachments go through the player profile and end with another UpdateContents,
 * while Update polls the sale about once a second and scrolls toward a chosen cell.
 */
using Brameren;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Debug = Brameren.Debug;
using Facebook.Unity;

namespace DALBEVEL
{
    /// <summary>
    /// A screen that allows purchases of bags, guns and modifications.
    /// </summary>
    public class BagRifleStore : StoreScreen
    {
        #region Statics
        /// <summary>
        /// Static, so the chosen view persists between invocations of the screen; PerformInvoke
        /// reads it to decide whether to open in mod view, and ToggleModMode and ToggleItemMode are
        /// the only places in this class that assign it.
        /// </summary>
        public static bool modMode = false;
        /// <summary>
        /// Static selector between the bag line (thief figure, bag store, bag mods) and the rifle
        /// line (sniper figure, rifle store, rifle mods); it is read on every refresh and never
        /// assigned in this class.
        /// </summary>
        public static bool bagMode = true;
        #endregion

        #region Constants
        private const Ads.AdType AdTypeBNG = Ads.AdType.Rewarded;
        #endregion

        #region Public Members

        // Mr thumbs
        public MrThumb sniperThumb;
        /// <summary>
        /// Exactly one of the two figures is active at a time: PerformInvoke enables the thief in
        /// bag mode and the sniper otherwise, and makes the active one the screen's mrThumb.
        /// </summary>
        public MrThumb thiefThumb;

        /// <summary>
        /// Stat values that differ from the item's base value by more than 0.001 are drawn in
        /// modifiedValueColor; the rest use unmodifiedValueColor.
        /// </summary>
        public Color modifiedValueColor = Color.green;
        public Color unmodifiedValueColor = Color.black;

        // Font sizes of the stat values in item mode and in mod mode
        public int _statFontSize = 20;
        /// <summary>
        /// Every StatBlock.UpdateStat call chooses between these two sizes by the static modMode,
        /// and the chosen size is applied to the stat label as well as the value.
        /// </summary>
        public int _modModeStatFontSize = 18;

        /// <summary>
        /// Cloned whenever itemContent has fewer children than the cells needed; the clone is
        /// parented with worldPositionStays false so it takes its local placement from the layout.
        /// </summary>
        public UpgradableProductCell productCellTemplate;
        /// <summary>
        /// Template for mod cells, cloned under modContent when the mod list outgrows the existing
        /// children.
        /// </summary>
        public ProductCell modCellTemplate;

        /// <summary>
        /// Horizontal scroll view of the item list; Update drives its horizontalNormalizedPosition
        /// to centre a cell, and ShowNewItemButton uses its rect to test whether the first new item
        /// is visible.
        /// </summary>
        public ScrollRect itemScroll;
        public ScrollRect modScroll;

        /// <summary>
        /// Child order under these containers is the display order: the refresh loops configure
        /// child 0, 1, 2 and onward in catalogue order and deactivate every child past the last one
        /// used.
        /// </summary>
        public GameObject itemContent;
        public GameObject modContent;

        // Shown when there are no mods to display.
        public GameObject noMods;

        // Parents of the list for mods and items.
        public GameObject items;
        /// <summary>
        /// items and mods are swapped by ToggleItemMode and ToggleModMode; mods is also switched by
        /// OnProductClick, and UpdateModContents only adds new badges to mod cells while mods is
        /// active.
        /// </summary>
        public GameObject mods;

        // Badge that shows how many new items have appeared
        public Badge newGadgetBadge;
        /// <summary>
        /// Badges are stacked by index: the gadget badge takes the first index when shown and the
        /// mod badge takes the next one.
        /// </summary>
        public Badge newModBadge;
        /// <summary>
        /// Shown only while the first new item cell lies outside the item scroll view; pressing it
        /// scrolls that cell into view.
        /// </summary>
        public GameObject newItemButton;

        // Buttons that control accepting payment for purchases.
        public Button buyButton;
        /// <summary>
        /// UpdateContents disables all five of these buttons first, and SelectCell and
        /// UpdateModSlots then re-enable only those the current selection allows.
        /// </summary>
        public Button equipButton;
        public Button sellButton;
        public Button sellButton2;
        public Button buySlotButton;

        // The text modifies depending on the product
        public Text buyButtonText;

        // Positions of things when not in mod mode
        public GameObject itemDetails;
        /// <summary>
        /// Only one of the two titles is written, chosen by bagMode in ShowConversation.
        /// </summary>
        public Text itemDetailsBagTitle;
        public Text itemDetailsRifleTitle;

        // Positions of things in mod mode
        public GameObject conversation;
        public Text conversationText;
        /// <summary>
        /// The conversation panel holds the general greeting shown when no product, mod or filled
        /// slot is selected; ShowConversation swaps it for the upsell panel otherwise.
        /// </summary>
        public Text conversationSalutation;

        /// <summary>
        /// The upsell panel shows the selected thing's name and description plus status objects for
        /// price, locked level or ownership, which ShowConversation switches for each selection
        /// case.
        /// </summary>
        public GameObject upsell;
        public Text upsellTitle;
        public Text upsellAbout;
        public Text upsellPrice;
        public GameObject upsellPriceObject;
        public GameObject lockedObject;
        public Text lockedText;
        public GameObject ownedObject;

        // Mr Thumb tab for going-into-rifle-or-bag-or-gadget mode
        public Text screenModeTab;

        // Swap compare/lock/gear panels depending on which mode we're in
        public GameObject bagComparison;
        /// <summary>
        /// UpdateBagStats and UpdateRifleStats show the comparison panel of the current line, or
        /// lockedComparison instead when the selected cell is locked.
        /// </summary>
        public GameObject rifleComparison;

        public GameObject lockedComparison;
        /// <summary>
        /// Marks an unowned item whose minRank is above the player's level; lockedGearLevel shows
        /// that rank.
        /// </summary>
        public GameObject lockedGear;
        public Text lockedGearLevel;

        /// <summary>
        /// Bag stat rows; each shows the comparison bag's value and an arrow for its difference
        /// from the profile's upgraded bag.
        /// </summary>
        public StatBlock _bagCapacity;
        public StatBlock _bagToughness;
        public StatBlock _bagDripRate;
        /// <summary>
        /// Tinted with the same modified or unmodified colour as the drip rate value.
        /// </summary>
        public Image _bagDripRateCashIcon;
        public StatBlock _bagWeight;

        // Rifle stats
        public StatBlock _rifleDamage;
        /// <summary>
        /// Each rifle row shows the comparison rifle's value and a clamped difference against the
        /// equipped rifle, both computed in UpdateRifleStats.
        /// </summary>
        public StatBlock _rifleAccuracy;
        public StatBlock _rifleClipSize;
        public StatBlock _rifleReloadTime;
        public StatBlock _rifleReloadStability;
        public StatBlock _rifleRecoil;
        public StatBlock _rifleZoom;
        public StatBlock _rifleFireRate;

        // Help drag and drop overlays render above as the dragging item and slots
        // need to be above the overall screen.
        public Canvas canvas;
        /// <summary>
        /// PerformInvoke sets the drag icon's _origin to the canvas transform and hides it; the
        /// icon is then handed to every mod cell through Configure.
        /// </summary>
        public DragIcon dragIcon;

        // The group of mods that are shown for guns
        public GameObject gunMods;

        // The group of mods that are shown for bags
        public GameObject bagMods;

        // Gun mods slots for the rifle screen
        public ModSlot[] gunModSlots;

        // Bag mods slots for the bag screen
        public ModSlot[] bagModSlots;

        // The container that houses the costs of buying and upgrading slots (top right).
        public GameObject modCostContainer;

        // The text for the buy slot button in the bag/gun
        public Text modCost;

        //Special button for requesting a bag sale with an advertisement
        public Button videoAdButton;

        //A clapper asking for a video ad
        public Animator clapper;

        // Text that displays remaining time and % off on this SKU when discounted
        public GameObject dealEnds;
        /// <summary>
        /// dealEnds is shown only while a sale is active and the screen is in item view;
        /// dealEndsText gets the remaining hours, minutes and seconds.
        /// </summary>
        public Text dealEndsText;
        /// <summary>
        /// Holds the discount percentage text and is visible only with an active sale while the
        /// price object is shown.
        /// </summary>
        public Text saleAmt;

        // The animator that controls the overall movement of all the above.
        public Animator screenAnimator;
        #endregion

        #region Private members
        // The list of products changes depending on what mode we're in.
        private UpgradableProductCell selectedProduct = null;
        /// <summary>
        /// Supplies the headline text; PerformInvoke sets it from the equipped bag or rifle when
        /// opening in mod view, and SelectCell sets it on every product selection.
        /// </summary>
        private Constants.Commodity selectedCommodity;
        /// <summary>
        /// Selecting a slot clears the selected mod and selecting any cell clears the selected
        /// slot; ShowConversation checks the slot first.
        /// </summary>
        private ProductCell selectedMod = null;
        private ModSlot selectedSlot = null;
        /// <summary>
        /// When non-null, Update scrolls the item list toward this cell each frame and clears it
        /// once within 0.001 of the target; a press on any cell clears it and stops the scroll.
        /// </summary>
        private Cell centerOnCell = null;
        /// <summary>
        /// Maps each cell currently wearing a new badge to its productID, so OnCellDown can mark
        /// that product seen in GadgetsSeen; both collections are cleared and rebuilt on each list
        /// refresh.
        /// </summary>
        private Dictionary<Cell, string> newCells = new Dictionary<Cell, string>(30);
        /// <summary>
        /// Keeps the same badged cells in list order; its first entry drives the new-item button
        /// and its scroll target.
        /// </summary>
        private List<Cell> newItems = new List<Cell>(30);
        /// <summary>
        /// Countdown in seconds to the next UpdateSale poll from Update; it starts at zero, so the
        /// first frame polls.
        /// </summary>
        private float timeToUpdate;
        /// <summary>
        /// Sale state seen by the last poll; a change re-runs the click path on the selected
        /// product so its price text follows the sale.
        /// </summary>
        private bool lastSaleUpdate;
        /// <summary>
        /// Set by the ad availability callback and reset to false on every invocation; when true,
        /// AttemptPurchase offers a sale for watching a video before buying.
        /// </summary>
        private bool _advertisingAvailable = false;
        /// <summary>
        /// Becomes true when the rewarded ad reports a completed reward; the next Hide or Failed
        /// state then requests the sale instead of offering a retry.
        /// </summary>
        private bool watchedVideo = false;
        /// <summary>
        /// Rejects further drops while an AttachModification request is pending; set before the
        /// request and cleared in its callback.
        /// </summary>
        private bool _attachingModification = false;
        #endregion

        #region Event handlers

        /// <summary>
        /// Integers are shown as plain digits with no group separators.
        /// </summary>
        private string ConvertToNumber(int num)
        {
            return num.ToString();
        }

        /// <summary>
        /// Shows up to two decimals by looking at the first two decimal digits: 2.37 gives 237 −
        /// 200 = 37, whose last digit is non-zero, so N2 gives "2.37"; 2.5 gives 250 − 200 = 50, a
        /// multiple of ten, so N1 gives "2.5"; 3.0 gives 0 and falls through to "3". The N formats
        /// also insert the culture's group separators, which the integer path does not.
        /// </summary>
        private string ConvertToNumber(float num)
        {
            float valueRaised = Mathf.Floor(num * 100f);
            float compareValue = Mathf.Floor(num) * 100f;

            float diff = valueRaised - compareValue;

            if (diff > 0)
            {
                if ((diff % 10) != 0)
                {
                    return num.ToString("N2");
                }
                else
                {
                    return num.ToString("N1");
                }
            }

            // Reached when the first two decimals are zero; the cast truncates, so 3.004 shows as
            // "3".
            return ((int)num).ToString();
        }

        /// <summary>
        /// Raised when the screen is invoked.
        /// </summary>
        protected override void PerformInvoke()
        {
            // Picks the shopkeeper figure for the current line before the base invocation, so
            // mrThumb already points at the visible figure when base.PerformInvoke runs.
            if (bagMode)
            {
                mrThumb = thiefThumb;
                sniperThumb.gameObject.SetActive(false);
                thiefThumb.gameObject.SetActive (true);
            }
            else
            {
                mrThumb = sniperThumb;
                sniperThumb.gameObject.SetActive(true);
                thiefThumb.gameObject.SetActive(false);
            }

            base.PerformInvoke();

            screenModeTab.text = GetText(bagMode ? "EQUIP_NAV_BAGS" : "EQUIP_NAV_RIFLES");
            newItemButton.SetActive(false);

            // Opening in mod view needs a selected commodity for the headline, so the equipped
            // item's commodity is taken first; both toggles are forced because the static flag
            // already holds the target value and unforced calls would return early.
            if (modMode)
            {
                PlayerProfile pp = PlayerProfile.instance;
                selectedCommodity = bagMode ? pp.equippedBag.inventoryItem.commodity : pp.equippedRifle.inventoryItem.commodity;
                ToggleModMode(true, true);
            }
            else
            {
                ToggleItemMode(true, true);
            }

            // Ad availability starts false on every invocation and only turns true when an ad
            // check answers through OnResolveAdvertising.
            dragIcon._origin = canvas.transform as RectTransform;
            dragIcon.Hide();
            _advertisingAvailable = false;
        }

        /// <summary>
        /// Raised when the screen is dismissed.
        /// </summary>
        protected override void PerformDismiss()
        {
            base.PerformDismiss();

            // Clears the highlighted product so the next invocation picks the equipped item again;
            // UpdateItemContents only auto-selects when selectedProduct is null.
            if(selectedProduct != null)
            {
                selectedProduct.SetSelected(false);
                selectedProduct = null;
            }
        }

        protected override void ResetDismissedComponents()
        {
            // Runs as a coroutine so the button animators receive their triggers before
            // OnDismissed is signalled.
            StartCoroutine(DoResetDismissedComponents());
        }

        private System.Collections.IEnumerator DoResetDismissedComponents()
        {
            // Every button animator gets the same "Reset" trigger; the 0.1 second wait runs before
            // the screen reports dismissal.
            buyButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            sellButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            equipButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");

            videoAdButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            sellButton2.gameObject.GetComponent<Animator>().SetTrigger("Reset");
            buySlotButton.gameObject.GetComponent<Animator>().SetTrigger("Reset");

            yield return new WaitForSeconds(0.1f);
            OnDismissed();
        }

        /// <summary>
        /// Raised when the screen is brought in the preload state where it is required to
        /// preload any assets it needs to function.
        /// </summary>
        protected override void PerformPreload()
        {
            // Calculate the number of cells that we need to insert
            int bagsLength = Constants.BagStore.Count;
            // Pre-creates enough item cells for the longer of the two stores, so switching between
            // bags and rifles reuses children. With 12 bags, 9 rifles and one child already
            // present, 11 cells are added; when the container already has enough, numAdditional is
            // zero or negative and the loop does nothing.
            int riflesLength = Constants.RifleStore.Count;
            int totalCells = Mathf.Max (bagsLength, riflesLength);

            int numChildren = itemContent.transform.childCount;
            int numAdditional = totalCells - numChildren;

            for (int i = 0; i < numAdditional; i++)
            {
                UpgradableProductCell pc = Instantiate(productCellTemplate);
                pc.transform.SetParent(itemContent.transform, false);
            }

            OnPreloaded();
        }

        /// <summary>
        /// Processes the back button has been pressed.
        /// </summary>
        /// <returns><c>true</c>, if back button pressed was processed, <c>false</c> otherwise.</returns>
        public override bool OnBackButtonPressed()
        {
            // In mod view the press returns to item view and is consumed; in item view
            // stayInPartyOnTransition is set and false is returned, leaving the press to the
            // caller.
            bool processed = false;

            if (modMode)
            {
                ToggleItemMode(true, false);
                processed = true;
            }
            else
            {
                // This means that the back button should return to the party member
                // screen
                stayInPartyOnTransition = true;
            }

            return processed;
        }

        /// <summary>
        /// Registers all speech bubbles with the talky text component.
        /// </summary>
        protected override void RegisterSpeechBubbles()
        {
            // Both the conversation text and the upsell description carry TalkyText components
            // whose begin and end events drive the speech handlers; DeregisterSpeechBubbles
            // removes the same four handlers.
            TalkyText TT = conversationText.GetComponent<TalkyText> ();
            TT.OnBeginSpeaking += OnSpeechBegin;
            TT.OnFinishSpeaking += OnSpeechEnd;

            TT = upsellAbout.GetComponent<TalkyText> ();
            TT.OnBeginSpeaking += OnSpeechBegin;
            TT.OnFinishSpeaking += OnSpeechEnd;
        }

        /// <summary>
        /// De-registers the speech bubbles with the talky text component.
        /// </summary>
        protected override void DeregisterSpeechBubbles()
        {
            base.DeregisterSpeechBubbles();

            TalkyText TT = conversationText.GetComponent<TalkyText>();
            TT.OnBeginSpeaking -= OnSpeechBegin;
            TT.OnFinishSpeaking -= OnSpeechEnd;

            TT = upsellAbout.GetComponent<TalkyText>();
            TT.OnBeginSpeaking -= OnSpeechBegin;
            TT.OnFinishSpeaking -= OnSpeechEnd;
        }

        /// <summary>
        /// Update screen contents.
        /// </summary>
        protected override void UpdateContents ()
        {


            // All five purchase buttons start disabled on each refresh; the view-specific update,
            // SelectCell and UpdateModSlots re-enable only those the current selection permits.
            buyButton.interactable = false;
            equipButton.interactable = false;
            sellButton.interactable = false;
            sellButton2.interactable = false;
            buySlotButton.interactable = false;

            if (modMode)
            {
                UpdateModContents();
            }
            else
            {
                UpdateItemContents();
            }

            // These run after the list rebuild because they read newItems, selectedProduct and the
            // slot data that the rebuild just set.
            ShowNewItemButton();
            UpdateModSlots();
            UpdateFilterBadges();
            UpdateSale();
        }

        private void UpdateItemContents()
        {
            // Walks the current line's catalogue in its enumeration order, filling reused cells
            // from index 0 upward.
            IDictionary<string, Constants.SalesGroup> products = (bagMode) ? Constants.BagStore : Constants.RifleStore;

            // Track how many are new cell configs (NEW status) - the keys are cells (which should exist
            // somewhere on the display for newness to be of interest) and the values are gadget
            // IDs (to look up an acks table). After a configuration loop we can see if any new items exist
            // and turn the "New" button on or off.
            int numGadgets = 0;
            int numOwned = 0;
            int level = PlayerProfile.instance.Level;
            int numNew = 0;

            newCells.Clear();
            newItems.Clear();

            foreach (KeyValuePair<string, Constants.SalesGroup> kvp in products)
            {
                // Sales groups marked unavailable never get a cell.
                if (!kvp.Value.available)
                {
                    continue;
                }

                // Only the first offering, and the first commodity its contents enumerator yields,
                // describe the item; other offerings and contents are not read here.
                Constants.ProductBundle bundle = kvp.Value.offerings[0];

                // Find the available single commodity in this bundle
                Dictionary<Constants.Commodity, Constants.BundleContents>.KeyCollection.Enumerator enumer = bundle.contents.Keys.GetEnumerator();
                enumer.MoveNext();
                Constants.Commodity commodity = enumer.Current;

                // Owned means at least one copy is in the profile; the count is read again below
                // for the quantity label.
                bool owned = 0 < PlayerProfile.instance.GetAvailableItems(commodity);

                bool equipped;

                // Property of a bag or rifle
                if (!bagMode)
                {
                    // Equipped is decided by productID against the profile's equipped rifle or
                    // bag.
                    equipped = commodity.productID == PlayerProfile.instance.equippedRifle.rifle.productID;
                }
                else
                {
                    equipped = commodity.productID == PlayerProfile.instance.equippedBag.bag.productID;
                }

                bool isHidden = false;

                // Check to see if visible
                if (bundle.paymentModel == Constants.PaymentModel.RewardedHidden)
                {
                    // A RewardedHidden item stays out of the list until the player owns it.
                    isHidden = !owned;
                }

                if (bundle.available && !isHidden)
                {
                    // Create a new cell
                    UpgradableProductCell cell = null;
                    // Reuses the existing child at this index when there is one, otherwise clones
                    // the template; reused children are reactivated because an earlier refresh may
                    // have hidden them.
                    if (numGadgets >= itemContent.transform.childCount)
                    {
                        // Scene initializes with just one plugged in to facilitate layout, copy that (if missing)
                        cell = Instantiate(productCellTemplate);
                        cell.transform.SetParent(itemContent.transform, false);
                    }
                    else
                    {
                        cell = itemContent.transform.GetChild(numGadgets).gameObject.GetComponent<UpgradableProductCell>();
                        cell.gameObject.SetActive(true);
                    }

                    // OnCellDown and OnProductClick are wired into every cell, so a press clears
                    // pending badges and scroll-centring, and a click runs selection.
                    cell.Configure(commodity, kvp.Value, level, OnCellDown, null, OnProductClick, null, null);
                    cell.SetEquipped(equipped);

                    // Configure the quantity together with a flag to ensure that only 1 is shown if the item
                    // is free.
                    bool paid = kvp.Value.offerings[0].baseCost > 0;
                    // Free items, with a base cost of zero, show a quantity of at most 1 whatever
                    // the profile count; paid items show the full count. Three copies of a free
                    // bag display as 1.
                    int available = PlayerProfile.instance.GetAvailableItems(commodity);

                    if (!paid)
                    {
                        available = Mathf.Min(1, available);
                    }

                    cell.SetQuantity(available, false, true);

                    numGadgets++;

                    if (owned)
                    {
                        numOwned++;
                    }

                    // With no current selection the equipped item becomes selected and the list
                    // scrolls to it; an existing selection is kept across refreshes.
                    if (equipped && selectedProduct == null)
                    {
                        centerOnCell = cell;
                        selectedProduct = cell;
                    }

                    // A product whose GadgetsSeen entry is 0 gets a numbered new badge and is
                    // recorded in newCells and newItems for OnCellDown and the new-item button.
                    if (GadgetMessageExists(cell.commodity))
                    {
                        cell.ShowNewBadge(numNew++);
                        newCells.Add(cell, cell.commodity.productID);
                        newItems.Add(cell);
                    }
                }
            }

            // Set the others to invisible
            for (int i = numGadgets; i < itemContent.transform.childCount; i++)
            {
                // Cells left over from a longer list, or preloaded for the other line, are hidden
                // rather than destroyed.
                itemContent.transform.GetChild(i).gameObject.SetActive (false);
            }

            // All comparison panels are hidden first; the stat update below re-enables the one
            // matching the selection, and returns without showing any when nothing is selected.
            bagComparison.SetActive(false);
            rifleComparison.SetActive(false);
            lockedComparison.SetActive(false);

            // Select the equipped bag items in the default screens.
            // (Necessary because the profile may have changed.)

            if (bagMode)
            {
                UpdateBagStats();
            }
            else
            {
                UpdateRifleStats();
            }

            // Re-running the click path refreshes buttons, stats, slots and text for the profile
            // as it now stands, and re-centres the list on the selection.
            if (selectedProduct != null)
            {
                OnProductClick(0f, selectedProduct);
                centerOnCell = selectedProduct;
            }

        }

        private void UpdateModContents()
        {
            // The line decides both the mod type and which catalogue, thief bag mods or sniper
            // rifle mods, is listed.
            Constants.ProductType modCommodity = Constants.ProductType.BagMod;

            if (!bagMode)
            {
                modCommodity = Constants.ProductType.RifleMod;
            }

            newCells.Clear();
            newItems.Clear();

            int numMods = 0;

            switch (modCommodity)
            {
                case Constants.ProductType.BagMod:
                    numMods = UpdateModContents<BagMod>(Constants.Thief.bagMods);
                    break;

                case Constants.ProductType.RifleMod:
                    numMods = UpdateModContents<RifleMod>(Constants.Sniper.rifleMods);
                    break;
            }

            // Hides mod cells past the ones just configured.
            for (int i = numMods; i < modContent.transform.childCount; i++)
            {
                modContent.transform.GetChild(i).gameObject.SetActive(false);
            }

            // A kept mod selection goes through the click path again so its highlight and sell
            // button state are reapplied after the rebuild.
            if (selectedMod != null)
            {
                OnProductClick(0f, selectedMod);
            }

            // The placeholder shows only when the player holds no visible mod of this line.
            noMods.SetActive(numMods == 0);
        }

        private int UpdateModContents<T>(IDictionary<string, T> modCollection)
            where T : ModBase
        {
            // Lists only mods flagged feVisible that the player holds at least one copy of,
            // configuring reused or cloned cells in collection order, and returns how many cells
            // it used.
            PlayerProfile pp = PlayerProfile.instance;

            int numMods = 0;
            int newRendered = 0;

            foreach (KeyValuePair<string, T> kvp in modCollection)
            {
                T mod = kvp.Value;
                if (!mod.feVisible)
                {
                    continue;
                }

                int quantity = pp.GetAvailableItems(mod);
                if (quantity > 0)
                {
                    ProductCell cell;
                    if (numMods >= modContent.transform.childCount)
                    {
                        cell = Instantiate(modCellTemplate);
                        cell.transform.SetParent(modContent.transform, false);
                    }
                    else
                    {
                        cell = modContent.transform.GetChild(numMods).gameObject.GetComponent<ProductCell>();
                        cell.gameObject.SetActive(true);
                    }

                    // Unlike item cells, mod cells receive no sales group but do receive the drag
                    // icon and the mod scroll view, which lets them be dropped onto mod slots.
                    cell.Configure(mod, null, PlayerProfile.instance.Level, OnCellDown, null, OnProductClick, dragIcon, modScroll);
                    cell.SetQuantity(quantity, false, false);
                    numMods++;

                    // Mod new badges are only added while the mods panel is shown, so in item view
                    // no mod cell enters newCells or newItems.
                    if (mods.activeSelf && cell.gameObject.activeSelf && GadgetMessageExists(cell.commodity))
                    {
                        cell.ShowNewBadge(newRendered++);
                        newCells.Add(cell, cell.commodity.productID);
                        newItems.Add(cell);
                    }
                }
            }

            return numMods;
        }

        private bool GadgetMessageExists(Constants.Commodity commodity)
        {
            // A product counts as new only when GadgetsSeen has an entry for its productID with
            // value 0; a missing dictionary, a missing entry or any other value means not new.
            // OnCellDown changes the entry through SetGadgetSeen.
            Dictionary<string, int> gadgetLookup = PlayerProfile.instance.GadgetsSeen;
            return gadgetLookup != null && gadgetLookup.ContainsKey(commodity.productID) && gadgetLookup[commodity.productID] == 0;
        }

        private void UpdateModSlots()
        {
            // Only the slot group of the current line is shown, even when nothing is selected.
            gunMods.SetActive(!bagMode);
            bagMods.SetActive(bagMode);


            // Without a selection the slots keep whatever state the last refresh gave them.
            if(selectedProduct == null)
            {
                return;
            }

            // We need to get the profile object here attached
            // to the upgradable that's currently displayed.
            int numMods = 0;
            int maxMods;

            bool found = false;

            OwnedBag bag = null;
            OwnedRifle rifle = null;

            // Finds the owned entry matching the selected product by productID to read how many
            // slots are purchased; maxMods comes from the catalogue commodity, and a differing
            // maximum on the owned copy is only logged while the catalogue value stays in use.
            if (bagMode)
            {
                UpgradableBag upgradableBag = selectedProduct.commodity as UpgradableBag;
                maxMods = upgradableBag.maxNumMods;

                // Scan the known collection of bags to find the matching type/level
                for (int i = 0; i < PlayerProfile.instance.ownedBags.Count; i++)
                {
                    OwnedBag tmpBag = PlayerProfile.instance.ownedBags[i];
                    if (tmpBag.bag.productID == selectedProduct.commodity.productID)
                    {
                        numMods = tmpBag.numMods;
                        found = true;
                        bag = tmpBag;

                        if(tmpBag.bag.maxNumMods != maxMods)
                        {
                            Debug.LogErrorf(
                                "Unexpected max mod count for {0} ({1}, expected {2})",
                                tmpBag.bag.productID,
                                tmpBag.bag.maxNumMods,
                                maxMods);
                        }

                        break;
                    }
                }
            }
            else
            {
                UpgradableRifle upgradableRifle = selectedProduct.commodity as UpgradableRifle;
                maxMods = upgradableRifle.maxNumMods;

                // Scan the known collection of rifles to find the matching type/level
                for (int i = 0; i < PlayerProfile.instance.ownedRifles.Count; i++)
                {
                    OwnedRifle tmpRifle = PlayerProfile.instance.ownedRifles[i];
                    if (tmpRifle.rifle.productID == selectedProduct.commodity.productID)
                    {
                        numMods = tmpRifle.numMods;
                        found = true;
                        rifle = tmpRifle;

                        if (tmpRifle.rifle.maxNumMods != maxMods)
                        {
                            Debug.LogErrorf(
                                "Unexpected max mod count for {0} ({1}, expected {2})",
                                tmpRifle.rifle.productID,
                                tmpRifle.rifle.maxNumMods,
                                maxMods);
                        }

                        break;
                    }
                }
            }

            // Take the slots that we have and set the relevant mod into
            // the slots, according to what mods exist against the current
            // bag or gun.
            if (found)
            {
                // Each slot falls into one of four states by index. With numMods 2, maxMods 4 and
                // five slots: slots 0 and 1 are purchased and show their mod or an empty socket,
                // slots 2 and 3 show the purchase overlay, and slot 4 is hidden.
                ModSlot[] slots = (!bagMode) ? gunModSlots : bagModSlots;

                for (int i = 0; i < slots.Length; i++)
                {
                    ModSlot slot = slots[i];
                    Constants.Commodity modItem;

                    if (bagMode)
                    {
                        modItem = bag.GetMod(i);
                    }
                    else
                    {
                        modItem = rifle.GetMod(i);
                    }

                    // A purchased slot holding a mod; modMode is passed so the slot presents
                    // itself for the current view.
                    if (found && numMods > i && modItem != null)
                    {
                        slot.gameObject.SetActive(true);
                        slot.SetContent(modItem, modMode);
                        slot.EnableOverlay(false, modMode);
                    }
                    else if(found && numMods > i)
                    {
                        slot.gameObject.SetActive(true);
                        slot.SetEmpty(modMode);
                        slot.EnableOverlay(false, modMode);
                    }
                    else if(found && maxMods > i)
                    {
                        // Not yet purchased but within the maximum: an empty slot with the
                        // overlay.
                        slot.gameObject.SetActive(true);
                        slot.SetEmpty(false);
                        slot.EnableOverlay(true, modMode);
                    }
                    else
                    {
                        slot.gameObject.SetActive(false);
                    }

                    // Handlers are assigned rather than added, so running this on every refresh
                    // does not stack duplicate callbacks; the index lets the drop handler name the
                    // target slot for AttachModification.
                    slot._slotIndex = i;
                    slot.OnSlotDown = null;
                    slot.OnSlotUp = null;
                    slot.OnSlotClicked = OnModSlotClicked;
                    slot.OnDropReceived = OnModSlotReceivedProduct;
                    // Re-applies the highlight so only the selected slot shows as selected.
                    slot.SetSelected(selectedSlot == slot);
                }

                // If we're in mod mode we're ready to show the price of buying and upgrading the next slot.
                if(modMode)
                {
                    // The slot cost shows only in mod view while a slot remains to buy; its number
                    // is the base cost of the bundle GetSelectedUpgrade finds for the next slot.
                    if(numMods >= maxMods)
                    {
                        modCostContainer.SetActive(false);
                        buySlotButton.interactable = false;
                    }
                    else
                    {
                        modCostContainer.SetActive(true);
                        modCost.text = GetSelectedUpgrade().baseCost.ToString();
                        buySlotButton.interactable = true;
                    }
                }
                else
                {
                    modCostContainer.SetActive(false);
                }
            }
            else
            {
                // When the player does not own the selected product, every slot within the
                // catalogue maximum shows the locked overlay, the rest are hidden, and no cost is
                // shown.
                ModSlot[] slots = (!bagMode) ? gunModSlots : bagModSlots;

                for (int i = 0; i < slots.Length; i++)
                {
                    ModSlot slot = slots[i];
                    if(maxMods > i)
                    {
                        slot.EnableOverlay(true, modMode);
                    }
                    else
                    {
                        slot.gameObject.SetActive(false);
                    }
                }

                modCostContainer.SetActive(false);
            }
        }

        private void UpdateFilterBadges()
        {
            // Find the newly seen commodities and filter on what they are
            // turning on the green badges next to specific media nav cells
            int gearNew = 0;
            // Counts GadgetsSeen entries with value 0 for the current line, split into gear, mod
            // and gadget categories.
            int modNew = 0;
            int gadgetNew = 0;

            if (PlayerProfile.instance != null && PlayerProfile.instance.GadgetsSeen != null)
            {
                foreach (KeyValuePair<string, int> kvp in PlayerProfile.instance.GadgetsSeen)
                {
                    if (kvp.Value == 0)
                    {
                        // Each key is looked up in the catalogue to learn its product type; types
                        // outside the three current-line categories are ignored.
                        Constants.Commodity commodity = Constants.FetchCommodity(kvp.Key);

                        if (bagMode)
                        {
                            switch (commodity.productType)
                            {
                                case Constants.ProductType.Bag:
                                    gearNew++;
                                    break;

                                case Constants.ProductType.BagMod:
                                    modNew++;
                                    break;

                                case Constants.ProductType.ThiefGadget:
                                    gadgetNew++;
                                    break;
                            }
                        }
                        else
                        {
                            switch (commodity.productType)
                            {
                                case Constants.ProductType.Rifle:
                                    gearNew++;
                                    break;

                                case Constants.ProductType.RifleMod:
                                    modNew++;
                                    break;

                                case Constants.ProductType.SniperGadget:
                                    gadgetNew++;
                                    break;
                            }
                        }
                    }
                }
            }

            int index = 0;

            // The gadget badge takes position 0 when shown, and the mod badge then takes the next
            // position.
            if (gadgetNew > 0)
            {
                newGadgetBadge.Show(index++);
            }
            else
            {
                newGadgetBadge.Hide(false);
            }

            bool showModBadge = false;

            // New mods are badged only while the selected product is a bag or rifle and is the one
            // currently equipped.
            if(modNew > 0 && selectedProduct != null)
            {
                if (selectedProduct.commodity.productType == Constants.ProductType.Bag || 
                    selectedProduct.commodity.productType == Constants.ProductType.Rifle)
                {
                    bool rifleOrBagEquipped;
                    if (!bagMode)
                    {
                        rifleOrBagEquipped = selectedProduct.commodity.productID == PlayerProfile.instance.equippedRifle.rifle.productID;
                    }
                    else
                    {
                        rifleOrBagEquipped = selectedProduct.commodity.productID == PlayerProfile.instance.equippedBag.bag.productID;
                    }

                    showModBadge = rifleOrBagEquipped;
                }
            }

            if (showModBadge)
            {
                newModBadge.Show(index++);
            }
            else
            {
                newModBadge.Hide(false);
            }
        }

        private void UpdateSale()
        {
            // Does nothing until the profile and its sales table exist.
            if (PlayerProfile.instance == null || PlayerProfile.instance.sales == null)
            {
                return;
            }

            // Hide the deal notification that leads to the botique by default
            bool saleIsActive = false;

            // The sale is read under the "bagsNguns" key into the inherited currentSale field,
            // which AttemptPurchase and ShowConversation also read; a failed lookup sets the field
            // to null through the out parameter.
            if (PlayerProfile.instance.sales.TryGetValue("bagsNguns", out currentSale) && currentSale.IsSaleActive())
            {
                // Mayday, we're hit!
                saleIsActive = true;

                // Show this text if there is a deal running
                TimeSpan saleDurationDifference = TimeSpan.FromMilliseconds(currentSale.remainingTime);
                // TimeSpan.Hours is the hour component only, so whole days of a remaining time
                // longer than a day are not part of this text; remainingTime is read as
                // milliseconds.
                dealEndsText.text = string.Format(GetText("SALE_ENDS"), saleDurationDifference.Hours, saleDurationDifference.Minutes, saleDurationDifference.Seconds);
                saleAmt.text = string.Format(GetText("SALE_OFF"), currentSale.saleAmt);
                
                // The sale announcement appears once per sale: seenSale is set right after the
                // modal is shown, and watchedVideo is cleared so the next ad cycle starts fresh.
                if (!currentSale.seenSale)
                {
                    int index;
                    ModalParams param = new ModalParams
                    {
                        Type = ModalType.Error,
                        Title = GetText("VIDEO_AD_BNG_SUCCESS_TITLE"),
                        Message = string.Format(GetText("VIDEO_AD_BNG_SUCCESS_MESSAGE"), currentSale.saleAmt),
                        Features = ModalFeature.Ok,
                    };

                    Core.instance.ShowModal(out index, param);
                    currentSale.seenSale = true;
                    watchedVideo = false;
                }
            }

            // The deal timer appears only in item view; the percentage only alongside a visible
            // price.
            dealEnds.SetActive(saleIsActive && !modMode);
            saleAmt.gameObject.SetActive(saleIsActive && upsellPriceObject.activeInHierarchy);

            // The video button stays disabled until OnResolveAdvertising reports an ad; while no
            // sale runs and no reward has been earned, an ad check is requested on every poll,
            // about once a second from Update.
            videoAdButton.interactable = false;

            if (!watchedVideo && !saleIsActive)
            {
                adService.TryCreateAd(Ads.AdType.Rewarded, GetAdDecisionPoint(), this.OnResolveAdvertising);
            }

            // If the currently selected product is all properties and not mods, and the upsell sale banner property
            // has changed, force a refresh of the store contents to force the upsell offer to appear or go away
            // because of the sale.
            if (selectedProduct != null && !modMode && lastSaleUpdate != saleIsActive)
            {
                // Only a change in sale state re-runs the click path, so the price text and sale
                // label switch over once rather than on every poll.
                lastSaleUpdate = saleIsActive;
                OnProductClick(0f, selectedProduct);
            }
        }

        private string GetAdDecisionPoint()
        {
            // The decision point follows the line and is used for both the availability check and
            // the ad shown.
            return (!bagMode) ? "ad_guns_rewarded" : "ad_bags_rewarded";
        }

        private void OnResolveAdvertising(Ads.AdType type, string tag, bool available)
        {
            // The clapper animation runs exactly when the video button is usable.
            videoAdButton.interactable = available;
            clapper.enabled = videoAdButton.interactable;
            _advertisingAvailable = available;
        }

        private void OnRetryAdvertising(Ads.AdType type, string adTag, bool available)
        {
            // Called after an ad ended without a reward. If another ad is available the player may
            // retry, which shows it while OnRewardedAdState stays subscribed, or refuse, which
            // unsubscribes; otherwise a no-retry message is shown and the subscription is dropped
            // at once.
            if (available)
            {
                int index;
                ModalParams param = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetText("VIDEO_AD_ERROR_TITLE"),
                    Message = GetText("VIDEO_AD_ERROR_MESSAGE_RETRY"),
                    Features = ModalFeature.Ok | ModalFeature.Refuse,
                    OnPositveAction = () =>
                        {
                            adService.ShowRewardedAd(GetAdDecisionPoint());
                        },
                    OnNegativeAction = () =>
                        { 
                            adService.OnRewardedAdState -= OnRewardedAdState; 
                        },
                };

                Core.instance.ShowModal(out index, param);
            }
            else
            {
                int index;
                ModalParams param = new ModalParams
                {
                    Type = ModalType.Error,
                    Title = GetText("VIDEO_AD_ERROR_TITLE"),
                    Message = GetText("VIDEO_AD_ERROR_MESSAGE_NO_RETRY"),
                    Features = ModalFeature.Ok,
                };

                Core.instance.ShowModal(out index, param);

                adService.OnRewardedAdState -= OnRewardedAdState;
            }
        }

        //Attempt to trigger a video ad and request the sale if the user watches the video
        public void OnTriggerSale()
        {
            //Disable the button and hide the animation
            videoAdButton.interactable = false;
            // The button and clapper are disabled before the ad starts, and the state handler is
            // subscribed before the ad is shown so it receives the ad's state changes.
            clapper.enabled = false;

            if (adService != null)
            {
                adService.OnRewardedAdState += OnRewardedAdState;
                adService.ShowRewardedAd(GetAdDecisionPoint());
            }

            // Cleared after requesting the ad; only a later RewardResultComplete state sets it
            // again.
            watchedVideo = false;
        }

        private void OnRewardedAdState(Ads.AdState state, string adTag)
        {
            // Hide and Failed both end an ad. If RewardResultComplete arrived first, the sale is
            // requested and its reply refreshes contents and conversation, and the handler
            // unsubscribes here; otherwise a fresh availability check routes to
            // OnRetryAdvertising.
            switch(state)
            {
                case Ads.AdState.Hide:
                case Ads.AdState.Failed:
                    if (watchedVideo)
                    {
                        //We succeeded so request a sale
                        PlayerProfile.instance.RequestBagsNGunsSale(() => 
                        { 
                            UpdateContents();
                            ShowConversation();
                        });

                        adService.OnRewardedAdState -= OnRewardedAdState;
                    }
                    else
                    {
                        adService.TryCreateAd(Ads.AdType.Rewarded, GetAdDecisionPoint(), this.OnRetryAdvertising);
                    }

                    break;

                case Ads.AdState.RewardResultComplete:
                    watchedVideo = true;
                    break;
            }
        }

        /// <summary>
        /// Raised when a mod slot has been clicked - this typically switches us into mod mode.
        /// </summary>
        /// <param name="duration"></param>
        /// <param name="ds"></param>
        private void OnModSlotClicked(float duration, DragSlot ds)
        {
            // Slot clicks are ignored in item view.
            if (!modMode) return;

            ModSlot slot = (ModSlot)ds;

            // A purchased slot becomes the selection, replacing any selected mod; ToggleModMode
            // returns at once here because modMode is already true and force is false, so the mod
            // list is refreshed by the explicit UpdateModContents call.
            if(slot.purchased)
            {
                if(selectedMod != null)
                {
                    selectedMod.SetSelected(false);
                    selectedMod = null;
                }
                
                if(selectedSlot != null)
                {
                    selectedSlot.SetSelected(false);
                }

                selectedSlot = slot;
                slot.SetSelected(true);

                ToggleModMode(true, false);
                UpdateModContents();
            }
            else 
            {
                // Clicking an unpurchased slot buys the next slot for the selected product, but
                // only if the player owns that product.
                bool owned = 0 < PlayerProfile.instance.GetAvailableItems(selectedProduct.commodity);

                if(owned)
                {
                    UpgradeSelected();
                }
            }

            UpdateFilterBadges();
            ShowConversation();
        }

        private bool OnModSlotReceivedProduct(DragSlot ds, DragableProduct dp)
        {
            PlayerProfile pp = PlayerProfile.instance;

            // Returning false rejects the drop: while an attach is pending, when the slot cannot
            // accept this commodity, or when the player holds no copy of it.
            if(_attachingModification || !ds.CanAccept(dp.commodity) || 0 >= pp.GetAvailableItems(dp.commodity))
            {
                return false;
            }

            // The slot can take this and the user owns the product,
            // so apply the modification to the current owned profile.
            InventoryItem item = null;

            // Finds the inventory item of the owned bag or rifle matching the selection by
            // productID; if none matches, nothing is attached but the drop is still consumed
            // below.
            if(bagMode)
            {
                // Scan the known collection of bags to find the matching type/level
                for (int i = 0; i < PlayerProfile.instance.ownedBags.Count; i++)
                {
                    OwnedBag tmpBag = PlayerProfile.instance.ownedBags[i];
                    if(tmpBag.bag.productID == selectedProduct.commodity.productID)
                    {
                        item = tmpBag.inventoryItem;
                        break;
                    }
                }
            }
            else
            {
                // Scan the known collection of rifles to find the matching type/level
                for (int i = 0; i < PlayerProfile.instance.ownedRifles.Count; i++)
                {
                    OwnedRifle tmpRifle = PlayerProfile.instance.ownedRifles[i];
                    if (tmpRifle.rifle.productID == selectedProduct.commodity.productID)
                    {
                        item = tmpRifle.inventoryItem;
                        break;
                    }
                }
            }

            if(item != null)
            {
                int oldSlot = 0;

                // With oldSlot fixed at zero the check reads: the mod's current index is
                // non-negative and equals the target slot. A mod already in slot 2 dropped on slot
                // 2 is rejected.
                int newSlot = item.GetModIndex(dp.commodity as ModBase);
                int previousSlot = newSlot;
                if(oldSlot <= newSlot && previousSlot == ds._slotIndex)
                {
                    // The mod is already attached to this slot, nothing to do.
                    return false;
                }
                
                // Display a shield while the mods are communicated to the server
                ModalParams param;
                param = new ModalParams
                {
                    Type = ModalType.Status,
                    Features = ModalFeature.TitlePleaseWait,
                    Message = GetGeneralText("COMMUNICATING"),
                };

                // A status modal covers the screen while the server is asked; its handle is kept
                // so the callback can dismiss it.
                Core.instance.ShowSmallModal(out _communicatingModal, param);

                // Attach the modification to the user's inventory
                _attachingModification = true;
                // The callback dismisses the modal and clears the guard before anything else, so
                // both happen whether or not err is set.
                pp.AttachModification(item, dp.commodity, ds._slotIndex, (err, mitem) =>
                {
                    Core.instance.DismissSmallModal(ref _communicatingModal);

                    _attachingModification = false;

                    // Errors are only logged; on success with a rifle the equipped rifle's
                    // CleanRifle is called after the attach. The UI is rebuilt in either case.
                    if (!String.IsNullOrEmpty(err))
                    {
                        Debug.LogError(err);
                    }
                    else if (!bagMode)
                    {
                        // The user has switched out a rifle, force the rifle to clear out any mods that are unauthorized given the new mods.
                        pp.equippedRifle.CleanRifle();
                    }

                    // Reset UI

                    selectedMod = null;
                    // selectedMod is cleared first so UpdateModContents does not run the click
                    // path on a kept mod selection during this rebuild.
                    UpdateContents();
                    ShowConversation();

                    if (bagMode)
                    {
                        UpdateBagStats();
                    }
                    else
                    {
                        UpdateRifleStats();
                    }
                });
            }

            // Swallow the event even in an error condition.
            return true;
        }

        private void UpdateBagStats()
        {
            // Fills the bag stat rows for the selected product compared with the profile's
            // upgraded bag; a locked product shows the locked panel and no stats.
            if(selectedProduct == null)
            {
                return;
            }

            bagComparison.SetActive(!selectedProduct.locked);
            rifleComparison.SetActive(false);
            lockedComparison.SetActive(selectedProduct.locked);

            if(!selectedProduct.locked)
            {
                // We use the previously owned values if the player has already
                // got this product, otherwise we use the newly created approximation
                // (if the product has upgrades available and there's different levels,
                // we can add logic here to determine what will be compared)
                UpgradableBag upgradeBag = selectedProduct.commodity as UpgradableBag;

                // Three sources for the comparison bag: the profile's upgradedBag when the
                // selection is equipped, a new Bag filled from the owned entry's values when
                // owned, or a new Bag filled by the catalogue's CalculateBagStats when not owned.
                bool owned = 0 < PlayerProfile.instance.GetAvailableItems(upgradeBag);
                bool selectedIsEquipped = upgradeBag.productID == PlayerProfile.instance.equippedBag.bag.productID;

                Bag equippedBag = PlayerProfile.instance.upgradedBag;
                Bag comparisonBag = null;

                if(selectedIsEquipped)
                {
                    // We need to use the upgraded Bag here
                    comparisonBag = equippedBag;
                }
                else if(owned)
                {
                    // Search and find the owned bag that is being displayed
                    for(int i = 0; i < PlayerProfile.instance.ownedBags.Count; i++)
                    {
                        OwnedBag bag = PlayerProfile.instance.ownedBags[i];
                        if(bag.bag.productID == upgradeBag.productID)
                        {
                            // This is a bag we own, so let's find what it can do for us..
                            comparisonBag = new Bag();
                            bag.ApplyValuesToBag(ref comparisonBag);
                            break;
                        }
                    }

                    // An owned product with no matching owned entry is logged, and comparisonBag
                    // stays null.
                    if(comparisonBag == null)
                    {
                        Debug.LogErrorf("No owned bag found for {0}", upgradeBag.humanReadableID);
                    }
                }
                else
                {
                    // This is a product that we don't own, so let's see what it could
                    // do for us!
                    comparisonBag = new Bag();
                    upgradeBag.CalculateBagStats(ref comparisonBag);
                }

                // Now populate the stats with the comparison item and get
                // it to paint the difference.
                _bagCapacity.UpdateStat(Constants.FormatCurrency(comparisonBag.capacity), 
                    (!modMode) ? _statFontSize : _modModeStatFontSize, 
                    (comparisonBag.capacity != upgradeBag.baseCapacity) ? modifiedValueColor : unmodifiedValueColor);
                // The capacity difference reduces to comparison minus equipped capacity with no
                // division, so after the clamp in UpdateDifference 150 against 100 gives 50, shown
                // as 1.
                _bagCapacity.UpdateDifference(
                    (float)(Constants.maxBagCapacity - equippedBag.capacity - (Constants.maxBagCapacity - comparisonBag.capacity)));

                // Toughness uses the same form, comparison minus equipped; its colour flags a gap
                // from base toughness above 0.001.
                _bagToughness.UpdateStat(ConvertToNumber(comparisonBag.toughness),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonBag.toughness - upgradeBag.baseToughness) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _bagToughness.UpdateDifference(
                    (float)(Constants.maxBagToughness - equippedBag.toughness - (Constants.maxBagToughness - comparisonBag.toughness)));

                // Drip rate is measured against the maximum: the difference is (equipped −
                // comparison) / |equipped − max|, positive when the comparison drips less. With
                // max 10, equipped 6 and comparison 4, that is 2 / 4 = 0.5.
                bool isDripUnmodified = Mathf.Abs(comparisonBag.dripRate - upgradeBag.baseDripRate) <= 0.001f;

                _bagDripRate.UpdateStat(string.Format(GetText("DRIP_RATE_VALUE"), ConvertToNumber(comparisonBag.dripRate)),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (!isDripUnmodified) ? modifiedValueColor : unmodifiedValueColor);

                _bagDripRate.UpdateDifference(
                    (float)(equippedBag.dripRate - Constants.maxBagDripRate - (comparisonBag.dripRate - Constants.maxBagDripRate)) / Mathf.Abs(equippedBag.dripRate - Constants.maxBagDripRate));

                _bagDripRateCashIcon.color = (!isDripUnmodified) ? modifiedValueColor : unmodifiedValueColor;

                // This one we just show and don't animate the change because the thief's max weight is always the same so "weight added" is just their weight.
                _bagWeight.UpdateStat(string.Format(GetText("WEIGHT_VALUE"), ConvertToNumber(comparisonBag.weight)), 
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    unmodifiedValueColor);
                // Weight is always drawn in the unmodified colour; its difference is (equipped −
                // comparison) / |equipped − defaultMaxBagWeight|, so a lighter comparison bag is
                // positive. Equipped 8, comparison 6, default max 10: 2 / 2 = 1.
                _bagWeight.UpdateDifference(
                    (float)(
                        (equippedBag.weight - Constants.Thief.defaultMaxBagWeight) - 
                        (comparisonBag.weight - Constants.Thief.defaultMaxBagWeight)) 
                            / Mathf.Abs(equippedBag.weight - Constants.Thief.defaultMaxBagWeight));
            }
        }

        private void UpdateRifleStats()
        {
            // Same layout as the bag stats, for rifles; the equipped side is the profile's
            // equipped rifle object.
            if (selectedProduct == null)
            {
                return;
            }

            rifleComparison.SetActive(!selectedProduct.locked);
            bagComparison.SetActive(false);
            lockedComparison.SetActive(selectedProduct.locked);

            if (!selectedProduct.locked)
            {
                UpgradableRifle upgradeRifle = selectedProduct.commodity as UpgradableRifle;

                bool owned = 0 < PlayerProfile.instance.GetAvailableItems(upgradeRifle);
                // Equipped is tested by object reference here, unlike the productID test used for
                // bags.
                bool selectedIsEquipped = (upgradeRifle == PlayerProfile.instance.equippedRifle.rifle);

                UpgradableRifle equippedRifle = PlayerProfile.instance.equippedRifle.rifle;
                UpgradableRifle comparisonRifle = null;

                if (selectedIsEquipped)
                {
                    // We need to use the upgraded rifle here
                    comparisonRifle = equippedRifle;
                }
                else if (owned)
                {
                    // Search and find the owned rifle that is being displayed
                    for (int i = 0; i < PlayerProfile.instance.ownedRifles.Count; i++)
                    {
                        OwnedRifle rifle = PlayerProfile.instance.ownedRifles[i];
                        if (rifle.rifle.productID == upgradeRifle.productID)
                        {
                            // This is a rifle we own, so let's find what it can do for us..
                            comparisonRifle = (UpgradableRifle)rifle.rifle.Clone();
                            // UpdateStats runs on the clone, so the owned entry's rifle object is
                            // not the one recalculated.
                            comparisonRifle.UpdateStats();
                            break;
                        }
                    }

                    // An owned product with no owned entry is logged and leaves comparisonRifle
                    // null; an unowned product is compared through the catalogue rifle object
                    // directly.
                    if (comparisonRifle == null)
                    {
                        Debug.LogErrorf("No owned rifle found for {0}", upgradeRifle.humanReadableID);
                    }
                }
                else
                {
                    // This is a product that we don't own, so let's see what it could
                    // do for us!
                    comparisonRifle = upgradeRifle;
                }

                // Higher-is-better stats use (comparison − equipped) / (max − equipped): with max
                // damage 100, equipped 60 and comparison 80, the arrow shows 20 / 40 = 0.5,
                // clamped to the range −1 to 1.
                _rifleDamage.UpdateStat(ConvertToNumber(comparisonRifle.damage),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.damage - upgradeRifle.baseDamage) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleDamage.UpdateDifference(
                    (float)(Constants.maxRifleDamage - equippedRifle.damage - (Constants.maxRifleDamage - comparisonRifle.damage)) / (float)(Constants.maxRifleDamage - equippedRifle.damage));

                _rifleAccuracy.UpdateStat(ConvertToNumber(comparisonRifle.accuracy),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.accuracy - upgradeRifle.baseAccuracy) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleAccuracy.UpdateDifference(
                    (float)(Constants.maxRifleAccuracy - equippedRifle.accuracy - (Constants.maxRifleAccuracy - comparisonRifle.accuracy)) / (float)(Constants.maxRifleAccuracy - equippedRifle.accuracy));

                // Clip size is truncated to an integer before formatting.
                _rifleClipSize.UpdateStat(ConvertToNumber((int)comparisonRifle.ammoClip),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.ammoClip - upgradeRifle.baseAmmoClip) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleClipSize.UpdateDifference(
                    (float)(Constants.maxRifleAmmoClip - equippedRifle.ammoClip - (Constants.maxRifleAmmoClip - comparisonRifle.ammoClip)) / (float)(Constants.maxRifleAmmoClip - equippedRifle.ammoClip));

                _rifleReloadTime.UpdateStat(string.Format(GetText("RELOAD_TIME_VALUE"), ConvertToNumber(comparisonRifle.reloadTime)),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.reloadTime - upgradeRifle.baseReloadTime) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                // Reload time, reload drift and recoil are lower-is-better and measured from a
                // minimum: (equipped − comparison) / |equipped − min|. With min 1, equipped 3 and
                // comparison 2 the arrow shows 1 / 2 = 0.5.
                _rifleReloadTime.UpdateDifference(
                    (float)(equippedRifle.reloadTime - Constants.minRifleReloadRate - (comparisonRifle.reloadTime - Constants.minRifleReloadRate)) / Mathf.Abs(equippedRifle.reloadTime - Constants.minRifleReloadRate));

                _rifleReloadStability.UpdateStat(ConvertToNumber(comparisonRifle.reloadDrift),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.reloadDrift - upgradeRifle.baseReloadDrift) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleReloadStability.UpdateDifference(
                    (float)(equippedRifle.reloadDrift - Constants.minRifleDrift - (comparisonRifle.reloadDrift - Constants.minRifleDrift)) / Mathf.Abs(equippedRifle.reloadDrift - Constants.minRifleDrift));

                _rifleRecoil.UpdateStat(ConvertToNumber(comparisonRifle.recoil),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.recoil - upgradeRifle.baseRecoil) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleRecoil.UpdateDifference(
                    (float)(equippedRifle.recoil - Constants.minRifleRecoil - (comparisonRifle.recoil - Constants.minRifleRecoil)) / Mathf.Abs(equippedRifle.recoil - Constants.minRifleRecoil));

                _rifleZoom.UpdateStat(ConvertToNumber(comparisonRifle.zoom),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.zoom - upgradeRifle.baseZoom) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleZoom.UpdateDifference(
                    (float)(Constants.maxRifleZoom - equippedRifle.zoom - (Constants.maxRifleZoom - comparisonRifle.zoom)) / (float)(Constants.maxRifleZoom - equippedRifle.zoom));

                // Fire rate is higher-is-better against maxFireRate, in the same form as damage,
                // accuracy, clip size and zoom.
                _rifleFireRate.UpdateStat(string.Format(GetText("FIRE_RATE_VALUE"), ConvertToNumber(comparisonRifle.fireRate)),
                    (!modMode) ? _statFontSize : _modModeStatFontSize,
                    (Mathf.Abs(comparisonRifle.fireRate - upgradeRifle.baseFireRate) > 0.001f) ? modifiedValueColor : unmodifiedValueColor);
                _rifleFireRate.UpdateDifference(
                    (float)(Constants.maxFireRate - equippedRifle.fireRate - (Constants.maxFireRate - comparisonRifle.fireRate)) / (float)(Constants.maxFireRate - equippedRifle.fireRate));
            }
        }

        /// <summary>
        /// Generic handler for cell down events
        /// </summary>
        public void OnCellDown(float duration, Cell cell)
        {
            // Any press stops the auto-scroll. If the cell carries a new badge, its product is
            // marked seen in the profile, the cell leaves both tracking collections, and the
            // new-item button and filter badges are recomputed.
            centerOnCell = null;
            if (newCells.ContainsKey(cell))
            {
                PlayerProfile.instance.SetGadgetSeen(newCells[cell], true);
                newCells.Remove(cell);
                newItems.Remove(cell);
                cell.HideNewBadge(false);
                ShowNewItemButton();
                UpdateFilterBadges();
            }
        }

        /// <summary>
        /// Raised when a product cell is clicked. This will either switch us to the mod
        /// screen if it was the upgrade button, result in the product being selected,
        /// or purchased.
        /// </summary>
        /// <param name="duration"></param>
        /// <param name="cell">The object that was clicked.</param>
        public void OnProductClick(float duration, Cell cell)
        {
            // The view for this click comes from the cell's type: anything that is not an
            // UpgradableProductCell is treated as a mod. This local flag shadows the static
            // modMode and does not change it.
            bool modMode = !(cell is UpgradableProductCell);

            // The mods panel follows the clicked cell type, and an item click also drops any mod
            // selection.
            mods.SetActive(modMode);

            // Reset selection
            if (!modMode)
            {
                selectedMod = null;
            }

            SelectCell(cell, modMode);
        }

        /// <summary>
        /// Selects a cell.
        /// </summary>
        /// <param name="c">The cell to select.</param>
        /// <param name="modMode">If set to <c>true</c> the cell is a modification.</param>
        private void SelectCell(Cell c, bool modMode)
        {
            // Deselect any cell that's already selcted.
            int level = PlayerProfile.instance.Level;

            // Selecting a mod clears the slot selection and moves the highlight; the secondary
            // sell button is enabled only when at least one copy is owned.
            if (modMode)
            {
                ProductCell pc = (ProductCell)c;

                if(selectedSlot != null)
                {
                    selectedSlot.SetSelected(false);
                    selectedSlot = null;
                }

                if (selectedMod != null && selectedMod != pc)
                {
                    selectedMod.SetSelected(false);
                }

                selectedMod = pc;
                selectedMod.SetSelected(true);

                // Handle the button state now
                bool owned = 0 < PlayerProfile.instance.GetAvailableItems(pc.commodity);
                sellButton2.interactable = owned;
            }
            else
            {
                UpgradableProductCell pc = (UpgradableProductCell)c;


                if (selectedSlot != null)
                {
                    selectedSlot.SetSelected(false);
                    selectedSlot = null;
                }

                if (selectedProduct != null && selectedProduct != pc)
                {
                    selectedProduct.SetSelected(false);
                }

                selectedProduct = pc;
                // Tracked so ShowConversation's headline names this product.
                selectedCommodity = pc.commodity;

                // Get the available count of this product
                int availableCount = PlayerProfile.instance.GetAvailableItems(pc.commodity);

                bool owned = 0 < availableCount; 
                bool equipped;

                if (!bagMode)
                {
                    equipped = pc.commodity.productID == PlayerProfile.instance.equippedRifle.rifle.productID;
                }
                else
                {
                    equipped = pc.commodity.productID == PlayerProfile.instance.equippedBag.bag.productID;
                }

                // Display the relevant buttons according to whether we
                // own it or not.
                if (owned)
                {
                    // Owned: equip is offered unless already equipped, buy becomes the upgrade
                    // button, and sell needs a paid item that is either not equipped or held in
                    // more than one copy, so an equipped single copy cannot be sold but two copies
                    // can.
                    equipButton.interactable = !equipped;
                    buyButton.interactable = true;

                    sellButton.interactable = (!equipped || availableCount > 1) && pc.salesGroup.offerings[0].baseCost > 0;
                    buyButtonText.text = GetText("UPGRADE");
                }
                else
                {
                    equipButton.interactable = false;
                    // Not owned: only purchase is possible, and only when IsPurchasable allows it.
                    buyButton.interactable = IsPurchasable(pc);
                    sellButton.interactable = false;
                    buyButtonText.text = GetText("PURCHASE");
                }

                // The locked marker shows for an unowned item whose minRank exceeds the player's
                // level.
                lockedGear.SetActive(!owned && pc.commodity.minRank > level);
                lockedGearLevel.text = string.Format(GetGeneralText("LEVEL_SHORTEST"), pc.commodity.minRank);

                pc.SetSelected(true);

                // Update the products stats before we descend into mod mode
                if (bagMode)
                {
                    UpdateBagStats();
                }
                else
                {
                    UpdateRifleStats();
                }

                UpdateModSlots();
            }

            // Both branches end here because the text and the mod badge depend on the selection
            // just made.
            ShowConversation();
            UpdateFilterBadges();
        }

        // Check conditions for the cell being buyable
        private static bool IsPurchasable(ProductCell cell)
        {
            // Purchasable means the first offering is paid with Cash or Gold and the player's
            // level is at least the item's minRank; any other payment model, such as
            // RewardedHidden, is never purchasable here.
            int level = PlayerProfile.instance.Level;
            Constants.PaymentModel pm = cell.salesGroup.offerings[0].paymentModel;
            bool unlocked =
                (pm == Constants.PaymentModel.Cash || pm == Constants.PaymentModel.Gold) &&
                 !(cell.commodity.minRank > level);
            return unlocked;
        }

        private void OnPromoteSaleAdvertising()
        {
            // Offers a sale in return for watching a video: yes runs OnTriggerSale, no buys the
            // selected product at once through its first offering. The handle goes into the
            // inherited _purchaseModal.
            ModalParams param  = new ModalParams
            {
                Type = ModalType.Message,
                Title = GetText("SALE_OFFER_TITLE"),
                Message = string.Format(GetText("SALE_OFFER_MESSAGE"), Constants.GameGlobals.maxBagNRifleSale),
                Features =  ModalFeature.Yes | ModalFeature.No,
                OnPositveAction = OnTriggerSale,
                OnNegativeAction = () => 
                    {
                        AttemptDirectPurchase(null, selectedProduct.salesGroup.offerings[0], Constants.PurchaseType.Default);
                    },
            };

            Core.instance.ShowModal(out _purchaseModal, param);
        }
        // Buys the currently selected product - unlocks mod mode if you already
        // own it, or creates a purchase modal. Also configures above data
        // if no purchase has already been initiated.
        public override void AttemptPurchase()
        {
            // A pending direct purchase blocks new attempts.
            if (_attemptingDirectPurchase)
            {
                // Maybe show them a busy spinner? Maybe not...
                return;
            }

            // Buy it!
            bool owned = 0 < PlayerProfile.instance.GetAvailableItems(selectedProduct.commodity);

            // If the player has the product, then switch to mod
            // mode.
            if (owned)
            {
                // For an owned product the buy button buys the next slot in mod view and switches
                // to mod view otherwise.
                if(modMode)
                {
                    UpgradeSelected();
                }
                else
                {
                    ToggleModMode(true, false);
                }
            }
            else if(IsPurchasable(selectedProduct))
            {
                // Unowned and purchasable: with no active sale and an ad ready the player is first
                // offered the video sale; otherwise the first offering is bought directly.
                if(currentSale == null || !currentSale.IsSaleActive())
                {
                    // If sales are available and the player isn't in a sale, then we should provide a simple modal button allowing them
                    // to request a sale.
                    if(_advertisingAvailable)
                    {
                        OnPromoteSaleAdvertising();
                    }
                    else
                    {
                        AttemptDirectPurchase(null, selectedProduct.salesGroup.offerings[0], Constants.PurchaseType.Default);
                    }
                }
                else
                {
                    AttemptDirectPurchase(null, selectedProduct.salesGroup.offerings[0], Constants.PurchaseType.Default);
                }
            }
        }

        /// <summary>
        /// Raised when the user wants to equip a bag or gun. This swaps the
        /// currently equipped one with the product in the main cell display.
        /// </summary>
        public void EquipSelected()
        {
            // Equipping only happens while the main animator's show flag is set, then the whole
            // screen refreshes.
            if (mainAnimator.GetBool(_animIdShow))
            {
                if(bagMode)
                {
                    PlayerProfile.instance.EquipBag(selectedProduct.commodity as UpgradableBag);
                }
                else
                {
                    PlayerProfile.instance.EquipRifle(selectedProduct.commodity as UpgradableRifle);
                }

                UpdateContents();
            }
        }

        private Constants.ProductBundle GetSelectedUpgrade()
        {
            // Finds the bundle that buys the next slot for the selected product. nextModLevel is
            // the purchased count plus one, and a bundle matches when baseMods plus its level for
            // this product equals it: with baseMods 1 and 2 purchased slots, nextModLevel is 3 and
            // the level-2 bundle is returned.
            Constants.ProductBundle bundle = null;

            if (bagMode)
            {
                UpgradableBag bag = selectedProduct.commodity as UpgradableBag;

                int baseMods = bag.baseNumMods;
                int maxMods = bag.maxNumMods;
                int nextModLevel = -1;

                OwnedBag userBag = null;
                int i;

                for (i = 0; i < PlayerProfile.instance.ownedBags.Count; i++)
                {
                    userBag = PlayerProfile.instance.ownedBags[i];
                    if (userBag.bag.productID == selectedProduct.commodity.productID)
                    {
                        nextModLevel = userBag.numMods + 1;
                        break;
                    }
                }

                // Returns null once every slot is bought: with maxMods 4 and 4 purchased,
                // nextModLevel is 5.
                if (nextModLevel > maxMods)
                {
                    return null;
                }

                IList<Constants.ProductBundle> bundles = Constants.FindExclusiveBundles(Constants.BundleType.BagUpgrade, selectedProduct.commodity);
                // For a product the player does not own, nextModLevel stays −1, so no bundle
                // matches unless baseMods plus a level equals −1; a missing upgrade bundle is
                // logged only for owned products.
                if (bundles.Count == 0 && nextModLevel != -1)
                {
                    Debug.LogErrorf("MISSING UPGRADE PRODUCT FOR: {0}", userBag.bag.productID);
                    return null;
                }

                for (i = 0; i < bundles.Count; i++)
                {
                    if (baseMods + bundles[i].GetLevel(selectedProduct.commodity) == nextModLevel)
                    {
                        bundle = bundles[i];
                        break;
                    }
                }
            }
            else
            {
                // The rifle branch mirrors the bag branch using rifle upgrade bundles and the
                // owned rifles.
                UpgradableRifle rifle = selectedProduct.commodity as UpgradableRifle;

                int baseMods = rifle.baseNumMods;
                int maxMods = rifle.maxNumMods;
                int nextModLevel = -1;

                OwnedRifle userRifle = null;
                int i;

                for (i = 0; i < PlayerProfile.instance.ownedRifles.Count; i++)
                {
                    userRifle = PlayerProfile.instance.ownedRifles[i];
                    if (userRifle.rifle.productID == selectedProduct.commodity.productID)
                    {
                        nextModLevel = userRifle.numMods + 1;
                        break;
                    }
                }

                if (nextModLevel > maxMods)
                {
                    return null;
                }

                IList<Constants.ProductBundle> bundles = Constants.FindExclusiveBundles(Constants.BundleType.RifleUpgrade, selectedProduct.commodity);
                if (bundles.Count == 0 && nextModLevel != -1)
                {
                    Debug.LogErrorf("MISSING UPGRADE PRODUCT FOR: {0}", userRifle.rifle.productID);
                    return null;
                }

                for (i = 0; i < bundles.Count; i++)
                {
                    if (baseMods + bundles[i].GetLevel(selectedProduct.commodity) == nextModLevel)
                    {
                        bundle = bundles[i];
                        break;
                    }
                }
            }

            return bundle;
        }

        /// <summary>
        /// Raised when the user wants to upgrade a bag or gun by adding
        /// a modification to the next available slot. This will increment the
        /// slot counter and allow the product to be sold.
        /// </summary>
        public void UpgradeSelected()
        {
            // A null bundle, because no slot is left or no bundle matches, is only logged;
            // otherwise the bundle is bought through the direct purchase path, whose completion
            // lands in DirectPurchaseCompleted.
            Constants.ProductBundle bundle = GetSelectedUpgrade();
            if (bundle == null)
            {
                Debug.LogError("MISSING UPGRADE!");
            }
            else
            {
                AttemptDirectPurchase(null, bundle, Constants.PurchaseType.Default);
            }
        }

        public override void DirectPurchaseCompleted(string error, Constants.ProductBundle bundle, bool chatNotify)
        {
            // On success the shopkeeper reacts and the cell for what was bought celebrates; the
            // screen refreshes in every case so the buttons reflect the new inventory.
            base.DirectPurchaseCompleted(error, bundle, chatNotify);

            if(String.IsNullOrEmpty(error))
            {
                OnSpeechHappy();

                if (modMode && selectedMod != null)
                {
                    selectedMod.CelebratePurchase();
                }
                else if(!modMode && selectedProduct != null)
                {
                    selectedProduct.CelebratePurchase();
                }
            }

            // Purchase has completed, ensure the buttons are reset
            UpdateContents();
        }

        public void SellSelected()
        {
            Constants.Commodity commod;
            if (modMode)
            {
                // Sells one copy of the selected mod in mod view, or of the selected product
                // otherwise; the Unity object test treats a missing or destroyed cell as no
                // selection and passes null.
                commod = (!selectedMod) ? null : selectedMod.commodity;
            }
            else
            {
                commod = (!selectedProduct) ? null : selectedProduct.commodity;
            }

            AttemptSellSelected(commod, 1);
        }

        protected override void ShowConversation()
        {
            // Chooses the lower panel content in priority order: a selected slot holding a mod,
            // then no selected mod (general greeting or the selected product's upsell), then a
            // selected mod.
            int level = PlayerProfile.instance.Level;

            // Check whether there is a modification that the user has moused over
            // and show that up on the below UI.
            if (selectedSlot != null && selectedSlot.commodity != null)
            {
                itemDetails.SetActive(true);
                conversation.SetActive(false);
                upsell.SetActive(true);

                // A filled slot shows its mod's name and description without price or lock.
                upsellTitle.text = selectedSlot.commodity.humanReadableID;
                upsellAbout.text = selectedSlot.commodity.description;
                upsellPrice.text = string.Empty;

                upsellPriceObject.SetActive(false);
                lockedObject.SetActive(false);
            }
            else if (selectedMod == null)
            {
                // With nothing selected the greeting uses the player's nick and a line-specific
                // general text; the headline reads selectedCommodity, which PerformInvoke sets
                // when opening in mod view.
                if (selectedProduct == null)
                {
                    itemDetails.SetActive(true);
                    conversation.SetActive(true);
                    upsell.SetActive(false);
                    saleAmt.gameObject.SetActive(false);

                    Text itemTitle = (!bagMode) ? itemDetailsRifleTitle : itemDetailsBagTitle;
                    string headline = selectedCommodity.humanReadableID;

                    // Default item text
                    upsellTitle.text = itemTitle.text = headline;
                    conversationSalutation.text = string.Format(GetText("SALUTATION"), PlayerProfile.instance.nick); 
                    
                    if (bagMode)
                    {
                        conversationText.text = GetText("CONVERSATION_BAG_GENERAL");
                    }
                    else
                    {
                        conversationText.text = GetText("CONVERSATION_RIFLE_GENERAL");
                    }
                }
                else
                {
                    itemDetails.SetActive(true);
                    conversation.SetActive(false);
                    upsell.SetActive(true);

                    // Status follows ownership then rank: owned shows the owned marker, a
                    // reachable rank shows the price when purchasable, and a rank above the
                    // player's level shows the locked texts with the required rank.
                    Constants.ProductBundle firstOffer = selectedProduct.salesGroup.offerings[0];

                    Text itemTitle = (!bagMode) ? itemDetailsRifleTitle : itemDetailsBagTitle;
                    string headline = selectedCommodity.humanReadableID;

                    // Update the nav buttons
                    upsellTitle.text = itemTitle.text = headline;

                    bool owned = 0 < PlayerProfile.instance.GetAvailableItems(selectedProduct.commodity);

                    if (owned)
                    {
                        // Default item text
                        upsellAbout.text = selectedCommodity.description;
                        upsellPriceObject.SetActive(false);
                        lockedObject.SetActive(false);
                        saleAmt.gameObject.SetActive(false);
                        ownedObject.SetActive(true);
                    }
                    else if (firstOffer.minRank <= level)
                    {
                        upsellAbout.text = selectedCommodity.description;

                        if(IsPurchasable(selectedProduct))
                        {
                            // The price is discounted by the active sale's saleAmt percent, so a
                            // saleAmt of 25 gives 0.25; without an active sale the fraction is 0.
                            float pricePercentage = currentSale == null || !currentSale.IsSaleActive() ? 0f : (float)currentSale.saleAmt / 100f;
                            upsellPrice.text = firstOffer.CreatePricingString(false, 1, pricePercentage);
                            upsellPriceObject.SetActive(true);
                            lockedObject.SetActive(false);
                            ownedObject.SetActive(false);
                            saleAmt.gameObject.SetActive(currentSale != null && currentSale.IsSaleActive());
                        }
                        else
                        {
                            upsellPriceObject.SetActive(false);
                            lockedObject.SetActive(false);
                            ownedObject.SetActive(false);
                            saleAmt.gameObject.SetActive(false);
                        }

                    }
                    else
                    {
                        // A locked item replaces its name and description with the locked texts.
                        upsellAbout.text = GetText("LOCKED_ITEM_INFO");
                        upsellTitle.text = GetText("LOCKED_GEAR");
                        lockedText.text = string.Format(GetGeneralText("LEVEL_SHORTEST"), firstOffer.minRank);
                        upsellPriceObject.SetActive(false);
                        lockedObject.SetActive(true);
                        ownedObject.SetActive(false);
                        saleAmt.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                // A selected mod shows its own name and description and no status object.
                conversation.SetActive(false);
                upsell.SetActive(true);
                saleAmt.gameObject.SetActive(false);

                upsellTitle.text = selectedMod.commodity.humanReadableID;
                upsellAbout.text = selectedMod.commodity.description;

                upsellPriceObject.SetActive(false);
                lockedObject.SetActive(false);
                ownedObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unforced calls do nothing when already in mod view. The static flag is set before
        /// UpdateContents because that refresh branches on it.
        /// </summary>
        private void ToggleModMode(bool on, bool force)
        {
            if (modMode && !force)
            {
                return;
            }

            if (on)
            {
                modMode = true;
                
                // The buttons start disabled; UpdateContents and the selection paths re-enable
                // what applies.
                equipButton.interactable = false;
                buyButton.interactable = false;
                sellButton.interactable = false;

                items.SetActive(false);
                mods.SetActive(true);

                // Clears the mod selection so the rebuilt list starts with no highlighted mod.
                selectedMod = null;

                UpdateContents();
                ShowConversation();


                // Listeners are told which line's mods are being examined.
                if (eventListener != null)
                {
                    eventListener.OnEvent(
                        (bagMode)
                            ? Noteable.ExaminingMods
                            : Noteable.ExaminingGunMods);
                }

                // The screen animator and the main animator both get the same modMode bool.
                screenAnimator.SetBool("modMode", true);
                mainAnimator.SetBool("modMode", true);

                // Slots and stats are refreshed again after the flag and animators change, with
                // the mod-view font size for the stats.
                UpdateModSlots();

                if (bagMode)
                {
                    UpdateBagStats();
                }
                else
                {
                    UpdateRifleStats();
                }
            }
        }

        /// <summary>
        /// Raised when one of the mod slot images are clicked - this shows the items currently relevant
        /// to that mod.
        /// </summary>
        private void ShowModPopup()
        {
            // Shows the mods panel and refreshes contents and text.
            mods.SetActive(true);

            UpdateContents();
            ShowConversation();
        }

        public void OnToggleGadgetFilter(bool on)
        {
            // Sets stayInPartyOnTransition before notifying the listener of the thief or sniper
            // role selection for the current line.
            if (on && eventListener != null)
            {
                // Lets not go back to the thief screen from here eh.
                stayInPartyOnTransition = true;

                eventListener.OnEvent(
                    (bagMode)
                        ? Noteable.SelectedThiefRole
                        : Noteable.SelectedSniperRole);
            }
        }


        public void OnToggleGearFilter(bool on)
        {
            // Filter toggles act only when switched on; turning one off does nothing here.
            if (on)
            {
                ToggleItemMode(true, false);
            }
        }

        public void OnToggleModFilter(bool on)
        {
            if (on)
            {
                ToggleModMode(true, false);
            }
        }

        private void ToggleItemMode(bool on, bool force)
        {
            // Mirror of ToggleModMode: unforced calls do nothing when already in item view.
            if (!modMode && !force)
            {
                return;
            }

            if (on)
            {
                modMode = false;

                buyButton.interactable = false;
                equipButton.interactable = false;
                sellButton.interactable = false;

                items.SetActive(true);
                mods.SetActive(false);

                selectedMod = null;

                UpdateContents();
                ShowConversation();

                // The return event is suppressed while the screen is invoking, so opening in item
                // view is not reported as leaving mod view.
                if (eventListener != null && !isInvoking)
                {
                    eventListener.OnEvent(Noteable.ReturnedFromExaminingMods);
                }

                screenAnimator.SetBool("modMode", false);
                mainAnimator.SetBool("modMode", false);

                UpdateModSlots();

                if (bagMode)
                {
                    UpdateBagStats();
                }
                else
                {
                    UpdateRifleStats();
                }
            }
        }

        /// <summary>
        /// Pressed when the player wants to transition into rifles or bags
        /// </summary>
        public void OnPressedGadgets()
        {
            // Notifies the listener of the role matching the current line.
            if (bagMode)
            {
                eventListener.OnEvent(Noteable.SelectedThiefRole);
            }
            else
            {
                eventListener.OnEvent(Noteable.SelectedSniperRole);
            }
        }

        public void OnPressedNewItemButton()
        {
            // Starts the auto-scroll in Update toward the first new item; with no new items the
            // press does nothing.
            if(newItems.Count > 0)
            {
                centerOnCell = newItems[0];
            }
        }

        public void ShowNewItemButton()
        {
            if(newItems.Count > 0)
            {
                // Tests whether the first new item is in view by shifting its rect by its anchored
                // position minus the scrolled distance (normalized position times content width)
                // and checking overlap with the scroll view's rect; the button shows only when
                // they do not overlap.
                RectTransform rt = newItems[0].GetComponent<RectTransform>();
                Rect r = rt.rect;

                // Take the rect, and modify the anchored position by the amount the scroll has moved to
                // get the correct visibility.
                r.x += rt.anchoredPosition.x - (itemScroll.horizontalNormalizedPosition * itemScroll.content.GetWidth());

                RectTransform target = itemScroll.GetComponent<RectTransform>();
                newItemButton.SetActive(!target.rect.Overlaps(r));
            }
            else
            {
                newItemButton.SetActive(false);
            }
        }
        protected override void Update()
        {
            base.Update();

            // Polls the sale once per accumulated second; adding 1 instead of resetting keeps the
            // rhythm, and after a long frame the missed polls run one per frame on the following
            // frames.
            if ((timeToUpdate -= Time.deltaTime) <= 0)
            {
                UpdateSale();
                timeToUpdate += 1f;
            }

            if (centerOnCell != null)
            {
                // Centres the target cell: the target is the cell's x less half the view width, as
                // a fraction of the scrollable distance. Content 1000 wide in a 400 view scrolls
                // 600, and a cell at x 500 gives (500 − 200) / 600 = 0.5. The position eases
                // toward it by 10 × deltaTime per frame.
                float x = centerOnCell.GetComponent<RectTransform>().anchoredPosition.x;
                Rect r = itemContent.GetComponent<RectTransform>().rect;
                float contentWidth = r.width;
                float scrollPanelWidth = itemScroll.GetComponent<RectTransform>().rect.width;
                float scrollableDistance = contentWidth - scrollPanelWidth;
                float halfWidth = scrollPanelWidth / 2f;

                float deltaTarget = x - halfWidth;

                float normalisedTarget = Mathf.Clamp01(deltaTarget / scrollableDistance);
                itemScroll.horizontalNormalizedPosition = Mathf.Lerp(itemScroll.horizontalNormalizedPosition, normalisedTarget, 10f * Time.deltaTime);

                // Within 0.001 of the target the scroll ends; if the target was the first new item
                // the new-item button is hidden, otherwise its visibility is recomputed.
                if (Mathf.Abs(normalisedTarget - itemScroll.horizontalNormalizedPosition) <= 0.001f)
                {
                    if(newItems.Count > 0)
                    {
                        if(newItems[0] == centerOnCell)
                        {
                            newItemButton.SetActive(false);
                        }
                        else
                        {
                            ShowNewItemButton();
                        }
                    }

                    // finish it
                    centerOnCell = null;
                }
            }
        }
        #endregion

        #region Types
        /// <summary>
        /// An instance of this is created for each stat, so that we can publicly expose
        /// the label, difference and value.
        /// </summary>
        [Serializable]
        public class StatBlock
        {

            /// <summary>
            /// Inspector references for one stat row: its label, its value text and the difference
            /// arrows.
            /// </summary>
            public Text _label;
            public Text _stat;
            public ObjectDifference _difference;

            /// <summary>
            /// Updates the stat block with the stat value.
            /// </summary>
            /// <param name="stat">The stat value.</param>
            /// <param name="size">The default text size of the stat value.</param>
            /// <param name="colour">The colour of the stat value.</param>
            public void UpdateStat(string stat, int size, Color colour)
            {
                // The label takes the same font size as the value so both change size together
                // between item and mod view.
                _stat.text = stat;
                _stat.fontSize = size;
                _stat.color = colour;
                _label.fontSize = size;
            }

            /// <summary>
            /// Updates the difference (green arrows).
            /// </summary>
            /// <param name="diff">The difference between the currently selected item vs.
            /// the same type of item that is already owned.</param>
            public void UpdateDifference(float diff)
            {
                // Differences are clamped to the range −1 to 1 before display, so callers may pass
                // unbounded or unnormalised values.
                _difference.ShowDifference(Mathf.Clamp(diff, -1f, 1f));
            }
        }
        #endregion
    }
}
