/*
 * Builds a support email from localized text keys and opens it through the device mail helper. The
 * body is the localized body text followed by a block of account, device, connection and session
 * details between two localized markers. It returns false, and sends nothing, when email is
 * unavailable.
 */
using System.Text;
using UnityEngine;

using DeltaDNA;
using Brameren;

namespace DALBEVEL {
	public static class MailHelper {

		private const string InfoBegin = "EMAIL_INFO_1";
		private const string InfoEnd = "EMAIL_INFO_2";

		private static string GetText(string key) {
			return TextBible.instance.GetText("general_text", key);
		}

		public static bool TrySendEmail(string toKey, string subjectKey, string bodyKey) {
			bool result = false;
			if (DeviceHelper.IsEmailAvailable()) {
				string to = GetText(toKey);
				// The subject text is a format string filled with the user assist ID.
				string subject = string.Format(GetText(subjectKey), Brameren.Dataset.userAssistId);

				StringBuilder sb = new StringBuilder(1024);
				sb.Append(GetText(bodyKey));

				sb.Append(GetText(InfoBegin));
				AppendUserData(sb);
				sb.AppendLine(GetText(InfoEnd));

				// Replaces literal backslash-n sequences in the localized text with real line
				// breaks.
				sb.Replace("\\n", "\n");
				DeviceHelper.SendEmail(to, subject, sb.ToString());
				result = true;
			}
			return result;
		}

		private static void AppendUserData(StringBuilder builder) {
			AppendUserID(builder);
			builder.AppendFormat("Device ID: {0}\n", Brameren.Dataset.userUniqueId);
			builder.AppendFormat("DDNA ID: {0}\n", Singleton<DDNA>.Instance.UserID);
			builder.AppendFormat("Device ID: {0}\n", DeviceHelper.GetDeviceId());
			builder.AppendFormat("Game Version: {0}\n", "0.3.3614");
			builder.AppendFormat("Platform: {0}\n", SystemInfo.systemMemorySize);
			builder.AppendFormat("Device Model: {0}\n", SystemInfo.deviceModel);
			builder.AppendFormat("OS Version: {0}\n", SystemInfo.operatingSystem);
			string s = "unknown";
			switch (Application.internetReachability) {
				case NetworkReachability.NotReachable:
					s = "none";
					break;
				case NetworkReachability.ReachableViaCarrierDataNetwork:
					s = "mobile";
					break;
				case NetworkReachability.ReachableViaLocalAreaNetwork:
					s = "wifi";
					break;
			}
			builder.AppendFormat("Connection: {0}\n", s);

			if ((null != Meta.Instance) && (null != Meta.Instance.Messenger)) {
				Brameren.ServerMessenger mm = Meta.Instance.Messenger;
				string session = mm.sessionId;
				builder.AppendFormat("Session: {0}\n", string.IsNullOrEmpty(session) ? "none" : session);
			}
		}

		/// <summary>
		/// Writes the nickname and a packed flags number. Bit 8 is an enabled account, bits 9–16
		/// hold the purchase count capped at 255, bit 17 is a store install, and the low byte is
		/// the sum of these counts. Example: account on, 3 purchases, store install gives d=5 and
		/// f=256|1536|131072|5=132869.
		/// </summary>
		private static void AppendUserID(StringBuilder builder)
		{
			builder.Append("User ID: ");
			if (!PlayerProfile.initialized) {
				builder.AppendLine("????#0");
				return;
			}

			PlayerProfile profile = PlayerProfile.instance;
			int d = 0;
			int f = 0;
			if (profile.accountEnabled) {
				f = 1 << 8;
				d = 1;
			}
			if (null != profile.IAPHistoryEntries) {
				int payingCount = Mathf.Min(255, profile.IAPHistoryEntries.Count);
				d += payingCount;
				f |= (payingCount << 9);
			}
			if (DeviceHelper.InstalledFromStore) {
				f |= (1 << 17);
				d += 1;
			}
			f |= (d & 0xff);

			builder.AppendFormat("{0}#{1}\n", profile.nick, f);
		}
	}
}
