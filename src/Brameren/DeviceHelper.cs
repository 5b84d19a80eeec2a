/*
 * Wraps Android device features for a Unity game: device identity, locale, storage, notifications,
 * vibration and audio state, plus a crash-recovery journal. Most calls go through the static
 * activity property, which fetches the Java activity once and then runs Init to read notification
 * and store state. Outside Android the activity stays null, and guarded methods fall back to
 * desktop values or do nothing. Results such as the device id, advertising id and OBB path are
 * cached in static fields after the first lookup. The journal methods share one in-memory copy and
 * a file in the temporary cache, so a run can recover data written before an exit.
 */
using System;
using System.IO;
using UnityEngine;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace Brameren
{
    // Purpose of this class is to provide a Unity wrapped interface to mobile dependent device specific features and information.
    public class DeviceHelper: MonoBehaviour
    {
		/// <summary>
		/// Notification options; the constructor leaves payload and audio path empty and turns
		/// vibration and badge off.
		/// </summary>
		public struct LocalNotificationParams
        {
            public int secondsFromNow;
            public string title;
            public string text;
            public string payload;
            public string audioPath;
            public bool vibrate;
            public bool showBadge;

            public LocalNotificationParams(int secondsFromNow, string title, string text)
            {
                this.secondsFromNow = secondsFromNow;
                this.title = title;
                this.text = text;
                payload = string.Empty;
                audioPath = string.Empty;
                vibrate = false;
                showBadge = false;
            }
        }

		/// <summary>
		/// Receives a reader over the journal bytes; the reader is only valid while the callback
		/// runs.
		/// </summary>
		public delegate void JournalCallback(StreamReader sr);

		/// <summary>
		/// Set by CheckIfOpenedFromNotification when the app was launched from a notification;
		/// otherwise they keep these defaults.
		/// </summary>
		public static bool openedNotificationIsLocal = true;
        public static string openedNotificationPayload = string.Empty;
        public static string openedNotificationTitle = string.Empty;
        public static string openedNotificationText = string.Empty;

		/// <summary>
		/// Values GetExternalStorageState can return when external storage is usable, read-only in
		/// the second case.
		/// </summary>
		public const string MEDIA_MOUNTED = "mounted";
		public const string MEDIA_MOUNTED_RO = "mounted_ro";

		private static AndroidJavaObject currentActivity;
		private static AndroidJavaClass _environment;
		private static string androidId;
		public static bool InstalledFromStore;
		private static string advertId;
		private static string obb_package;
		private static int obb_version;
		private static string obb_path;
		private static AndroidJavaClass detectAndroidJNI;
		public static bool openedFromNotification;
		private static string journalPath;
		private static MemoryStream journal;

		private static AndroidJavaClass environment
		{
			get
			{
				if (_environment == null)
					_environment = new AndroidJavaClass("android.os.Environment");
				return _environment;
			}
		}

		/// <summary>
		/// The currentActivity field is assigned before Init runs, so activity reads inside Init
		/// return it rather than fetching it again.
		/// </summary>
		public static AndroidJavaObject activity
		{
			get
			{
				// Without a Java VM (not on Android) there is no activity to fetch, and it stays null.
				if (currentActivity != null || !RunningOnAndroid())
					return currentActivity;
				using (var localMainClass = new AndroidJavaClass("se.brameren.shared.Gu3Activity"))
				{
					currentActivity = localMainClass.GetStatic<AndroidJavaObject>("currentActivity");
					Init();
				}
				return currentActivity;
            }
        }

        public static string GetUserLanguage()
        {
            string lang = "UNKNOWN";
            if (activity == null)
                return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; // not on Android: the system's language
            lang = activity.Call<string>("getUserLanguage");
            return lang;
        }

        /// <summary>
        /// Appends the first four characters of the device id to the model, then keeps only ASCII
        /// letters and digits; e.g. "Pixel 7" with id "a1b2…" becomes "Pixel7a1b2".
        /// </summary>
        public static string GetDeviceName()
        {
            // The device id must be at least four characters long, or Substring throws.
            string model = SystemInfo.deviceModel + GetDeviceId().Substring(0, 4);
            StringBuilder sb = new StringBuilder();
            for (int i = 0, ie = model.Length; i<ie; ++i)
            {
                if (
                    (model[i] >= 'A' && model[i] <= 'Z') ||
                    (model[i] >= 'a' && model[i] <= 'z') ||
                    (model[i] >= '0' && model[i] <= '9'))
                    sb.Append(model[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Needs currentActivity to be set, because CheckIfOpenedFromNotification reads the field
        /// directly.
        /// </summary>
        public static void Init()
        {
            CheckIfOpenedFromNotification();
            InstalledFromStore = activity.Call<bool>("isStoreVersion");
        }

        /// <summary>
        /// The value is cached after the first lookup, so later calls skip the Java round trip.
        /// </summary>
        public static string GetDeviceId()
        {
            if (androidId != null)
                return androidId;
            if (activity == null)
                return androidId = SystemInfo.deviceName; // not on Android: the machine's name
            using (var contentResolver = activity.Call<AndroidJavaObject>("getContentResolver"))
            {
                using (var localSecure = new AndroidJavaClass("android.provider.Settings$Secure"))
                {
                    androidId = localSecure.CallStatic<string>("getString", contentResolver, "android_id");
                    return androidId;
                }
            }
        }

        /// <summary>
        /// MD5 of the ASCII bytes of device id plus salt; a different salt gives a different hash
        /// for the same device.
        /// </summary>
        public static string GetDeviceHash(string salt = "")
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.ASCII.GetBytes(GetDeviceId() + salt);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // Each byte becomes two lowercase hex digits (0x0f gives "0f"), so the result is
                // always 32 characters.
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

		public static string GetDeviceAdId()
		{
			if (!string.IsNullOrEmpty(advertId))
				return advertId;
			// Reads the field instead of the activity property, so this returns empty and caches
			// nothing until something has fetched the activity.
			if (currentActivity == null)
				return string.Empty; // not on Android: no advertising id
			advertId = currentActivity.GetStatic<string>("advertisingId");
			return advertId;
		}

		public static long uptime
        {
            get
            {
                return activity.Call<long>("elapsedRealtime");
            }
        }

		public static void SendEmail(string to, string subject, string body)
		{
			if (activity == null)
				return; // not on Android: no mail app to hand the mail to
			currentActivity.Call("sendEmail", to, subject, body);
		}

		/// <summary>
		/// True exactly when a Java activity could be obtained.
		/// </summary>
		public static bool IsEmailAvailable()
		{
			return activity != null; // not on Android: no mail app
		}

		/// <summary>
		/// Off Android this returns the same string as MEDIA_MOUNTED, so callers treat storage as
		/// available.
		/// </summary>
		public static string GetExternalStorageState()
		{
			if (!RunningOnAndroid())
				return "mounted"; // not on Android: the machine's own storage is always there
			return environment.CallStatic<string>("getExternalStorageState");
		}

		// <external storage>/Android/obb/<package>/main.<versionCode>.<package>.obb
		public static string GetObbPath()
		{
			if (!string.IsNullOrEmpty(obb_path))
				return obb_path;
			// cache variabler
			if (obb_version == 0)
			{
				// Package name and versionCode are looked up only while obb_version is still 0, so
				// they are fetched once.
				obb_package = activity.Call<string>("getPackageName");
				AndroidJavaObject appInfo = activity.Call<AndroidJavaObject>("getPackageManager").Call<AndroidJavaObject>("getPackageInfo", obb_package, 0);
				obb_version = appInfo.Get<int>("versionCode");
			}
			using (AndroidJavaObject obb_dir = environment.CallStatic<AndroidJavaObject>("getExternalStorageDirectory"))
			{
				string dirStr = obb_dir.Call<string>("getPath");
                // E.g. directory "/storage/emulated/0", package "a.b.c" and version 12 give
                // "/storage/emulated/0/Android/obb/a.b.c/main.12.a.b.c.obb".
                obb_path = string.Format("{0}/Android/obb/{1}/main.{2}.{3}.obb", dirStr, obb_package, obb_version, obb_package);
			}
			return obb_path;
		}

		public static bool IsObbDownloaded()
		{
            // an obb downloaded by another build is treated as missing
            string obbbuild = PlayerPrefs.GetString("obbdownloadedbuild", string.Empty);
            // DownloadHelper writes this same marker after a successful download; with no marker
            // saved, only the file check decides.
            if (!string.IsNullOrEmpty(obbbuild) && obbbuild != "3614")
                return false;


            string obbpath = GetObbPath();
			if (string.IsNullOrEmpty(obbpath))
				return false;
			return File.Exists(obbpath);
		}

		/// <summary>
		/// The android.os.Build class handle is cached, and a nonzero raw class pointer means a
		/// Java VM was found.
		/// </summary>
		public static bool RunningOnAndroid()
		{
			if (detectAndroidJNI == null)
				detectAndroidJNI = new AndroidJavaClass("android.os.Build");
			return detectAndroidJNI.GetRawClass() != IntPtr.Zero;
		}



		/// <summary>
		/// A trigger time is saved under id, and a new notification is scheduled only when no saved
		/// time is later than TimeHelper.now.
		/// </summary>
		public static void SetUniqueLocalNotification(string id, LocalNotificationParams param)
		{
			if (PlayerPrefs.HasKey(id))
			{
				var now = PlayerPrefs.GetFloat(id);
                if (now > TimeHelper.now)
                    return;
			}
			// Stores now plus secondsFromNow times 1000; e.g. 60 seconds stores TimeHelper.now +
			// 60000.
			float nseconds = TimeHelper.now + param.secondsFromNow * 1000;
			PlayerPrefs.SetFloat(id, nseconds);
			SetLocalNotification(param);
		}

        public static void RegisterForNotifications()
        {
        }

        public static void SetLocalNotification(LocalNotificationParams param)
        {
			using (AndroidJavaObject alarmReceiver = new AndroidJavaObject("se.brameren.shared.Gu3AlarmReceiver"))
			{
				// These arguments are passed by position and must keep the order the Java
				// startAlarm method takes.
				alarmReceiver.CallStatic("startAlarm", new object[]{
					param.title,
					param.text,
					param.secondsFromNow,
					param.payload,
					param.audioPath,
					param.vibrate });
			}
		}

        /// <summary>
        /// Cancelling goes through the same Java receiver class that schedules the alarms.
        /// </summary>
        public static void CancelAllLocalNotifications()
        {
			using (AndroidJavaObject alarmReceiver = new AndroidJavaObject("se.brameren.shared.Gu3AlarmReceiver"))
			{
				alarmReceiver.CallStatic("cancelAll");
			}
		}

        /// <summary>
        /// When the launch did not come from a notification, the static notification fields keep
        /// their earlier values.
        /// </summary>
        public static void CheckIfOpenedFromNotification()
        {
			openedFromNotification = currentActivity.GetStatic<bool>("openedFromNotification");
			if (openedFromNotification)
			{
				// Any type other than "local" marks the notification as remote.
				openedNotificationIsLocal = currentActivity.GetStatic<string>("notificationType") == "local"; // local / gcm / other
				openedNotificationPayload = currentActivity.GetStatic<string>("notificationPayload");
				openedNotificationTitle = currentActivity.GetStatic<string>("notificationTitle");
				openedNotificationText = currentActivity.GetStatic<string>("notificationText");
            }
        }

		public static bool IsSilentOn()
		{
			var silent = activity.Call<bool>("isSilentOn");
			return silent;
		}

		public static bool IsVibrateOn()
		{
			if (activity == null)
				return false; // not on Android: nothing to vibrate
			var vibrate = activity.Call<bool>("isVibrateOn");
			return vibrate;
		}

		public static void Vibrate(int msec)
		{
			if (activity != null)
				activity.Call("vibrate", msec);
		}

		public static bool IsOtherAudioPlaying()
		{
			if (activity == null)
				return false; // not on Android: no other app's audio is known
			// Reads a Java field rather than calling a method.
			var playing = activity.Get<bool>("isOtherAudioPlaying");
			return playing;
		}

		/// <summary>
		/// AutoFlush makes each write reach the memory stream at once, so CloseJournal sees
		/// everything written.
		/// </summary>
		public static StreamWriter OpenJournal()
		{
			var w = new StreamWriter(new MemoryStream(256));
			w.AutoFlush = true;
			return w;
		}

		/// <summary>
		/// The writer must wrap a MemoryStream, as from OpenJournal, because its stream is cast. A
		/// null writer just rewrites the last journal to disk. Errors are logged and not thrown.
		/// </summary>
		public static void CloseJournal(ref StreamWriter w)
		{
			try
			{
				// write to local file for recovery purpose

				if (journal == null)
					journal = new MemoryStream(256);

				// write journal
				if (w != null)
				{
					// The shared journal is cleared first, so it holds only this writer's bytes.
					journal.Seek(0, SeekOrigin.Begin);
					journal.SetLength(0);
					w.Flush();
					w.BaseStream.Seek(0, SeekOrigin.Begin);
					((MemoryStream)w.BaseStream).WriteTo(journal);
				}

				// if journalpath has not been checked, do so now
				if (string.IsNullOrEmpty(journalPath))
				{
					// Built lazily because Application.temporaryCachePath comes from Unity at run
					// time.
					journalPath = Application.temporaryCachePath + "/txjrnl.bin";
				}

				// open/flush/close file
				var fs = new FileStream(journalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
				// OpenOrCreate keeps the old contents, so truncating stops a shorter journal from
				// leaving stale bytes at the end.
				fs.SetLength(0);
				journal.Flush();
				journal.Seek(0, SeekOrigin.Begin);
				journal.WriteTo(fs);
				fs.Close();
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
			}
		}

		/// <summary>
		/// The in-memory journal from this run wins; the file is read only when nothing was
		/// journaled since launch.
		/// </summary>
		public static void CheckJournal(JournalCallback cb)
		{
			// if journalpath has not been checked, do so now
			if (string.IsNullOrEmpty(journalPath))
			{
				journalPath = Application.temporaryCachePath + "/txjrnl.bin";
			}

			if (journal != null)
			{
				// stream to return
				MemoryStream ms = new MemoryStream(256);
				journal.Flush();
				journal.Seek(0, SeekOrigin.Begin);
				journal.WriteTo(ms);
				// The callback gets a separate copy, so reading it does not move the shared
				// journal's position.
				ms.Seek(0, SeekOrigin.Begin);
				cb(new StreamReader(ms));
			}
			else if (File.Exists(journalPath))	// (should only happen if app exits on URL loading)
			{
				// The file stream closes when the callback returns, so the callback must finish
				// reading first.
				using (FileStream fs = File.OpenRead(journalPath))
					cb(new StreamReader(fs));
				// Deleted after reading, so a recovered journal is delivered once.
				File.Delete(journalPath);
			}
		}
	}
}
