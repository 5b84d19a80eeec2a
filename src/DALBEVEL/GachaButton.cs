/*
 * Store button for one gacha bundle. Configure keeps the bundle, the click callback and the first
 * GachaToken in the bundle. The labels split the player's available tokens into whole spins
 * (tokens / tariff) and leftover fragments (tokens % tariff).
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace DALBEVEL
{
	public class GachaButton : MonoBehaviour
	{
		public Text _spinsLabel = null;
		
		public Text _fragmentsLabel = null;
		
		public GameObject _selectedBackground = null;
		
		public GameObject _unselectedBackground = null;

		public Animator _mainAnimator = null;

		System.Action<GachaButton> _onClick;

		public Constants.SalesGroup BundleOptions { get; private set; }

		public Constants.GachaToken Token { get; private set; }

		public void Configure(Constants.SalesGroup bundleOptions, System.Action<GachaButton> onClick)
		{
			_onClick = onClick;
			BundleOptions = bundleOptions;
			Token = bundleOptions.FindFirstCommodity<Constants.GachaToken>();
		}
		
		/// <summary>
		/// The opposite trigger is reset before the new one is set, so an earlier trigger that was
		/// never consumed cannot fire later.
		/// </summary>
		public void Selected(bool selected)
		{
			_selectedBackground.SetActive(selected);
			_unselectedBackground.SetActive(!selected);
			
			_mainAnimator.ResetTrigger(!selected ? "Pressed" : "Normal");
			_mainAnimator.SetTrigger(!selected ? "Normal" : "Pressed");
		}

		/// <summary>
		/// Integer division; with 7 tokens and a tariff of 3 this shows 2. Both update methods
		/// divide by tariff, so it must be nonzero.
		/// </summary>
		public void UpdateSpinState()
		{
			var profile = PlayerProfile.instance;
			var tariff = Token.tariff;
			var tokens = profile.GetAvailableTokens(Token);
			var gachas = tokens / tariff;
			
			_spinsLabel.text = gachas.ToString();
		}

		/// <summary>
		/// The remainder is what sits toward the next spin; 7 tokens with a tariff of 3 gives
		/// fragments 1, which is formatted together with the tariff.
		/// </summary>
		public void UpdateState()
		{
			var profile = PlayerProfile.instance;
			var tariff = Token.tariff;
			var tokens = profile.GetAvailableTokens(Token);
			var fragments = tokens % tariff;
			var format = TextBible.instance.GetText("store_text", "GACHA_FRAGMENT_FMT");

			_fragmentsLabel.text = string.Format(format, fragments, tariff);
		}

		public void Reset()
		{
			_mainAnimator.ResetTrigger("Normal");
			_mainAnimator.ResetTrigger("Pressed");
			_mainAnimator.SetTrigger("Normal");
		}

		public void OnClick()
		{
			if (null != _onClick) {
				_onClick(this);
			}
		}
	}
}
