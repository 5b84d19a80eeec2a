/*
 * Plays a full-screen movie on a handheld device, then loads the "bank" scene. Awake hides the
 * desktop UI object first. Start launches a coroutine that plays the movie, waits for the end of
 * the frame, and only then switches scenes.
 */
using System.Collections;
using UnityEngine;

namespace DALBEVEL
{
    public class GalreNixSplash : MonoBehaviour
    {
        public GameObject   _desktopUI;

        public string       _movieName = "Galrenix_01_640x360.mp4";
        public Color        _backgroundColour = Color.black;

        [Header("Fake splash settings")]
        public float        _desktopExitDelay = 2;

        private const string _nextScene = "bank";

        private void Awake()
        {
            _desktopUI.SetActive(false);
        }

        private void Start()
        {
            StartCoroutine(MobileStart());
        }

        private IEnumerator MobileStart()
        {
            Handheld.PlayFullScreenMovie(_movieName, _backgroundColour, FullScreenMovieControlMode.Hidden);

            //Wait a frame, as in some cases FullScreenMovie will return control prematurely
            yield return new WaitForEndOfFrame();

            // Runs only after the end-of-frame wait, so the scene change comes after the movie
            // call has returned control.
            LoadNextScene();
        }

        private void LoadNextScene()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene(_nextScene);
        }
    }
} // namespace FE
