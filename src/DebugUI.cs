/*
 * Debug overlay showing frame rate figures and game and connection status. Start destroys it when
 * the profile turns it off and otherwise starts a coroutine. Update adds each frame's rate to a
 * running sum and to the min and max. Every frequency seconds the coroutine writes the average,
 * min and max with status, colours the text and resets those figures.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

class DebugUI : MonoBehaviour
{
    public Text buildVersion;
    public Text fpsText;
    public string buildName = "ALPHA";
    public float frequency = 0.5f;

    private float accum = 0f;
    private int frames = 0;

    private float _minFps;
    private float _maxFps;

    private bool _timeToAlpha = false;

    private GameController _gameController;

    // Use this for initialization
    protected void Start()
    {
        _gameController = GameController.instance;

        buildVersion.text = "0.3.3614";

        // destroy the debug overlay when the profile doesn't want it shown
        if (PlayerProfile.instance != null && !PlayerProfile.instance.showDebugUI)
        {
            DestroyObject(this.gameObject);
        }
        else
        {
            StartCoroutine(FPS());
        }
    }

    private IEnumerator FPS()
    {
        WaitForSeconds wait = new WaitForSeconds(frequency);
        while (true)
        {
            // Average of the per-frame rates since the last report, floored.
            int fps = Mathf.FloorToInt(accum / frames);

            if (_gameController == null)
            {
                fpsText.text = string.Format("{0} {1:000}~{2:000}<{3:000} [__{4}]", buildName, fps, Mathf.FloorToInt(_minFps), Mathf.FloorToInt(_maxFps), (Meta.Instance != null && Meta.Instance.Messenger.connected) ? 'O' : 'X');
            }
            else
            {
                // Adds the corrected-minus-game timer difference and the thieves escaped and died.
                // It also adds a state mark (_ intro, O play, ? otherwise) and the network and
                // messenger connection marks.
                fpsText.text = string.Format("{0} {1:000}~{2:000}<{3:000} ^{4:0.000} {5}:{6} [{7}{8}{9}]", 
                    buildName, 
                    fps, 
                    Mathf.FloorToInt(_minFps), 
                    Mathf.FloorToInt(_maxFps),
                    _gameController.gameCorrTimer - _gameController.gameTimer,
                    _gameController.thievesEscaped,
                    _gameController.thievesDied,
                    _gameController.state == GameState.Intro ? '_' : _gameController.state == GameState.Play ? 'O' : '?',
                    ( _gameController.network.connectionState == NetworkConnectionState.ConnectedAndReady ) ? "O" : "X",
                    ( Meta.Instance.Messenger.connected ) ? 'O' : 'X'
                    );
            }

            // With a target of 60: 60 or more is green, under 30 red, and anything between yellow.
            fpsText.color = (fps >= Application.targetFrameRate) ? Color.green : (fps < (Application.targetFrameRate / 2)) ? Color.red : Color.yellow;

            accum = 0f;
            frames = 0;

            // Set to opposite extremes so the next frame's rate replaces both.
            _minFps = float.MaxValue;
            _maxFps = float.MinValue;

            yield return wait;
        }
    }

    // Update is called once per frame
    protected void Update()
    {
        // Scaled by time scale, e.g. deltaTime 0.02 gives 50 at scale 1 and 25 at scale 0.5.
        float curfps = Time.timeScale / Time.deltaTime;
        if (_minFps > curfps)
        {
            _minFps = curfps;
        }
        if (_maxFps < curfps)
        {
            _maxFps = curfps;
        }

        accum += curfps;
        ++frames;
    }
}
