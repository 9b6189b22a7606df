/*
 * Binds a play button, a pause button, a time label and a seek slider to a clipped animation
 * controller. Dragging the slider seeks the clip. Each frame the label shows the clip time wrapped
 * into the slider range, and while the clip plays the slider follows that time. The slider range
 * is reset to the current clip length on binding, on every animation change and when the widget is
 * re-enabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Polygon {
    public class ClippedAnimationsWidget : MonoBehaviour
    {
        [SerializeField]
        private Button _playButton;
        [SerializeField]
        private Button _pauseButton;

        [SerializeField]
        private Text _timeText;
        [SerializeField]
        private MobaUI.SliderAdapter _slider;

        private ClippedAnimationController _animationController;

        public event Action<string> AnimationKeyChanged = delegate { };

        void Awake()
        {
            _slider.OnDragged += OnTimeDragged;

            _playButton.onClick.AddListener(OnResumeButtonClicked);
            _pauseButton.onClick.AddListener(OnPauseButtonClicked);
        }

        /// <summary>
        /// Drags that happen before SetController are ignored.
        /// </summary>
        private void OnTimeDragged(float obj)
        {
            if (_animationController != null)
            {
                _animationController.SetPlayPosition(obj);
            }
        }

        public void SetController(ClippedAnimationController animationController)
        {
            _animationController = animationController;
            _animationController.OnAnimationChanged += (string s) =>
            {
                ResetSliderRange();
            };
            ResetSliderRange();
        }

        void ResetSliderRange()
        {
            // A zero clip length leaves the previous slider range in place.
            if (_animationController.CurrentClipLength != 0)
            {
                _slider.Slider.minValue = 0;
                _slider.Slider.maxValue = _animationController.CurrentClipLength;
            }
        }

        /// <summary>
        /// Wraps value into [0, maxValue) by repeated subtraction, for example maxValue 2.5 and
        /// value 6 give 3.5 and then 1.0. The loop ends only for a positive maxValue.
        /// </summary>
        public float ClampTime(float maxValue, float value)
        {
            while (value >= maxValue)
            {
                value -= maxValue;
            }

            return value;
        }

        void Update()
        {
            if (_animationController == null)
            {
                return;
            }
            float time = ClampTime(_slider.Slider.maxValue, _animationController.GetClipTime());

            // The "00.00" format pads and rounds, for example 3.456 shows as "03.46".
            _timeText.text = String.Format(time.ToString("00.00"));

            // While paused the slider is left alone, so the user can drag it freely.
            if (_animationController.IsPlaying())
            {
                _slider.Slider.value = time;
            }
        }

        void OnEnable()
        {
            if (_animationController != null)
            {
                ResetSliderRange();
            }
        }

        /// <summary>
        /// Both button handlers expect SetController to have run.
        /// </summary>
        void OnPauseButtonClicked()
        {
            _animationController.Pause();
        }

        void OnResumeButtonClicked()
        {
            _animationController.ResumePlay();
        }
    }
}
