/*
 * ScriptableObject holding tuning values and per-state visuals for the tap joysticks: tap and
 * long-press timing and radii, anchoring and slime-motion options, and arrays of ButtonState and
 * VisualState entries, each tagged with an InternalJoystickState. Every entry carries a private
 * filled flag. OnEnable marks all entries in both arrays as filled, while None() and Reset()
 * produce entries that report IsEmpty.
 */
using UnityEngine;

namespace Client.Control {
    [System.Serializable]
    public struct VisualState {
        public Internal.InternalJoystickState state;
        public Color color;
        public float scale;
        public Sprite nub;
        public Sprite guide;
        public Sprite back;
        public float transitionTime;
        /// <summary>
        /// Private and without SerializeField, so Unity does not save it; it stays false after
        /// loading until JoystickConfig.OnEnable calls Fill.
        /// </summary>
        private bool _filled;

        /// <summary>
        /// Leaves _filled false, so the returned entry reports IsEmpty.
        /// </summary>
        public static VisualState None() {
            return new VisualState {
                state = Internal.InternalJoystickState.Idle,
                scale = 0,
                color = Color.clear,
                transitionTime = 0,
                nub = null,
                guide = null,
                back = null
            };
        }

        public void Reset() {
            state = Internal.InternalJoystickState.Idle;
            scale = 0;
            color = Color.clear;
            transitionTime = 0;
            nub = null;
            guide = null;
            back = null;
            _filled = false;
        }

        public bool IsEmpty {
            get { return !_filled; }
        }

        /// <summary>
        /// As a struct method, Fill only marks the instance it is called on; calling it on an array
        /// element marks that element, but a copy taken earlier stays empty.
        /// </summary>
        public void Fill() {
            _filled = true;
        }
    }

    [System.Serializable]
    public struct ButtonState {
        public Internal.InternalJoystickState state;
        public UnityEngine.Color color;
        public UnityEngine.Color iconColor;
        public float scale;
        public float iconScale;
        public float transitionTime;
        public Sprite image;
        private bool _filled;

        /// <summary>
        /// Like VisualState.None, except the icon color defaults to white instead of clear.
        /// </summary>
        public static ButtonState None() {
            return new ButtonState {
                state = Internal.InternalJoystickState.Idle,
                scale = 0,
                iconScale = 0,
                color = Color.clear,
                iconColor = Color.white,
                transitionTime = 0,
                image = null
            };
        }

        public void Reset() {
            state = Internal.InternalJoystickState.Idle;
            scale = 0;
            iconScale = 0;
            color = Color.clear;
            iconColor = Color.white;
            transitionTime = 0;
            image = null;
            _filled = false;
        }

        public bool IsEmpty {
            get { return !_filled; }
        }

        public void Fill()
        {
            _filled = true;
        }
    }

    public class JoystickConfig : ScriptableObject {

        [Header("Global")] 
        public bool resetOnDisable = false;
        public bool resetOnBlock = false;

        [Header("Button")]
        [Tooltip("To prevent tap set time < 0")]
        public float tapTime;
        public ButtonState[] buttonStates;

        [Header("Joystick")]
        public float deathZoneRadius;
        [Tooltip("To prevent long tap set time < 0")]
        public float longPressTime;
        public float longPressDeathZoneRadius;
        [Tooltip("If true, joystick appear at touch position")]
        public bool freeAnchor = false;
        public bool movedNub = false;
        public bool slimeJoystick = false;
        public float slimeAcceleration;
        public float slimeMaxAcceleration;
        public float guideOffset = 0;
        public VisualState[] joystickStates;

        /// <summary>
        /// Unity calls OnEnable when the asset loads; marking every configured entry as filled lets
        /// IsEmpty tell these entries apart from ones built by None or Reset.
        /// </summary>
        private void OnEnable()
        {
            var count = buttonStates.Length;
            for (var i = 0; i < count; i++)
            {
                buttonStates[i].Fill();
            }
            count = joystickStates.Length;
            for (var i = 0; i < count; i++)
            {
                joystickStates[i].Fill();
            }
        }
    }
}
