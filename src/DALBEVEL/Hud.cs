using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL {
    /// <summary>
    /// FE Interface Design (formerly HUD animation) constants that map to the animator params
    /// </summary>
    public static class HUDParam {
        public static readonly int scale = Animator.StringToHash("Scale");
    }

    /// <summary>
    /// FE Interface Design (formerly HUD animation) Updater
    /// </summary>
    [Serializable]
    public struct HUDUpdater {
        /// <summary>
        /// Update frequency in Hz.
        /// </summary>
        public int frequency;
        /// <summary>
        /// Internal timer used for update frequency.
        /// </summary>
        internal float timer;
        /// <summary>
        /// Internal counter used for tick count.
        /// </summary>
        internal int count;

        /// <summary>
        /// Called every frame, returns true if we should update. 
        /// </summary>
        /// <returns>true if we should update</returns>
        public bool WillUpdate() {
            // If frequency is 0, this interval is infinite and WillUpdate never returns true. Any
            // overshoot carries into the next tick.
            float BOUNCE_TIME = 1f / frequency;
            if ((timer += Time.deltaTime) >= BOUNCE_TIME) {
                timer -= BOUNCE_TIME;
                count++;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// FE Interface Design (formerly HUD animation) Animator Wiggler
    /// </summary>
    [Serializable]
    public struct HUDAnimatedBarWiggle {
        /// <summary>
        /// Type of comparison.
        /// </summary>
        public enum Op {
            None,
            Equals,
            GreaterThan,
            GreaterThanOrEqual,
            LessThan,
            LessThanOrEqual,
        };
        /// <summary>
        /// Comparator.
        /// </summary>
        public Op op;
        /// <summary>
        /// Value to compare to.
        /// </summary>
        public float comparand;
        /// <summary>
        /// Layer that will be set to true.
        /// </summary>
        public int layer;
        /// <summary>
        /// Interpolation weight, for comparisons other than 'Equals', this will be intermediate.
        /// </summary>
        internal float weight;

        /// <summary>
		/// Calculates the weight of the node and assigns it, while capping it at the specified maximum weight
		/// </summary>
		/// <returns>The value.</returns>
		/// <param name="x">Filled part of the health bar.</param>
        /// <param name="mx">Max weight allowed.</param>
        /// <param name="dt">Delta time.</param>
        public float Calc(float x, float mx, float dt) {
            switch (op) {
                case Op.None:                   weight = 0; break;
                // The weight eases toward 0 or 1 at a rate of dt*8 per frame. For example, at dt
                // 0.0167 it covers about 13% of the gap each frame.
                case Op.Equals:                 weight = Mathf.Lerp(weight, Mathf.Approximately(x, comparand) ? 1 : 0, dt * 8); break;
                case Op.GreaterThan:            weight = Mathf.Lerp(weight, (x > comparand) ? 1 : 0, dt * 8); break;
                case Op.GreaterThanOrEqual:     weight = Mathf.Lerp(weight, (x >= comparand) ? 1 : 0, dt * 8); break;
                case Op.LessThan:               weight = Mathf.Lerp(weight, (x < comparand) ? 1 : 0, dt * 8); break;
                case Op.LessThanOrEqual:        weight = Mathf.Lerp(weight, (x <= comparand) ? 1 : 0, dt * 8); break;
                default: break;
            }
            // The result is capped by mx and kept within [0,1]. The stored weight itself stays
            // uncapped.
            return Mathf.Clamp01(Mathf.Min(mx, weight));
        }
    }

    /// <summary>
    /// FE Interface Design (formerly HUD animation) Interactivity Handler for interface bar animators, currently just the health bar
    /// </summary>
    [Serializable]
    public struct HUDAnimatedBar {
        /// <summary>
        /// Animator responsible for this bar.
        /// </summary>
        public Animator animator;
        /// <summary>
        /// Shake interaction config.
        /// </summary>
        public HUDAnimatedBarWiggle shake;
        /// <summary>
        /// Flash interaction config.
        /// </summary>
        public HUDAnimatedBarWiggle flash;

        /// <summary>
        /// Update and recalculates the weights of the layers of the animator, and assigns it.
        /// </summary>
        /// <param name="scale">Ratio of the power to the max.</param>
        /// <param name="mx">Max weight allowed.</param>
        /// <param name="dt">Delta time.</param>
        /// <param name="setWeights">If set to <c>true</c>, will assign the weight of the shake and flash. WILL NOT UPDATE THE SCALE.</param>
        public void Update(float scale, float mx, float dt, bool setWeights) {
            // Weights are calculated even when not applied, so the easing keeps going between
            // assignments.
            float shakeWeight = shake.Calc(scale, mx, dt);
            float flashWeight = flash.Calc(scale, mx, dt);
            if (setWeights) {
                // Layers 1 and 2 must be the shake and flash layers in the animator.
                animator.SetLayerWeight(1, shakeWeight);
                animator.SetLayerWeight(2, flashWeight);
            }
            animator.SetFloat(HUDParam.scale, scale);
        }
    }

    /// <summary>
    /// Text updater for HUD int. Expects an int that will be formatted as a string, and assigned to its internal text field.
    /// </summary>
    [Serializable]
    public struct HUDTextInt {
        /// <summary>
        /// Text that will be updated.
        /// </summary>
        public Text text;
        /// <summary>
        /// Cached value of last tick. If the value is the same, will skip ticking.
        /// </summary>
        internal int cookie;
        private string cashText;

        /// <summary>
        /// cookie starts at 0, so a first value of 0 is skipped unless force is true.
        /// </summary>
        public void ChangeText(int value, bool force) {
            if (cookie != value || force) {
                cookie = value;
                text.text = value.ToString();
            }
        }
        public void ChangeTextAsCash(int value, bool force) {
            if (cookie != value || force) {
                cookie = value;
                text.text = Constants.FormatCurrency(value);
            }
        }
        public void ChangeTextAsTime(int value, bool force) {
            if (cookie != value || force) {
                cookie = value;
                // Seconds as mm:ss. For example, 125 gives 02:05. Values of 6000 or more give
                // three-digit minutes.
                text.text = string.Format("{0:D2}:{1:D2}", value / 60, value % 60);
            }
        }
    }
}
