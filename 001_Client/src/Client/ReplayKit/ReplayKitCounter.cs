/*
 * Shows a three-second countdown overlay. StartCounter records the start time and activates the
 * object. Update then shows the digits 3, 2 and 1, then the live label for one second. After that
 * it deactivates the object and calls Delegate.CounterFired once. HideCounter, also run from
 * Awake, resets the state and hides the object. Delegate must be assigned before the countdown
 * ends, or that call throws.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Client.ReplayKit {
    public class ReplayKitCounter : MonoBehaviour {
        public const int SECONDS = 3;
        private float startTime;
        private bool started;
        private string[] cachedDigits;
        [SerializeField]
        private TextMeshProUGUI Digit;
        [SerializeField]
        private Image LiveLabel;
        public IReplayKitCounterDelegate Delegate;

        public void StartCounter() {
            // Calls made while the countdown is running are ignored, so the start time is not
            // reset.
            if(!started) {
                startTime = Time.time;
                started = true;
                gameObject.SetActive(true);
            }
        }

        public void HideCounter() {
            started = false;
            gameObject.SetActive(false);
        }

        void Awake() {
            HideCounter();
            cachedDigits = new string[SECONDS];
            for(int i = 0; i < SECONDS; i++) {
                cachedDigits[i] = (i+1).ToString();
            }
        }

        void Update() {
            if(!started) return;
            // Elapsed 0.4 s gives ceil(2.6) = 3 and elapsed 2.5 s gives ceil(0.5) = 1. Elapsed 3.0
            // s up to just under 4.0 s gives 0. From 4.0 s on the value is -1 or lower, which
            // fires.
            int second = Mathf.CeilToInt(SECONDS - (Time.time - startTime));
            if(second > 0) {
                LiveLabel.gameObject.SetActive(false);
                Digit.gameObject.SetActive(true);
                string text = null;
                switch(second) {
                    case 3: text = "3"; break;
                    case 2: text = "2"; break;
                    case 1: text = "1"; break;
                }
                Digit.text = text;
            } else if(second == 0) {
                LiveLabel.gameObject.SetActive(true);
                Digit.gameObject.SetActive(false);
            } else {
                // Clearing started before the callback makes it fire only once for each
                // StartCounter.
                started = false;
                Delegate.CounterFired();
                gameObject.SetActive(false);
            }
        }
    }
}
