/*
 * Configure fills a purchase button's quantity and price labels from a bundle, shows the cash or
 * gold symbol, and keeps a callback that OnClick later invokes with this button.
 */
using UnityEngine;
using UnityEngine.UI;

public class PriceOptionBtn : MonoBehaviour
{
	public Text quantity;
	public Text price;
	public Image cashSymbol;
	public Image goldSymbol;

	public Constants.ProductBundle bundle { get; private set; }

	public delegate void OnPurchase( PriceOptionBtn button );
	private OnPurchase _onPurchase;

	public void Configure( Constants.Commodity commodity, Constants.ProductBundle bundle, bool isBlackMarket, OnPurchase onPurchase )
	{
		this.bundle = bundle;
		_onPurchase = onPurchase;

		string mult;

		// With no commodity, the quantity is the format text with a count of 1; otherwise the
		// multiplicity string sets it below.
		if( commodity == null )
		{
			mult = TextBible.instance.GetText( "general_text", "ITEM_MULT_FMT" );
			quantity.text = string.Format( mult, 1 );
		}

		bool isCash = bundle.IsCashPurchase( isBlackMarket );
		cashSymbol.gameObject.SetActive( isCash );
		goldSymbol.gameObject.SetActive( !isCash );

		price.text = bundle.CreatePricingString( isBlackMarket, 1, 0.0f);

		// Multiplicity!
		if( commodity != null )
		{
			quantity.text = bundle.CreateMultiplicityString( commodity );
		}
	}

	public void OnClick()
	{
		// A click before Configure, or with a null callback, does nothing.
		if( _onPurchase != null )
		{
			_onPurchase( this );
		}
	}
}
