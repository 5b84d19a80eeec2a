/*
 * Handles Unity log traffic for one session. The first instance registers itself as the shared
 * instance, builds a session id from the device name and Unix seconds, and listens to
 * Application.logMessageReceived. Errors, exceptions and asserts from that feed go to
 * MetaAnalytics. The static SendLog, SendWarning and SendError methods write framed records to a
 * TCP stream while the socket is marked ready. Any socket failure clears the socket and the ready
 * flag, and later sends are then dropped.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Torrorex {
	public class Logger : MonoBehaviour {
		internal bool socketReady;

		private string _sessionId;
		private int _sessionSuffix;

		private TcpClient socket;
		private NetworkStream stream;
		
		static Logger instance;

		string prevLog;

		static IPAddress server = new IPAddress(new byte[] { 127, 0, 0, 1 } );
		static int port = 8001;

		internal string sessionId
		{
			// Reconnects are told apart by the suffix: counts 0 and 1 give the bare id, and 2
			// gives id-part2.
			get { return _sessionSuffix <= 1 ? _sessionId : string.Format("{0}-part{1}", _sessionId, _sessionSuffix); }
		}

		void Awake()
		{
			// Later copies leave the shared instance and the log subscription with the first one.
			if (instance != null) return;
			instance = this;
			TimeSpan epochTicks = new TimeSpan(new DateTime(1970, 1, 1).Ticks);
			TimeSpan unixTicks = new TimeSpan(DateTime.UtcNow.Ticks) - epochTicks;
			_sessionId = Brameren.DeviceHelper.GetDeviceName() + "-" + ((long)unixTicks.TotalSeconds).ToString();
			Application.logMessageReceived += HandleLog;
		}

		void OnDestroy()
		{
			instance = null;
			Application.logMessageReceived -= HandleLog;
		}

		void Connect()
		{
			try {
				socket = new TcpClient();
				socket.BeginConnect(server, port, ConnectCallback, socket);
			} catch (Exception) {
			}
		}

		void Disconnect()
		{
			if (!socketReady) return;
			socket.Close();
			socket = null;
			socketReady = false;
		}

		void Update()
		{
		}

		void _Send(string text)
		{
			var data = Encoding.UTF8.GetBytes(text);
			stream.BeginWrite(data, 0, data.Length, WriteCallback, data);
		}

		/// <summary>
		/// For records other than Log that arrive without a stack, the current trace is captured.
		/// Everything up to and including the line naming Logger.Send, or failing that Debug.Log,
		/// is cut so the trace starts at the caller.
		/// </summary>
		void _Send(LogType type, string text, string stack = null)
		{
			try {
				if (type != LogType.Log && string.IsNullOrEmpty(stack)) {
					stack = Environment.StackTrace;
					int markerIndex = stack.IndexOf("Logger.Send");
					if (markerIndex == -1) {
						markerIndex = stack.IndexOf("Debug.Log");
					}
					if (markerIndex > -1) {
						markerIndex = stack.IndexOf("\n", markerIndex);
						if (markerIndex > -1) {
							stack = stack.Substring(markerIndex + 1);
						}
					}
				}
				
				if (!socketReady) return;
				_Send(type.ToString());
				_Send("\u0001");
				_Send(text);
				_Send("\u0001");
				_Send(stack ?? string.Empty);
				_Send("\u0002");
			} catch (Exception ex) {
				socketReady = false;
				socket = null;
				Debug.LogError("Logger: socket error " + ex);
			}
		}

		/// <summary>
		/// The static senders use the shared instance, so one must be live.
		/// </summary>
		internal static void SendLog(string text, string stack = null)
		{
			instance._Send(LogType.Log, text, stack);
		}

		internal static void SendError(string text, string stack = null)
		{
			instance._Send(LogType.Error, text, stack);
			// Errors also go to analytics, whatever the socket's state.
			ReportError(text, stack);
		}

		internal static void SendWarning(string text, string stack = null)
		{
			instance._Send(LogType.Warning, text, stack);
		}

		static void ReportError(string log, string stack)
		{
			MetaAnalytics.SendError(log, stack);
		}

		void ConnectCallback(System.IAsyncResult ar)
		{
			try {
				socket.EndConnect(ar);
				// Each successful connect increases the session suffix by one.
				_sessionSuffix++;
			}
			catch (System.Exception) {
				socketReady = false;
				socket = null;
				Debug.Log("/Logger: unable to connect");
			}
		}

		void WriteCallback(System.IAsyncResult ar)
		{
			try {
				stream.EndWrite(ar);
			}
			catch (System.Exception) {
				socketReady = false;
				socket = null;
				Debug.Log("/Logger: unable to complete write");
			}
		}

		void HandleLog(string logString, string stackTrace, LogType type)
		{
			// A message identical to the previous one is skipped. Messages starting with '/' are
			// ignored, which keeps Logger's own "/Logger:" notices out of the error reports.
			if (prevLog == logString) return;
			if (!string.IsNullOrEmpty(logString) && logString[0] == '/') return;
			switch (type) {
				case LogType.Error:
				case LogType.Exception:
				case LogType.Assert:
					ReportError(logString, stackTrace);
					break;
			}
			prevLog = logString;
		}
	}
}
