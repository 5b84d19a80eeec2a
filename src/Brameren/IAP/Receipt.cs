namespace Brameren
{
	public partial class IAP
	{
		/// <summary>
		/// How a purchase ended: Cancelled when the buyer closed the store's dialog, Error when it
		/// failed, neither when it was paid and the server accepted it.
		/// </summary>
		public interface IReceipt
		{
			bool Cancelled { get; }
			bool Error { get; }
		}

		class Receipt : IReceipt
		{
			public Receipt(bool cancelled, bool error)
			{
				Cancelled = cancelled;
				Error = error;
			}

			public bool Cancelled { get; private set; }
			public bool Error { get; private set; }
		}
	}
}
