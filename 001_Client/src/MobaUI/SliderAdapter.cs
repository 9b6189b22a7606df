/*
 * Drives a Slider on the same object and mirrors its value into an optional text label using
 * _valueFormat. Init sets the range and value, and SetupValue sets only the value; both refresh
 * the text without raising OnDragged. Only a drag on an interactable slider raises it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MobaUI
{
    public class SliderAdapter : MonoBehaviour, IDragHandler
    {
        [SerializeField]
        private string _valueFormat = "0.00";
        [SerializeField]
        private Text _valueText;

        public Action<float> OnDragged;

        private Slider _slider;

        public Slider Slider
        {
            get
            {
                // Looked up once and cached; it stays null if the object has no Slider, which
                // OnDrag logs.
                if (_slider == null) { _slider = GetComponent<Slider>(); }
                return _slider;
            }
        }

        public void Init(float value, float minValue, float maxValue)
        {
            // The range is set before the value so the value is clamped to the new range. With an
            // old range of 0 to 1, setting 50 first would clamp it to 1.
            Slider.minValue = minValue;
            Slider.maxValue = maxValue;
            Slider.value = value;
            UpdateTextValue();
        }

        public void SetupValue(float value)
        {
            Slider.value = value;
            UpdateTextValue();
        }

        public void OnDrag(PointerEventData data)
        {
            if (Slider == null)
            {
                Log.e("SliderAdapter.OnDrag slider is null");
                return;
            }
            if (!Slider.interactable) { return; }
            UpdateTextValue();
            if (OnDragged != null) OnDragged(Slider.value);
        }

        private void UpdateTextValue()
        {
            if (_valueText != null)
            {
                // With the default format, 0.4567 shows as "0.46".
                _valueText.text = Slider.value.ToString(_valueFormat);
            }
        }
    }
}
