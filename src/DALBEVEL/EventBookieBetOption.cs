/*
 * Shows one bet choice: SetBet stores the bet, looks up its product bundle by pid and fills the
 * stake and reward texts, while Select and Deselect tint the button white or gray.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL {
	public class EventBookieBetOption : MonoBehaviour {
		public Button button;
		public Text betText;
		public Text rewardText;
		public GameObject cashSymbol;
		public GameObject goldSymbol;
		
		public Constants.BetDef bet;
		public Constants.ProductBundle prod;
		
		public void SetBet(Constants.BetDef b) {
			bet = b;
			prod = Constants.FetchBundle(b.pid);
			betText.text = b.FormattedText();
			rewardText.text = prod.CreatePricingString(false, b.odds, 0f);
			// Exactly one currency symbol is active: gold for Gold bundles, cash for every other
			// payment model.
			cashSymbol.SetActive(prod.paymentModel != Constants.PaymentModel.Gold);
			goldSymbol.SetActive(prod.paymentModel == Constants.PaymentModel.Gold);
		}
		
		public void Select() {
			button.image.color = Color.white;
		}
		
		public void Deselect() {
			button.image.color = Color.gray;
		}
	}
}
