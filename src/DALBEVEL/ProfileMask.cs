/*
 * Shows one mask in the profile grid, switching between an unlocked and a locked look and
 * overlaying the equipped and highlight states. Initialise stores the mask, sets both sprites and
 * the locked material, clears the equipped and highlight overlays, then applies availability. A
 * click from the ClickableDuration on the displayed image is passed to the stored callback with
 * this mask.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    // Toggle between these states using the Highlight bool for Animator on Root
    // UnlockedBackground, Highlight, Equipped and Locked are all top-level root-objects
    public class ProfileMask : MonoBehaviour
    {
        public Constants.Commodity  commodity
        {
            get;
            private set;
        }

        public GameObject           _unlockedBackground;
        public GameObject           _lockedBackground;
        public GameObject           _highlight;
        public GameObject           _equipped;

        public Image                _displayed;
        public Image                _locked;

        public Text                 _idLabel;

        private ClickableDuration   _clickable;
        private Action<ProfileMask> _onClick;
        private bool                _available;

        protected void Awake()
        {
            _clickable = _displayed.GetComponent<ClickableDuration>();
            // Wired in Awake; a click that comes before Initialise finds no callback and does
            // nothing.
            _clickable.OnClick = OnClick;
        }

        // locked sprite uses "Locked" animation on child Animator
        public void Initialise(Constants.Commodity mask, Sprite sprite, Material lockedMaterial, bool available, Action<ProfileMask> onClick)
        {
            commodity = mask;
            _onClick = onClick;

            _displayed.sprite = sprite;
            // The locked image uses the same sprite, drawn with the given locked material.
            _locked.sprite = sprite;
            _locked.material = lockedMaterial;

            _highlight.SetActive(false);
            _equipped.SetActive(false);

            SetAvailable(available);
        }

        public void SetAvailable(bool available)
        {
            _available = available;
            _unlockedBackground.SetActive(available);
            _lockedBackground.SetActive(!available);
            _displayed.gameObject.SetActive(available);
            _locked.gameObject.SetActive(!available);
        }

        public void SetEquipped(bool equipped)
        {
            // Equip and highlight changes are ignored for an unavailable mask. Both switch the
            // unlocked background off while active, and turning either one off switches it back on
            // even if the other is still set.
            if (_available)
            {
                _unlockedBackground.SetActive(!equipped);
                _equipped.SetActive(equipped);
            }
        }

        public void SetHighlight(bool highlight)
        {
            if (_available)
            {
                _highlight.SetActive(highlight);
                _unlockedBackground.SetActive(!highlight);
            }
        }

        public void SetID(string id)
        {
            _idLabel.text = id;
        }

        /// <summary>
        /// The press duration from ClickableDuration is not used.
        /// </summary>
        private void OnClick(float duration)
        {
            if (null != _onClick)
            {
                _onClick(this);
            }
        }
    }
}
