// Stand-in for the platform app store's in-app billing (the store's product list with prices, and
// its buy flow). No store and no payment exist here: the store lists only products that a test has
// listed, a purchase of a product it does not list fails, and every other purchase ends as cancelled
// by the user. Only a test's own call (SucceedNextPurchaseForTests, internal, so only the test
// assembly can reach it) makes the next purchase come back paid.
using System;
using System.Collections.Generic;

namespace Billing
{
	// A product as the store lists it: its id and the price the store asks for it.
	public class StoreProduct
	{
		public readonly string productId;
		public readonly string price;
		public readonly float priceAmount;
		public readonly string currencyCode;

		public StoreProduct(string productId, string price, float priceAmount, string currencyCode)
		{
			this.productId = productId;
			this.price = price;
			this.priceAmount = priceAmount;
			this.currencyCode = currencyCode;
		}
	}

	public enum PurchaseState
	{
		Cancelled,
		Failed,
		Paid
	}

	// How a buy flow ended. A paid purchase carries the store's order id and the receipt that the
	// game's server checks.
	public class StorePurchase
	{
		public readonly PurchaseState state;
		public readonly string error;
		public readonly string orderId;
		public readonly string receipt;

		public StorePurchase(PurchaseState state, string error, string orderId, string receipt)
		{
			this.state = state;
			this.error = error;
			this.orderId = orderId;
			this.receipt = receipt;
		}
	}

	public static class AppStore
	{
		static readonly Dictionary<string, StoreProduct> listed = new Dictionary<string, StoreProduct>();
		static bool succeedNextPurchase;

		// Answers with the asked-for products that the store lists; the others are left out.
		public static void QueryProducts(IEnumerable<string> productIds, Action<List<StoreProduct>> callback)
		{
			var found = new List<StoreProduct>();
			foreach (string id in productIds)
			{
				StoreProduct product;
				if (listed.TryGetValue(id, out product))
				{
					found.Add(product);
				}
			}
			callback(found);
		}

		public static void Purchase(string productId, Action<StorePurchase> callback)
		{
			bool pay = succeedNextPurchase;
			succeedNextPurchase = false;
			if (!listed.ContainsKey(productId))
			{
				callback(new StorePurchase(PurchaseState.Failed, "Item unavailable", null, null));
			}
			else if (pay)
			{
				string orderId = Guid.NewGuid().ToString("N");
				string receipt = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> {
					{ "orderId", orderId },
					{ "productId", productId }
				});
				callback(new StorePurchase(PurchaseState.Paid, null, orderId, receipt));
			}
			else
			{
				// Nobody is here to confirm and pay, so the buy dialog is closed unpaid.
				callback(new StorePurchase(PurchaseState.Cancelled, null, null, null));
			}
		}

		// Test hook: the store lists this product at this price from now on.
		internal static void ListProductForTests(string productId, string price, float priceAmount, string currencyCode)
		{
			listed[productId] = new StoreProduct(productId, price, priceAmount, currencyCode);
		}

		// Test hook: the next purchase comes back paid (a product the store does not list still fails).
		internal static void SucceedNextPurchaseForTests()
		{
			succeedNextPurchase = true;
		}

		// Test hook: back to an empty store list and unpaid purchases.
		internal static void ResetForTests()
		{
			listed.Clear();
			succeedNextPurchase = false;
		}
	}
}
