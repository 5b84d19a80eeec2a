using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DALBEVEL {
    /// <summary>
    /// The thief's match HUD: markers pointing at things in the level, the spectator panel shown
    /// once the thief is out, and the hand-over to the end of the round.
    /// </summary>
    public class ThiefHUD : MonoBehaviour {
        static readonly int kLoopID = Animator.StringToHash("Loop");
        static readonly int kEORID = Animator.StringToHash("EOR");

        public static ThiefHUD instance { get; private set; }

        public Spectating spectating;
        public HUDMarker markers;
        /// <summary>
        /// One marker template per ThiefHUDMarkerType, in the enum's order.
        /// </summary>
        public RectTransform[] markerTemplates;
        public float markerClampMargin = 32f;
        public Animator animator;
        /// <summary>
        /// How long the HUD's end-of-round animation plays before the round is handed on.
        /// </summary>
        public float eorDuration = 1f;

        protected void Awake() {
            instance = this;
        }

        protected void OnDestroy() {
            if (instance == this) {
                instance = null;
            }
        }

        /// <summary>
        /// Shows a marker of the given type over target; looping markers keep pulsing.
        /// </summary>
        public void AddHUDMarker(ThiefHUDMarkerType type, bool looping, Transform target) {
            if (markers == null || markerTemplates == null || (int)type >= markerTemplates.Length || markerTemplates[(int)type] == null) {
                return;
            }
            RemoveHUDMarker(target);

            RectTransform marker = (RectTransform)Instantiate(markerTemplates[(int)type], markers.canvas.transform, false);
            Animator a = marker.GetComponent<Animator>();
            if (a != null) {
                a.SetBool(kLoopID, looping);
            }
            markers.markerInstances.Add(new HUDMarkerInstance {
                twoDeeObject = marker,
                threeDeeObject = target,
                clampToView = true,
                clampMargin = markerClampMargin
            });
        }

        public void RemoveHUDMarker(Transform target) {
            if (markers == null) {
                return;
            }
            List<HUDMarkerInstance> list = markers.markerInstances;
            for (int i = list.Count - 1; i >= 0; i--) {
                if (list[i].threeDeeObject == target) {
                    if (list[i].twoDeeObject != null) {
                        Destroy(list[i].twoDeeObject.gameObject);
                    }
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Moves the spectator view on to the next thief still in the game, and after the last
        /// one to the sniper, then round again.
        /// </summary>
        public void SpectateNextThief() {
            GameController gc = GameController.instance;
            if (gc == null || gc.localThief == null || gc.localThief.thiefCamera == null) {
                return;
            }
            var cam = gc.localThief.thiefCamera;

            var others = new List<Thief>(Thief.thieves.Count);
            for (int i = 0; i < Thief.thieves.Count; i++) {
                Thief t = Thief.thieves[i];
                if (t != gc.localThief.thief && t.inGame) {
                    others.Add(t);
                }
            }

            int next = cam.spectateSniper ? 0 : others.IndexOf(cam.spectatingTarget) + 1;
            if (next < others.Count) {
                cam.Spectate(others[next]);
                if (spectating != null) {
                    spectating.SetPlayer(others[next].gamePlayer);
                }
            } else {
                cam.Spectate(null);
                cam.SpectateSniper(gc.sniper != null);
                if (spectating != null) {
                    spectating.SetPlayer((gc.sniper != null) ? gc.sniper.gamePlayer : null);
                }
            }
        }

        /// <summary>
        /// Plays the HUD out at the end of the round, then calls onDone.
        /// </summary>
        public void PerformEOR(Action onDone) {
            StartCoroutine(EOR(onDone));
        }

        private IEnumerator EOR(Action onDone) {
            if (animator != null) {
                animator.SetTrigger(kEORID);
            }
            if (eorDuration > 0f) {
                yield return new WaitForSeconds(eorDuration);
            }
            if (onDone != null) {
                onDone();
            }
        }
    }
}
