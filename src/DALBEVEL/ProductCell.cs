/*
 * Displays one product in a cell with an icon, a background for the owned, equipped or locked
 * state, a quality badge, a quantity label, a rank marker and optional dragging. Configure passes
 * the item to the base Cell, decides the lock from the player rank and loads the icon. SetQuantity
 * and SetEquipped change the held count or the equipped flag and rerun the display updates that
 * depend on them. Holding at least one of a rank-locked item overrides the lock for the icon,
 * badge and dragging, but CanPurchase still reports the raw lock.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    [RequireComponent(typeof(DragableProduct))]
    public class ProductCell : Cell
    {
        public Image _background;
        public Image _quality;
        public Image _content;
        public GameObject _quantityRoot;
        public Text _quantityLabel;
        public GameObject _rankRoot;
        public Sprite _noCommodity;
        public GameObject _smallLock;

        public Color _bronzeColor = Color.white;
        public Color _silverColor = Color.white;
        public Color _goldColor = Color.white;
        public Color _platinumColor = Color.white;
        public Sprite _bronzeQuality;
        public Sprite _silverQuality;
        public Sprite _goldQuality;
        public Sprite _platinumQuality;
        public GameObject _qualityBonus;
        public Image _qualityBonusImage;
        public Animator _qualityBonusAnimation;
        public bool _requiresQuantityLabel = true;
        public bool _requiresQualityBadge = true;
        public Sprite _ownedBackground;
        public Sprite _equippedBackground;
        public Sprite _lockedBackground;
        public Sprite _lockedAndOwnedBackground;

        /// <summary>
        /// Count held by the player, set by SetQuantity; a positive count lets a rank-locked item
        /// still show its icon, badge and quantity and be dragged.
        /// </summary>
        private int _numHeld;
        /// <summary>
        /// True when the player rank is non-negative and below the commodity's minimum rank; it is
        /// set only in Configure.
        /// </summary>
        protected bool _locked;
        private bool _equipped;
        private bool _isDragable;
        private DragableProduct _dragable;

        public bool locked
        {
            // Unlike _locked, this treats an item the player already holds as unlocked.
            get { return _locked && !(_numHeld > 0); }
        }

        private void Awake()
        {
            if (_qualityBonusAnimation != null)
            {
                // A random start time between 0 and 10 seconds keeps the bonus animations of
                // different cells from running in step.
                _qualityBonusAnimation.SetTime(UnityEngine.Random.Range(0.0f, 10.0f));
            }
        }

        public virtual void Configure(Constants.Commodity c, Constants.SalesGroup s, int playerRank, CellAction onDown, CellAction onUp, CellAction onClick, DragIcon dragIcon, ScrollRect parentScroll)
        {
            Configure(c, s, onDown, onUp, onClick);

            _dragable = GetComponent<DragableProduct>();
            _dragable.Configure(c, dragIcon, parentScroll);
            // Dragging needs a drag icon; UpdateDragable combines this with the lock.
            _isDragable = dragIcon != null;

            // A negative playerRank never locks; an empty cell turns off its Button so it can't be
            // clicked.
            if (null != commodity)
            {
                _locked = playerRank >= 0 && playerRank < c.minRank;
            }
            else
            {
                GetComponent<Button>().enabled = false;
            }

            _quantityRoot.SetActive(false);
            _quantityLabel.text = "0";

            // A sales group replaces the commodity icon with its first offering's icon, so the
            // group must have at least one offering.
            string iconTag = (null != c) ? c.icon : null;
            if (null != s)
            {
                iconTag = s.offerings[0].icon;
            }
            LoadSprite(iconTag);

            // These run after the lock is decided because each reads _locked; _numHeld is not
            // reset here and keeps any earlier SetQuantity value.
            UpdateDragable();
            UpdateQualityBadge();
            UpdateContentIcon();
            UpdateBackground();
        }

        protected override void OnSpriteLoaded(Sprite sprite)
        {
            _content.sprite = sprite;
        }

        // If returns true, should prompt player to purchase this item
        // Basically, whether this cell is accessible or not
        public override bool CanPurchase()
        {
            return !_locked;
        }

        private void UpdateBackground()
        {
            // Order of priority: empty cell, then equipped, then locked (split by whether any are
            // held), then the normal background; an equipped item shows as equipped even when
            // locked.
            if (null == commodity)
            {
                _background.sprite = _noCommodity;
            }
            else if (_equipped)
            {
                _background.sprite = _equippedBackground;
            }
            else if (_locked)
            {
                if (_numHeld < 1)
                {
                    _background.sprite = _lockedBackground;
                }
                else
                {
                    _background.sprite = _lockedAndOwnedBackground;
                }
            }
            else
            {
                _background.sprite = _ownedBackground;
            }
        }

        private void UpdateQualityBadge()
        {
            if ((null == commodity) || (false == _requiresQualityBadge))
            {
                _quality.enabled = false;
                return;
            }

            Sprite quality = null;
            // A badge appears only when the item is held or not locked; otherwise quality stays
            // null and the badge is hidden.
            if ((0 < _numHeld) || (false == _locked))
            {
                switch (commodity.quality)
                {
                    case Constants.CommodityQuality.Bronze:
                        quality = _bronzeQuality;
                        if (_qualityBonus != null)
                        {
                            _qualityBonusImage.color = _bronzeColor;
                        }
                        break;
                    case Constants.CommodityQuality.Silver:
                        quality = _silverQuality;
                        if (_qualityBonus != null)
                        {
                            _qualityBonusImage.color = _silverColor;
                        }
                        break;
                    case Constants.CommodityQuality.Gold:
                        quality = _goldQuality;
                        if (_qualityBonus != null)
                        {
                            _qualityBonusImage.color = _goldColor;
                        }
                        break;
                    // Any quality other than Bronze, Silver or Gold gets the platinum badge and
                    // colour.
                    default:
                        quality = _platinumQuality;
                        if (_qualityBonus != null)
                        {
                            _qualityBonusImage.color = _platinumColor;
                        }
                        break;
                }
            }
            _quality.sprite = quality;
            _quality.enabled = (null != quality);

            if (_qualityBonus != null)
            {
                // The bonus marker shows only for masks that have a visible badge and
                // dodgeAdrenaline above 1; for example, 1.2 shows it and 1.0 does not.
                if (commodity.productType == Constants.ProductType.Mask)
                {
                    Constants.ThiefMask mask = Constants.FindMask(commodity.productID);
                    _qualityBonus.SetActive((null != quality) && (mask.dodgeAdrenaline > 1f));
                }
                else
                {
                    _qualityBonus.SetActive(false);
                }
            }
        }

        private void UpdateDragable()
        {
            _dragable.enabled = _isDragable && (!_locked || _numHeld > 0);
        }

        private void UpdateContentIcon()
        {
            // If nothing is held and the item is locked, the icon is hidden and the rank
            // requirement is shown; otherwise the icon shows, plus the small lock for a held but
            // locked item.
            if (_numHeld < 1 && _locked)
            {
                _content.enabled = false;
                _rankRoot.SetActive(true);
                if (null != _smallLock)
                {
                    _smallLock.SetActive(false);
                }
            }
            else
            {
                _content.enabled = true;
                _rankRoot.SetActive(false);
                if (null != _smallLock)
                {
                    _smallLock.SetActive(_locked);
                }
            }
        }

        public void SetQuantity(int quantity, bool dontShowOne = false, bool dontShowZero = false)
        {
            _numHeld = quantity;
            UpdateBackground();
            UpdateContentIcon();
            UpdateQualityBadge();
            UpdateDragable();

            _quantityLabel.text = quantity.ToString();
            // Visibility starts from _requiresQualityBadge, and each rule below can only turn it
            // off. For example, with dontShowOne and 1 held it is hidden, with 2 held and unlocked
            // it shows, and when locked with 0 held it is hidden.
            bool showQuantity = _requiresQualityBadge;
            showQuantity &= !dontShowZero || _numHeld > 0;
            showQuantity &= !dontShowOne || _numHeld > 1;
            showQuantity &= !_locked || _numHeld > 0;
            _quantityRoot.SetActive(showQuantity);
        }

        public void SetEquipped(bool equipped)
        {
            _equipped = equipped;
            UpdateBackground();
        }
    }
} // namespace FE
