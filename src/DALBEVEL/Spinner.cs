/*
 * Reference-counted loading indicator: each Show should be paired with a Hide, and only the first
 * Show and the last Hide switch the background and the variations. A spot effect is cued in on the
 * first Show. It is cued out when its five-second timer runs out in Update, or on the final Hide
 * if the timer has not yet run out.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
    public class Spinner : MonoBehaviour
    {
        public GameObject[] _variations;
        public Image        _background;
        public SpotEffectWithFade _spot;

        public string       _spotShowCue;
        public string       _spotHideCue;

        private int _showCounter;

        private float _spotTimer;

        public void Show()
        {
            if (++_showCounter == 1)
            {
                if (null != _background)
                {
                    _background.enabled = true;
                }

                if (null != _spot)
                {
                    _spot.CueInWithName(_spotShowCue);
                }
            }

            if (null != _spot)
            {
                // Every Show restarts the five-second spot timer and picks a new random variation,
                // even when already showing.
                _spotTimer = 5.0f;
            }

            ChooseVariation();
        }

        public void Hide()
        {
            if (0 == --_showCounter)
            {
                if (null != _background)
                {
                    _background.enabled = false;
                }

                if (_spotTimer > 0.0f)
                {
                    _spot.CueInWithName(_spotHideCue);
                }

                for (int n = 0; n < _variations.Length; n++)
                {
                    if (null != _variations[n])
                    {
                        _variations[n].SetActive(false);
                    }
                }
            }
            else if (0 > _showCounter)
            {
                Brameren.Debug.LogError("Spinner ref counter is negative");
            }
        }

        public bool isShowing
        {
            get { return _showCounter > 0; }
        }

        private void ChooseVariation()
        {
            if (null == _variations || 0 == _variations.Length)
            {
                return;
            }

            // Random.Range with ints excludes the upper bound, so the result is a valid index.
            // Null entries are skipped, so if the chosen entry is null nothing is shown.
            int showMe = Random.Range(0, _variations.Length);

            for (int n = 0; n < _variations.Length; n++)
            {
                var v = _variations[n];

                if (null != v)
                {
                    v.SetActive(showMe == n);
                }
            }
        }

        protected void Update()
        {
            if ( (_showCounter > 0) && (_spotTimer > 0.0f) )
            {
                if ((_spotTimer -= Time.deltaTime) <= 0.0f)
                {
                    if (null != _spot)
                    { _spot.CueInWithName(_spotHideCue); }
                }
            }
        }
    }
}
