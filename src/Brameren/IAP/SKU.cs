namespace Brameren
{
	public partial class IAP
	{
		/// <summary>
		/// A product sold through the app store. The price text and amount start as given (a
		/// placeholder text and 0) until the store prices the product in IAP.Init.
		/// </summary>
		public class SKU
		{
			public readonly string sku;
			public readonly string title;
			public readonly string description;
			public string price { get; private set; }
			public float priceAmount { get; private set; }

			/// Id the store lists the product under; null when it is the same as sku.
			readonly string storeSku;

			/// amount and currencyCode are not kept: nothing reads them from the SKU.
			public SKU(string sku, string storeSku, int amount, string price, string title, string description, float priceAmount, string currencyCode)
			{
				this.sku = sku;
				this.storeSku = storeSku;
				this.price = price;
				this.title = title;
				this.description = description;
				this.priceAmount = priceAmount;
			}

			internal string storeId
			{
				get { return storeSku ?? sku; }
			}

			internal void SetStorePrice(string price, float priceAmount)
			{
				this.price = price;
				this.priceAmount = priceAmount;
			}
		}
	}
}
