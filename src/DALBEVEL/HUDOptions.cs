/*
 * Stores the continue and quit callbacks given to Init and runs them from OnContinue and OnQuit,
 * logging an error instead when either one was not provided.
 */
namespace DALBEVEL
{
    using UnityEngine;
    using System;

    public class HUDOptions : MonoBehaviour
    {
        private Action _onContinue;
        private Action _onQuit;

        public void Init(Action onContinue, Action onQuit)
        {
            _onContinue = onContinue;
            _onQuit = onQuit;
        }

        public void OnContinue()
        {
            if (null != _onContinue) _onContinue();
            else Debug.LogError("Continue action is undefined");
        }

        public void OnQuit()
        {
            if(null != _onQuit) _onQuit();
            else Debug.LogError("Quit action is undefined");
        }
    }
}
