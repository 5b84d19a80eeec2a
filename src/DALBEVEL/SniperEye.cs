/*
 * Switches an eye icon's sprite according to how directly the sniper's observed view points at the
 * local thief.
 */
using UnityEngine;
using UnityEngine.UI;


namespace DALBEVEL
{
    public class SniperEye : MonoBehaviour
    {
        public Sprite[]         frames;
        
        public Image            eye;

        private GameController  gameController;
        
        public float shineDotMin = 0.93f;
        public float shineDotMax = 1f;
        
        private void OnEnable()
        {
            gameController = GameController.instance;
        }

        private void Update()
        {
            // Skips while there is no game controller or sniper, or while the local thief is out
            // of the game.
            if (null == gameController || !gameController.localThief.thief.inGame || null == gameController.sniper)
            {
                return;
            }

            float dot;
            Vector3 toThief = gameController.localThief.thief.transform.position - gameController.sniper.observedTransform.position;
            toThief.Normalize();
            Vector3 look = gameController.sniper.observedTransform.forward;
            dot = Vector3.Dot(look, toThief);
            
            // The dot product is mapped from [shineDotMin, shineDotMax] onto the frame list.
            // Example with the defaults and 4 frames: a dot of 0.965 gives 0.5, and 0.5 times 4 is
            // frame 2; any dot below 0.93 gives frame 0.
            int frameIndex = (int)(Mathf.Clamp01((dot - shineDotMin) / (shineDotMax - shineDotMin)) * frames.Length) % frames.Length;
        
            // The sprite is reassigned only when the frame changes.
            if (eye.sprite != frames[frameIndex])
            {
                eye.sprite = frames[frameIndex];
            }
        }
    }
}
