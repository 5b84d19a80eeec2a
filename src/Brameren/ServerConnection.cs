namespace Brameren {
	/// <summary>
	/// A text-message connection to the game server, as ServerMessenger uses it. Subclasses do the
	/// transport and report through DoOpen, DoClose, DoError and DoMessage, which may run on
	/// another thread.
	/// </summary>
	public abstract class ServerConnection {
		public delegate void StatusHandler();
		public delegate void TextHandler(string text);

		public event StatusHandler OnOpen;
		public event StatusHandler OnClose;
		public event TextHandler OnError;
		public event TextHandler OnMessage;

		public abstract void Connect();
		public abstract void Close();
		public abstract void Send(string message);
		public abstract bool IsOpen();
		public abstract bool IsClosed();
		public abstract bool IsConnecting();
		public abstract bool IsClosing();

		protected void DoOpen() {
			var h = OnOpen;
			if(h != null)
				h();
		}

		protected void DoClose() {
			var h = OnClose;
			if(h != null)
				h();
		}

		protected void DoError(string error) {
			var h = OnError;
			if(h != null)
				h(error);
		}

		protected void DoMessage(string message) {
			var h = OnMessage;
			if(h != null)
				h(message);
		}
	}
}
