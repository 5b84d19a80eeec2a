/*
 * Shows how many units of a black market item remain and keeps that count for purchase checks; a
 * count of zero shows the sold-out marker and blocks purchase.
 */
using System;
using UnityEngine;
using Brameren;

namespace DALBEVEL
{
	public class BlackMarketCell : ProductCell
	{
		// Max 2147483647

		public UnityEngine.UI.Text remaining;
		public GameObject soldOut;

		public int amount
		{
			get;
			private set;
		}

		public void SetRemaining(string amt, int divisor)
		{
			if (amt == "INF")
			{
				amount = int.MaxValue;
				remaining.text = TextBible.instance.GetText("store_text", "INFINITE");
			}
			else
			{
				// The parsed count is floored at zero, then divided by the bundle size. For
				// example, "7" with divisor 3 gives 2.
				amount = Mathf.Clamp(int.Parse(amt), 0, int.MaxValue) / divisor;
				remaining.text = amount.ToString();
			}

			// The marker gets a random tilt only on the update that first makes the item sold out.
			if (!soldOut.activeSelf && amount == 0)
			{
				// Do quick spin
				RectTransform spinner = soldOut.GetComponent<RectTransform>();
				spinner.RotateAround(Vector3.one, Vector3.forward, (UnityEngine.Random.value * 2.0f - 1.0f) * 20.0f);
				spinner.anchoredPosition = Vector2.zero;
			}
			soldOut.SetActive(amount == 0);
		}

		public override bool CanPurchase()
		{
			return base.CanPurchase() && amount > 0;
		}
	}
}
