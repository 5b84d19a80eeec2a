using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.IO;

namespace DALBEVEL
{
    public class StandaloneUI : MonoBehaviour
    {
        #region constants
        const float _messageDisplayTime = 2f;
        const string _fileExtension = "png";
        #endregion

        #region designed variables
        public GameObject _uiRoot;
        public Text _messageContent;
        #endregion

        #region private variables
        private float _messageTimer;
        private readonly Queue<string> _messages = new Queue<string>(8);
        private bool _capturingScreen;
        private int _scale = 1;
        private bool _displayPermitted = true;
        #endregion

        #region public static methods
        public static void Load()
        {
            #if UNITY_STANDALONE
            var gobj = new GameObject("Standalone", typeof(StandaloneUI));
            DontDestroyOnLoad(gobj);
            #endif
        }
        #endregion

        #region private methods
        void Awake()
        {
            _uiRoot.SetActive(false);

            _messageContent.text = string.Format("Save dir: {0}", Application.persistentDataPath);
        }

        void DisplayMessage(string message)
        {
            // add message to queue
            _messages.Enqueue(message);
        }

        void Update()
        {
            // message display timing
            if (_displayPermitted)
            {
                _messageTimer -= Time.deltaTime;
                if (0f >= _messageTimer && 0 < _messages.Count)
                {
                    var message = _messages.Dequeue();
                    _uiRoot.SetActive(true);
                    _messageContent.text= message;
                    _messageTimer = _messageDisplayTime;
                }
            }

            // UI interaction
            if (_displayPermitted && Input.GetKeyDown(KeyCode.KeypadDivide))
                _uiRoot.SetActive(!_uiRoot.activeInHierarchy);
            if (Input.GetKeyDown(KeyCode.KeypadMultiply) && !_capturingScreen)
                StartCoroutine(DoScreenCapture());
        }

        void BlockDisplay()
        {
            _displayPermitted = false;
            _uiRoot.SetActive(false);
        }

        void EnableDisplay()
        {
            _displayPermitted = true;
        }

        string CreateDefaultFilename()
        {
            var sceneName = Path.GetFileNameWithoutExtension(SceneManager.GetActiveScene().name);
            return string.Format("{0}_{1}x{2}_{3}.{4}", sceneName,
                Screen.width*_scale, Screen.height*_scale,
                System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"),
                _fileExtension);
        }

        IEnumerator DoScreenCapture()
        {
            _capturingScreen = true;
            BlockDisplay();
            yield return null;

            var filename = CreateDefaultFilename();
            var dir = Application.persistentDataPath;
            var filepath = Path.Combine(dir, filename);
            Application.CaptureScreenshot(filepath, _scale);

            DisplayMessage(string.Format("Created: {0}", filepath));
            Debug.Log(filepath);
            EnableDisplay();

            _capturingScreen = false;
            yield break;
        }
        #endregion

        #region UI callbacks

        public void OnScaleToggleChanged(int scaleValue)
        {
            _scale = scaleValue;
        }
        #endregion
    }
}
