/*
 * Drives a presets toggle. Each change swaps its label between the opening and the closing text
 * and raises SetFreeModeClickedEvent with the new state. Reset turns the toggle off and restores
 * the opening label.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
namespace Polygon {
    public class CameraModeWidget : MonoBehaviour
    {
        [SerializeField]
        private Toggle _modeToggle;
        [SerializeField]
        private Text _toggleText;

        private float _angle;
        public event Action<bool> SetFreeModeClickedEvent = delegate { };


        public void Awake()
        {
            _modeToggle.isOn = false;
        
            _modeToggle.onValueChanged.AddListener(OnPresetsClicked);
        }

        /// <summary>
        /// Unity also calls a method with this name in the editor when the component is reset.
        /// </summary>
        public void Reset()
        {
               _modeToggle.isOn = false;
            _toggleText.text = "Open Presets";
        }

        private void OnPresetsClicked(bool onPreset)
        {
            if (onPreset)
            {
                _toggleText.text = "Close Preset";
            }
            else
            {
                _toggleText.text = "Open Presets";
            }
            SetFreeModeClickedEvent(onPreset);
        }
    }
}
