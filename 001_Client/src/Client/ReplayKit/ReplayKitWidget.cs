/*
 * Holds inspector-assigned references for a recording control panel. These are the main,
 * play/pause, stop, microphone and camera buttons, glow images for the last two, play and pause
 * sprites, and a record icon group with its blink curve. It also holds width constants and two
 * toggle colors. The class declares no methods; it only stores this configuration for other code
 * to read.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Client.ReplayKit {
    public class ReplayKitWidget : MonoBehaviour {
        #region Components
        [SerializeField]
        private RectTransform Background;
        [SerializeField]
        private Button MainButton;
        [SerializeField]
        private Button PlayPauseButton;
        [SerializeField]
        private Sprite PlaySprite;
        [SerializeField]
        private Sprite PauseSprite;
        [SerializeField]
        private Button StopButton;
        [SerializeField]
        private Button MicButton;
        [SerializeField]
        private Image MicButtonGlow;
        [SerializeField]
        private Button CamButton;
        [SerializeField]
        private Image CamButtonGlow;
        [SerializeField]
        private CanvasGroup recIconCanvasGroup;
        [SerializeField]
        private AnimationCurve RecAlphaBlinkAnimation;
        #endregion
        #region State/Sizing
        /// <summary>
        /// Panel widths for the collapsed and expanded states.
        /// </summary>
        private const int MINIMIZED_WIDTH = 90;
        private const int MAXIMIZED_WIDTH = 360;
        #endregion

        #region Colors
        /// <summary>
        /// RGB components are in the 0..1 range, and this Color constructor sets alpha to 1.
        /// </summary>
        static Color TOGGLE_BUTTON_OFF_COLOR = new Color(0.478431372549f, 0.745098039216f, 0.968627450980f);
        static Color TOGGLE_BUTTON_ON_COLOR = new Color(0.9450980392f, 0.9764705882f, 1f);
        #endregion
    }
}
