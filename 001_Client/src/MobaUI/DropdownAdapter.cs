/*
 * Wraps a Unity Dropdown so selections come out of OptionSelectedEvent as option text rather than
 * an index. SetOptionsList replaces all options and then selects one by name. SetOption and Clear
 * change the selection and caption directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class DropdownAdapter : MonoBehaviour
    {
        [SerializeField]
        private Dropdown _dropdown;

        public Dropdown Dropdown
        {
            get { return _dropdown; }
        }

        public event Action<string> OptionSelectedEvent;

        private void Start()
        {
            // The listener is only attached in Start, so value changes before Start raise no
            // event.
            _dropdown.onValueChanged.AddListener(OnOptionSelected);
        }

        private void OnOptionSelected(int optionIndex)
        {
            // Subscribers are called before the value and caption are written back.
            if (OptionSelectedEvent != null) OptionSelectedEvent(_dropdown.options[optionIndex].text);
            _dropdown.value = optionIndex;
            _dropdown.captionText.text = _dropdown.options[optionIndex].text;
        }

        public void SetOptionsList(List<string> optionsList, string currentOption)
        {
            _dropdown.options.Clear();
            for (int i = 0; i < optionsList.Count; i++)
            {
                _dropdown.options.Add(new Dropdown.OptionData(optionsList[i]));
            }
            SetOption(currentOption);
        }

        public void SetOption(string optionName)
        {
            // The loop has no early exit, so if names repeat, the last match wins. With no match,
            // the value and caption stay as they were.
            for (int i = 0; i < _dropdown.options.Count; i++)
            {
                if (_dropdown.options[i].text == optionName)
                {
                    _dropdown.value = i;
                    _dropdown.captionText.text = _dropdown.options[i].text;
                }
            }
        }

        public void Clear()
        {
            _dropdown.options.Clear();
            // Clears options and caption but leaves the dropdown's value index alone.
            _dropdown.captionText.text = string.Empty;
        }

    }
}
