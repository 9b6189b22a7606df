/*
 * Builds one toggle per prefab name by cloning a prototype item. On OK it reports the name of the
 * checked toggle in the group through OnHeroSelected; on Cancel it raises OnCancelClicked. Each
 * clone's GameObject name is its prefab name, and that name is what gets sent.
 */
using System;
using System.Collections.Generic;
using MobaUI;
using UnityEngine;
using UnityEngine.UI;

namespace Polygon
{
    public class SelectPrefabWidget : MonoBehaviour
    {
        [SerializeField] private ToggleGroup _toggleGroup;
        [SerializeField] private TextableItem _prototypeToggle;
        [SerializeField] private Button _buttonOk;
        [SerializeField] private Button _buttonCancel;

        public event Action<string> OnHeroSelected;
        public event Action OnCancelClicked;

        /// <summary>
        /// Each call adds the button listeners again and creates another set of clones.
        /// </summary>
        public void Init(List<string> heroesNames)
        {
            _buttonOk.onClick.AddListener(OnButtonOkClicked);
            _buttonCancel.onClick.AddListener(OnButtonCancelClicked);

            for (int i = 0; i < heroesNames.Count; ++i)
            {
                var go = Instantiate(_prototypeToggle.gameObject);
                go.name = heroesNames[i];
                go.GetComponent<TextableItem>().Init(heroesNames[i]);
                // Clones go into the prototype's parent container. SetParent keeps world transform
                // by default, which can alter local scale, so the scale is reset to one.
                go.transform.SetParent(_prototypeToggle.transform.parent);
                go.transform.localScale = Vector3.one;
            }

            // The prototype is hidden after cloning because it is a template, not a choice.
            _prototypeToggle.gameObject.SetActive(false);
        }

        private void OnButtonCancelClicked()
        {
            if (OnCancelClicked != null)
                OnCancelClicked();
        }

        /// <summary>
        /// If several active toggles are on, the last one wins. If none is, nothing is raised, so
        /// PolygonScreen leaves the picker open.
        /// </summary>
        private void OnButtonOkClicked()
        {
            Toggle currentToggle = null;
            foreach (var toggle in _toggleGroup.ActiveToggles())
            {
                if (toggle.isOn)
                {
                    currentToggle = toggle;
                }
            }

            if (currentToggle != null)
            {
                if (OnHeroSelected != null)
                    OnHeroSelected(currentToggle.name);
            }
        }
    }
}
