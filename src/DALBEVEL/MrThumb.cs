// MrThumb.cs
// Implement thumbs up hint.

using UnityEngine;

namespace DALBEVEL
{
    [RequireComponent(typeof(Animator))]
    public class MrThumb : MonoBehaviour
    {
        private const int EmoteIdle = 0;
        private const int EmoteTalk = 1;
        private const int EmoteHappy = 2;

        /// <summary>
        /// Parameter hashes are filled lazily by SetupConnections; _animator being null marks them
        /// as not yet computed.
        /// </summary>
        private Animator _animator;
        private int _idStart;
        private int _idShow;
        private int _idHide;
        private int _idEmoteType;
        private int _idHub;
        private bool _showTriggered;

        public string _stateStart = "Start";
        public string _animShow = "start";
        public string _animHide = "stop";
        public string _animEmoteType = "EmoteType";
        public string _stateHub = "Hub";

        /// <summary>
        /// True once Show(true) was requested and the Animator no longer holds the show trigger as
        /// pending; emotes are ignored until then.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _showTriggered && !_animator.GetBool(_idShow);
            }
        }

        // Use this for initialization
        protected void Awake()
        {
            SetupConnections();
        }

        /// <summary>
        /// Safe to call repeatedly; Show and Reset call it too, so they work even if invoked before
        /// Awake.
        /// </summary>
        private void SetupConnections()
        {
            if (null == _animator)
            {
                _animator = GetComponent<Animator>();
                _idStart = Animator.StringToHash(_stateStart);
                _idShow = Animator.StringToHash(_animShow);
                _idHide = Animator.StringToHash(_animHide);
                _idEmoteType = Animator.StringToHash(_animEmoteType);
                _idHub = Animator.StringToHash(_stateHub);
            }
        }

        /// <summary>
        /// Sets one trigger and clears the opposite one, so a quick show followed by hide leaves
        /// only the latest request pending. Hiding also sets the emote type to -1.
        /// </summary>
        public void Show(bool show)
        {
            SetupConnections();
            _showTriggered = show;
            _animator.SetTrigger(show ? _idShow : _idHide);
            _animator.ResetTrigger(show ? _idHide : _idShow);
            if (!show)
            {
                _animator.SetInteger(_idEmoteType, -1);
            }
        }

        /// <summary>
        /// Clears both triggers, jumps straight to the start state and sets the emote type back to
        /// 0 (idle).
        /// </summary>
        public void Reset()
        {
            SetupConnections();
            _animator.ResetTrigger(_idShow);
            _animator.ResetTrigger(_idHide);
            _animator.Play(_idStart);
            _animator.SetInteger(_idEmoteType, 0);
        }

        public void Speak()
        {
            Emote(1);
        }

        public void Idle()
        {
            Emote(0);
        }

        public void BeHappy()
        {
            Emote(2);
        }

        /// <summary>
        /// Does nothing unless Visible. Otherwise it stores the emote number (0 idle, 1 talk, 2
        /// happy), clears pending triggers and restarts the hub state so the new emote takes effect
        /// immediately.
        /// </summary>
        private void Emote(int emoteType)
        {
            if (!Visible)
            {
                return;
            }

            _animator.SetInteger(_idEmoteType, emoteType);
            _animator.ResetTrigger(_idShow);
            _animator.ResetTrigger(_idHide);
            _animator.Play(_idHub);
        }
    }
}
