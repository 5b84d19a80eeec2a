using UnityEngine;
using WebSocketSharp;
using Brameren;

namespace Brameren {
	/// <summary>
	/// Wraps a websocket-sharp socket behind ServerConnection; in async mode connect and close
	/// return at once and completion arrives through the event handlers.
	/// </summary>
	public class WebSocketConnection : ServerConnection {
		WebSocket ws;
		bool async;
		bool asyncIsClosing;

		public WebSocketConnection (string serverAddress, bool async) : base() {
			this.async = async;
			ws = new WebSocket (serverAddress, new string[]{});
			ws.OnMessage += (sender, e) => DoMessage( e.Data );
			ws.OnError += (sender, e) => DoError( e.Message );
			ws.OnOpen += (sender, e) => DoOpen();
			ws.OnClose += (sender, e) => DoClose();
			// Clears the closing flag whenever the socket reports closed, so IsClosing stops
			// reporting true after an async close ends.
			ws.OnClose += (sender, e) => AsyncClosingEnded();
		}

		public override void Connect() {
			if(async) {
				// The package's ConnectAsync and CloseAsync use delegate BeginInvoke, which .NET
				// does not support, so the blocking calls run on a pool thread instead.
				System.Threading.Tasks.Task.Run(() => ws.Connect());
			} else {
				ws.Connect();
			}
		}

		public override void Close() {
			if(async) {
				// Set before the close starts so IsClosing reports true even while ReadyState has not
				// yet moved to Closing.
				asyncIsClosing = true;
				System.Threading.Tasks.Task.Run(() => ws.Close());
			} else {
				ws.Close();
			}
		}

		public override void Send(string message) {
			ws.Send(message);
		}

		private void AsyncClosingEnded() {
			asyncIsClosing = false;
		}

		public override bool IsOpen () {
			return ws != null && ws.ReadyState == WebSocketState.Open;
		}
		
		public override bool IsClosed () {
			return ws != null && ws.ReadyState == WebSocketState.Closed;
		}

		public override bool IsConnecting () {
			return ws != null && ws.ReadyState == WebSocketState.Connecting;
		}

		public override bool IsClosing () {
			return asyncIsClosing || (ws != null && ws.ReadyState == WebSocketState.Closing);
		}
	}

}
