using Brameren;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DALBEVEL
{
    /// <summary>
    /// See issue #283.
    /// Note: It will be necessary to gracefully handle the situation in which no download is available due to non-availibility of network rather than just non-availability of network.
    /// </summary>
    public class AndroidBoot : MonoBehaviour
    {
        private const string _nextScene = "bank";

        private const int _numDownloadStages = 5;

        /// <summary>
        /// Wait time between animation steps.
        /// </summary>
        private const float DotWaitTime = 0.05f;

        /// <summary>
        /// Wait before a failed download is tried again.
        /// </summary>
        private const float NetworkDelay = 3f;

        public GameObject _servicesPrefab;

        /// <summary>
        /// Obb downloader.
        /// </summary>
        public DownloadHelper _downloads;

        /// <summary>
        /// Initial display.
        /// </summary>
        public GameObject _initialScreen;

        /// <summary>
        /// Downloading display.
        /// </summary>
        public GameObject _downloadScreen;

        /// <summary>
        /// Generic error display for fatal issues.
        /// </summary>
        public GameObject _errorScreen;

        /// <summary>
        /// Text display for download percentages.
        /// </summary>
        public Text _dlPercentage;

        private bool _downloading;
        private bool _downloaded;
        private bool _fatalError;

        private bool[] _downloadStages = new bool[_numDownloadStages];

        private readonly WaitForSeconds DotWait = new WaitForSeconds(DotWaitTime);
        private readonly WaitForSeconds BriefPause = new WaitForSeconds(1f);

        protected void Awake()
        {
            Application.targetFrameRate = 30;
            Input.multiTouchEnabled = false;
			Watchdog.FindOrCreate();

            _initialScreen.SetActive(false);
            _downloadScreen.SetActive(false);
            _errorScreen.SetActive(false);

			if (null == Director._logger)
			{
				var go = new GameObject("@@ Logger");
				DontDestroyOnLoad(go);
				Director._logger = go.AddComponent<Torrorex.Logger>();
			}
        }

        protected IEnumerator Start()
        {
            float timer = 0f;
            while (!IsStorageReady(false))
            {
                timer += Time.deltaTime;
                // Logs on every frame after 5 seconds without giving up; the wait continues until
                // storage is mounted.
                if (5f < timer)
                {
                    // NOTE: Do not use Debug.Assert* as there is issue with Unity 4.2 and not running dev builds.
                    Brameren.Debug.LogErrorf("Awake: long wait for storage. State = {0}", DeviceHelper.GetExternalStorageState());
                }

                yield return null;
            }

            if (IsDownloadRequired())
            {
                _initialScreen.SetActive(true);

                // Services are created only when no Meta instance exists yet, and the download
                // waits for both Meta and analytics to be ready.
                if (null != _servicesPrefab && null == Meta.Instance)
                {
                    DontDestroyOnLoad(GameObject.Instantiate(_servicesPrefab));
                }

                while (!Meta.Instance.Started || !MetaAnalytics.Ready)
                {
                    yield return null;
                }

                _initialScreen.SetActive(false);

                PerformDownload();                
            }
            else
            {
                InitialiseHeap();

                _initialScreen.SetActive(false);
                LoadNextScene();
            }
        }

        protected void Update()
        {
            // NOTE: There is an issue with buddybuild where forcing a scene to reload causes the assets bag that was used in the previous one to be released.
            // The UiScreens often have an can still have a handle to one of the resources dependent on the releases bag.  We can't clear down the current scene to 
            // move to the next stage of booting.
            if (_downloaded || _downloading || _fatalError)
            {
                // NOTE: In most places we handle the back key within main.cs
                if (Input.GetKeyUp(KeyCode.Escape))
                {
                    Application.Quit();
                }
            }
        }

        private void InitialiseHeap()
        {
            // Allocates and discards 30 MB, then forces a collection, so the managed heap has
            // already grown before the next scene loads.
            byte[] buffer = new byte[30 * 1024 * 1024];

            System.GC.Collect();
        }

        private bool IsStorageReady(bool readonlySufficient)
        {
            bool rtn = false;
            string state = DeviceHelper.GetExternalStorageState();
            if ("mounted" == state)
            {
                rtn = true;
            }
            else if (readonlySufficient)
            {
                // Read-only storage is accepted only when asked for, as after a finished download.
                rtn = "mounted_ro" == state;
            }

            return rtn;
        }

        private bool IsDownloadRequired()
        {
            bool result = false;

            if (BuildVersion.useObb && Brameren.DeviceHelper.RunningOnAndroid())
            {
                result = !DeviceHelper.IsObbDownloaded();
            }

            return result;
        }

        private void PerformDownload()
        {
            // Show download screen.
            bool bad = false;
            _downloadScreen.SetActive(true);
            _errorScreen.SetActive(false);

            // Where can we store obb.
            string storagePath = DeviceHelper.GetObbPath();
            // Without a storage path the download cannot begin and the error screen is permanent.
            if (!string.IsNullOrEmpty(storagePath))
            {
                _downloading = true;
                MetaAnalytics.DownloadStart();
                _downloads.Download(BuildVersion.obbUrl, storagePath, OnDownloadProgressCallback, OnDownloadCompleteCallback);
            }
            else
            {
                bad = true;
            }

            if (bad)
            {
                // Show generic error screen and don't listen for backwards - user needs to restart app as nothing will help them (this is a good proxy for a blocked download).
                _downloadScreen.SetActive(false);
                _errorScreen.SetActive(true);
                _fatalError = true;
            }
        }

        private void LoadNextScene()
        {
            SceneManager.LoadScene(_nextScene);
        }

        private void OnDownloadProgressCallback(int bytes, int total, int percentage)
        {
            _dlPercentage.text = percentage + "%";

            // Each 20 percent step is reported once; at 65 percent, steps 20, 40 and 60 are sent
            // unless already sent.
            for (int stage = 1; stage <= _numDownloadStages; stage++)
            {
                if (percentage >= (stage * 20) && !_downloadStages[stage - 1])
                {
                    _downloadStages[stage - 1] = true;
                    MetaAnalytics.DownloadProgress(stage * 20);
                }
            }
        }

        private void OnDownloadCompleteCallback(bool success)
        {
            StartCoroutine(WaitForObb(success));
        }

        private IEnumerator WaitForObb(bool success)
        {
            if (success)
            {
                InitialiseHeap();
                yield return BriefPause;
            }

            MetaAnalytics.DownloadComplete(success);

            _downloading = false;
            _downloaded = success;
            _downloadScreen.SetActive(false);

            if (success)
            {
                float timer = 0f;
                // Waits until storage is at least readable before loading the next scene.
                while (!IsStorageReady(true))
                {
                    timer += Time.deltaTime;
                    if (5f < timer)
                    {
                        Brameren.Debug.LogErrorf("Long wait for storage. State = {0}", DeviceHelper.GetExternalStorageState());
                    }

                    yield return null;
                }

                LoadNextScene();
            }
            else
            {
                // Clear up first.
                _errorScreen.SetActive(true);
                _fatalError = true;

                yield return new WaitForSeconds(NetworkDelay);

                // NOTE: Tests for actual network reachability and does not have a dependency on the meta stuff.
                while (!IsNetworkReachable())
                {
                    yield return DotWait;
                }

                _errorScreen.SetActive(false);
                _dlPercentage.text = "0%";
                _downloadScreen.SetActive(true);
                PerformDownload();
            }
        }

        private static bool IsNetworkReachable()
        {
            return NetworkReachability.NotReachable != Application.internetReachability;
        }
    }
}
