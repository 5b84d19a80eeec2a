/*
 * Downloads a file over HTTP to a local path and reports progress and completion on Unity's main
 * thread. Download first sends a HEAD request for the expected size, then starts an async
 * WebClient download into a ".download" temp file. WebClient callbacks only store their
 * DownloadInfo in two fields, and Update delivers them to the caller. On success Update renames
 * the temp file, saves the build marker that DeviceHelper.IsObbDownloaded checks, and restarts the
 * app's activity.
 */
using System;
using System.IO;
using System.Net;
using System.ComponentModel;
using UnityEngine;

namespace Brameren
{
    public class DownloadHelper : MonoBehaviour
    {
		public delegate void OnDownloadCompleteCallback(bool success);   // delegate for callsite when downloadfile has finished
        public delegate void OnDownloadProgressCallback(int bytes, int total, int percentage);  // delegate for callsite for handling progress

        // variables
		public class DownloadInfo
		{
			/// <summary>
			/// One instance per Download call, passed as WebClient's user state so each event finds
			/// its own request.
			/// </summary>
			public string url;
			public string path;
			public string temp;
			public bool done;
			public bool success;
			public string error;
			public bool cancelled;
			public int received;
			public int total;
			public int percentage;
			public OnDownloadProgressCallback cbProgress;
			public OnDownloadCompleteCallback cbDone;
		}

        /// <summary>
        /// Single slots filled by WebClient events and emptied by Update; a newer progress report
        /// replaces one not yet delivered.
        /// </summary>
        private DownloadInfo diProgress;
        private DownloadInfo diComplete;

		/// <summary>
		/// Expected size from the HEAD request; at 0 the completion size check is skipped.
		/// </summary>
		int downloadSize = 0;

		public void Download(string url, string path, OnDownloadProgressCallback cbProgress, OnDownloadCompleteCallback cbDone)
		{
            var di = new DownloadInfo();
            di.url = url;
            di.path = path;
            di.temp = path + ".download";
            di.cbProgress = cbProgress;
            di.cbDone = cbDone;

            // start with head request to get size
            try
            {
                // A missing or unparsable Content-Length leaves downloadSize unchanged.
                WebRequest request = System.Net.WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 15000;

                using (WebResponse response = request.GetResponse())
                {
                    int contentSize;
                    if (int.TryParse(response.Headers.Get("Content-Length"), out contentSize))
                    {
                        downloadSize = contentSize;
                    }
                }
            }
            catch (Exception ex)
            {
                // if head request fails, report error and cancel download
                di.error = (ex.Message);
                // The failure goes through the completion slot, so Update skips the rename and
                // calls cbDone(false) on the main thread.
                diComplete = di;
                return;
            }

            // Old target and temp files are removed first so the later File.Move does not hit an
            // existing destination.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (File.Exists(path))
				File.Delete(path);
            if (File.Exists(di.temp))
                File.Delete(di.temp);

            var client = new WebClient();
			client.DownloadFileCompleted +=
            	new AsyncCompletedEventHandler(OnDownloadComplete);
			client.DownloadProgressChanged +=
            	new DownloadProgressChangedEventHandler(OnUpdateDownloadProgress);

			var uri = new Uri(url);
            client.DownloadFileAsync(uri, di.temp, di);
		}

		void OnUpdateDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
		{
			var di = (DownloadInfo)e.UserState;
			// Byte counts are cast to int, so they hold only sizes up to int.MaxValue.
			di.received		= (int)e.BytesReceived;
			di.total		= (int)e.TotalBytesToReceive;
			di.percentage	= (int)e.ProgressPercentage;
			diProgress = di;
        }

		void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
		{
			var di = (DownloadInfo)e.UserState;
			di.done			= true;
			// Success needs both no cancellation and no error.
			di.success		= !e.Cancelled && e.Error == null;
			di.cancelled	= e.Cancelled;
			di.error		= e.Error != null ? e.Error.ToString() : null;

			// reject changed file size (may get wrong file)
			if (di.success && (downloadSize > 0))
			{
				var info = new FileInfo(di.temp);
				long size = info.Length;
				// E.g. HEAD said 1000 bytes but 990 arrived: the error reads "incomplete download!
				// 990 != 1000" and success becomes false.
				if (size != downloadSize)
				{
					di.error = string.Format("incomplete download! {0} != {1}", size, downloadSize);
					di.success = false;
				}
			}
            diComplete = di;
        }

        /// <summary>
        /// Each slot is emptied before its callback runs, so every report is delivered at most
        /// once.
        /// </summary>
        private void Update()
        {
			if (diProgress != null)
			{
				var di = diProgress;
				diProgress = null;
                if (di.cbProgress != null)
					di.cbProgress(di.received, di.total, di.percentage);
			}
			if (diComplete != null)
			{
				var di = diComplete;
				diComplete = null;

                // The rename, build marker and relaunch happen only when no error was recorded,
                // including the size check.
                if (!di.cancelled && di.error == null)
				{
					// rename to filename of download
					File.Move(di.temp, di.path);

                    // at this point we can assume the obb is properly downloaded
                    // so let's store the current build
                    PlayerPrefs.SetString("obbdownloadedbuild", "3614");

                    // relaunch app to start as fresh as possible
                    string className = DeviceHelper.activity.Call<AndroidJavaObject>("getClass").Call<string>("getName");
					// Builds a MAIN/LAUNCHER intent for the current activity's own class to start
					// the app over.
					using (AndroidJavaClass currentActivity = new AndroidJavaClass("java.lang.Class"))
					{
						AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", DeviceHelper.activity,
							currentActivity.CallStatic<AndroidJavaClass>("forName", className));

						// NEW_TASK with RESET_TASK_IF_NEEDED starts the activity as a fresh task.
						intent.Call<AndroidJavaObject>("setFlags",
							0x10000000 | // FLAG_ACTIVITY_NEW_TASK
							0x00200000   // FLAG_ACTIVITY_RESET_TASK_IF_NEEDED
						);

						intent.Call<AndroidJavaObject>("setAction", "android.intent.action.MAIN");
						intent.Call<AndroidJavaObject>("addCategory", "android.intent.category.LAUNCHER");

						DeviceHelper.activity.Call("startActivity", intent);
					}


				}
				// Only the success flag reaches the caller; the error text stays in DownloadInfo.
				if (di.cbDone != null)
					di.cbDone(di.success);
			}
		}

	}
}
