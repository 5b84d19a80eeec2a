using System;
using System.Collections.Generic;
using UnityEngine;

namespace Brameren
{
	/// <summary>
	/// Sells the game's SKUs through the platform app store. Init asks the store for the SKUs'
	/// prices and is Ready once it has answered; a SKU the store did not price keeps a price
	/// amount of 0. Purchase runs the store's buy flow and reports a receipt: cancelled, an error,
	/// or a success, which needs both the store's payment and the server's check of its receipt.
	/// </summary>
	public partial class IAP : MonoBehaviour
	{
		/// Data set the server's receipt check runs through.
		public Dataset userData;

		public bool Ready { get; private set; }

		List<SKU> skus = new List<SKU>();

		public void Init(List<SKU> skuList)
		{
			Ready = false;
			skus = new List<SKU>(skuList);
			List<string> storeIds = new List<string>(skus.Count);
			for (int i = 0; i < skus.Count; i++)
			{
				storeIds.Add(skus[i].storeId);
			}
			Billing.AppStore.QueryProducts(storeIds, delegate(List<Billing.StoreProduct> products) {
				for (int i = 0; i < products.Count; i++)
				{
					for (int j = 0; j < skus.Count; j++)
					{
						if (skus[j].storeId == products[i].productId)
						{
							skus[j].SetStorePrice(products[i].price, products[i].priceAmount);
						}
					}
				}
				Ready = true;
			});
		}

		/// <summary>
		/// Returns the SKU given to Init with this id, or null. With validatedOnly, a SKU the store
		/// has not priced counts as not found.
		/// </summary>
		public SKU FindSKU(string sku, bool validatedOnly)
		{
			for (int i = 0; i < skus.Count; i++)
			{
				if (skus[i].sku == sku)
				{
					if (validatedOnly && skus[i].priceAmount <= 0f)
					{
						return null;
					}
					return skus[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Buys one SKU. cb is called exactly once.
		/// </summary>
		public void Purchase(string sku, Action<IReceipt> cb)
		{
			SKU item = FindSKU(sku, false);
			if (null == item)
			{
				Debug.LogError("IAP: unknown SKU " + sku);
				cb(new Receipt(false, true));
				return;
			}
			Billing.AppStore.Purchase(item.storeId, delegate(Billing.StorePurchase purchase) {
				switch (purchase.state)
				{
					case Billing.PurchaseState.Paid:
						VerifyWithServer(item, purchase, cb);
						break;

					case Billing.PurchaseState.Cancelled:
						cb(new Receipt(true, false));
						break;

					default:
						Debug.LogError("IAP: purchase failed: " + purchase.error);
						cb(new Receipt(false, true));
						break;
				}
			});
		}

		/// <summary>
		/// The server checks the store's receipt and credits the purchase; the purchase succeeds
		/// only when it accepts.
		/// </summary>
		void VerifyWithServer(SKU item, Billing.StorePurchase purchase, Action<IReceipt> cb)
		{
			userData.Execute("gu3iap", delegate(Json json) {
				json.Name("sku").Value(item.sku);
				json.Name("order").Value(purchase.orderId);
				json.Name("receipt").EscapedValue(purchase.receipt);
			}, delegate(string error, Dictionary<string, ParseNode> recv, List<Dataset.DataChange> changes) {
				if (null != error)
				{
					Debug.LogError("IAP: receipt check failed: " + error);
				}
				cb(new Receipt(false, null != error));
			});
		}
	}
}
