/*
 * Builds a vertical list of toggles from a hidden prototype, each keyed by an int value and all in
 * one ToggleGroup. Clicks arrive through ToolbarItem.OnItemClicked. OnChangeOptionEvent fires only
 * when the clicked value differs from the last one reported.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace MobaUI
{
    public class TogglesGroupControl : MonoBehaviour
    {
        [SerializeField]
        private ToggleGroup _toggleGroup;
        [SerializeField]
        private ToolbarItem _prototypeToolbarItem;
        [SerializeField]
        private VerticalLayoutGroup _verticalLayoutGroup;

        /// <summary>
        /// Starting at -1 means the first click on any non-negative value raises the event.
        /// </summary>
        private int _currentValue = -1;

        private Dictionary<int, Toggle> _toggles = new Dictionary<int, Toggle>();

        public event Action<int> OnChangeOptionEvent;

        void Awake()
        {
            // The prototype is hidden so that only its clones appear in the list.
            _prototypeToolbarItem.gameObject.SetActive(false);
        }

        public void SetActiveToggle(int value)
        {
            // Throws KeyNotFoundException for a value with no toggle, and does not change
            // _currentValue itself.
            _toggles[value].isOn = true;
        }

        public void CreateToggle(int value, string name)
        {
            var toolbarItem = _prototypeToolbarItem.Clone();
            toolbarItem.gameObject.SetActive(true);
            toolbarItem.Init(value, name);
            toolbarItem.transform.SetParent(_verticalLayoutGroup.transform);

            _toggleGroup.RegisterToggle(toolbarItem.Toggle);
            toolbarItem.Toggle.group = _toggleGroup;

            toolbarItem.OnItemClicked += OnItemClicked;
            // Dictionary.Add throws on a duplicate value, after the clone has already been created
            // and parented.
            _toggles.Add(value, toolbarItem.Toggle);
            // Reparenting keeps world scale by default, so the local scale is reset to 1 to match
            // the layout.
            toolbarItem.transform.localScale = Vector3.one;
        }

        private void OnItemClicked(int itemId)
        {
            ChangeOption(itemId);
        }

        private void ChangeOption(int newValue)
        {
            if (_currentValue != newValue)
            {
                _currentValue = newValue;
                if (OnChangeOptionEvent != null) OnChangeOptionEvent(_currentValue);
            }
        }
    }
}
