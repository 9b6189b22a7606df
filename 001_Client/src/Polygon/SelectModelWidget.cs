/*
 * Keeps a dropdown of spawned models keyed by spawn point index. Each key maps to the exact
 * OptionData object placed in the dropdown. Lookups compare those references, not text. So
 * renaming edits the shared object in place, and selection, removal and the index sent with
 * ModelSelectAccepted all resolve through that identity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Polygon
{
    public class SelectModelWidget : MonoBehaviour
    {
        [SerializeField] private Dropdown _characterDropdown;

        /// <summary>
        /// Values are the same instances held in _characterDropdown.options; reference equality
        /// links a row back to its spawn point.
        /// </summary>
        private Dictionary<int, Dropdown.OptionData> _createdModels = new Dictionary<int, Dropdown.OptionData>();
        public event Action<int> ModelSelectAccepted;

        private void Awake()
        {
            // Drops any options set in the editor, so the list holds only models added through
            // AddModelName.
            _characterDropdown.options.Clear();
            _characterDropdown.onValueChanged.AddListener(OnSelectHero);
        }

        /// <summary>
        /// Maps a row back to its spawn point by finding the key whose OptionData is that row. For
        /// example, if row 1 holds the object stored under key 5, ModelSelectAccepted(5) is raised.
        /// </summary>
        private void OnSelectHero(int dropDownOptionIndex)
        {
            foreach (var dropOption in _createdModels)
            {
                if (dropOption.Value == _characterDropdown.options[dropDownOptionIndex])
                {
                    if (ModelSelectAccepted != null)
                        ModelSelectAccepted(dropOption.Key);
                }
            }
        }

        public void SelectModel(int spawnPointIndex)
        {
            if (!_createdModels.ContainsKey(spawnPointIndex)) return;

            // Assigning value invokes onValueChanged when it differs from the current value, so
            // this can reach OnSelectHero and raise ModelSelectAccepted.
            _characterDropdown.value = _characterDropdown.options.IndexOf(_createdModels[spawnPointIndex]);
            _characterDropdown.captionText.text = _createdModels[spawnPointIndex].text;
        }

        public void AddModelName(int spawnPointNumber, string heroName)
        {
            if (!_createdModels.ContainsKey(spawnPointNumber))
            {
                _createdModels[spawnPointNumber] = new Dropdown.OptionData(heroName);
                _characterDropdown.options.Add(_createdModels[spawnPointNumber]);
            }
            else
            {
                _createdModels[spawnPointNumber].text = heroName;
            }
        }

        public void RemoveExistingHeroName(int spawnPointNumber)
        {
            if (!_createdModels.ContainsKey(spawnPointNumber)) return;

            // The bounds check covers a value left past the end by earlier removals. The caption
            // is cleared only if the removed row is the one shown.
            if (_characterDropdown.value < _characterDropdown.options.Count &&
                _characterDropdown.options[_characterDropdown.value] == _createdModels[spawnPointNumber])
            {
                _characterDropdown.captionText.text = string.Empty;
            }

            // Both collections are updated together so they stay in step.
            _characterDropdown.options.Remove(_createdModels[spawnPointNumber]);
            _createdModels.Remove(spawnPointNumber);
        }

        public void Clear()
        {
            _createdModels.Clear();
            _characterDropdown.options.Clear();
            _characterDropdown.captionText.text = string.Empty;
        }
    }
}
