using System;

namespace Brameren {
	/// <summary>
	/// Clocks in milliseconds. clientTime is the device's clock since 1970 (UTC); now is the
	/// server's clock, the device's clock moved by the offset taken from the last reply's
	/// timestamp; timeSinceStartup counts from the start of the program. Unix time stamps in
	/// the data are seconds since 1970.
	/// </summary>
	public static class TimeHelper {
		static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		static readonly System.Diagnostics.Stopwatch startup = System.Diagnostics.Stopwatch.StartNew();
		static long serverOffset;

		public static long clientTime {
			get { return (long)(DateTime.UtcNow - epoch).TotalMilliseconds; }
		}

		public static long now {
			get { return clientTime + serverOffset; }
		}

		public static DateTime nowDT {
			get { return epoch.AddMilliseconds(now); }
		}

		public static long timeSinceStartup {
			get { return startup.ElapsedMilliseconds; }
		}

		/// <summary>
		/// Takes the server's time (milliseconds since 1970) as now.
		/// </summary>
		public static void SetServerTime(long serverTime) {
			serverOffset = serverTime - clientTime;
		}

		public static DateTime UnixTimeStampToUTCTime(long seconds) {
			return epoch.AddSeconds(seconds);
		}

		public static DateTime UnixTimeStampToLocalTime(long seconds) {
			return epoch.AddSeconds(seconds).ToLocalTime();
		}
	}
}
