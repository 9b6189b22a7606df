/*
 * Slider view that reports user drags through a command object. While the pointer drags an
 * interactable slider, OnDrag passes the current value to Command, whose ValueChanged subscribers
 * receive it. It then refreshes the optional ValueText label using _format. SetMin, SetMax,
 * SetValue and SetInteractible write straight to the Slider and send no notification.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UISystem
{
    [RequireComponent(typeof(Slider))]
    public class UISliderView : View, IUISliderCommandReceiver, IDragHandler
    {
        private UISliderCommand _command;

        public UILabelView ValueText;

        private Slider _slider;

        [SerializeField]
        private string _format = "0";

        /// <summary>
        /// Created on first access, so subscribers and OnDrag share one instance.
        /// </summary>
        public UISliderCommand Command
        {
            get
            {
                if (_command == null)
                {
                    _command = new UISliderCommand();
                }
                return _command;
            }
        }

        private Slider Slider
        {
            get
            {
                if (_slider == null)
                {
                    _slider = GetComponent<Slider>();
                }
                return _slider;
            }
        }

        /// <summary>
        /// Called only for pointer drags, so clicks on the track and changes made in code don't
        /// reach Command or the label.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (Slider == null)
            {
                Log.e("SliderAdapter.OnDrag slider is null");
                return;
            }

            if (!Slider.interactable)
            {
                return;
            }

            Command.OnValueChanged(Slider.value);
            UpdateTextValue();
        }

        public void SetMax(float max)
        {
            Slider.maxValue = max;
        }

        public void SetMin(float min)
        {
            Slider.minValue = min;
        }

        public void SetValue(float value)
        {
            Slider.value = value;
        }

        public void SetInteractible(bool interactible)
        {
            Slider.interactable = interactible;
        }

        void UpdateTextValue()
        {
            if (ValueText != null)
            {
                ValueText.SetText(Slider.value.ToString(_format));
            }
        }
    }

    public class UISliderCommand
    {
        public ValueChangedDelegate<float> ValueChanged;

        public void OnValueChanged(float newValue)
        {
            // Subscribers are optional; with none, the value is dropped.
            if(ValueChanged != null)
            {
                ValueChanged(newValue);
            }
        }
    }
}
