/*
 * Manages a fixed set of power buttons: it fills as many as there are powers, hides the rest, and
 * keeps exactly one highlighted. Each selection, whether by click, by id or by refresh, raises
 * OnSummonerPowerSelect and then redraws every visible button's selected state.
 */
using System;
using UISystem;
using UnityEngine;

namespace Client.UI
{
    public class GUISummonerPowerGrid : View
    {
        /// <summary>
        /// Starts as an empty delegate so selections can invoke it without a null check.
        /// </summary>
        public Action<SummonerPowerInfo> OnSummonerPowerSelect = delegate {};

        [SerializeField]
        GUISummonerPowerButton[] _buttons;

        GUISummonerPowerButton _selectedButton;
        /// <summary>
        /// Number of buttons currently in use; selection and state updates look only at buttons
        /// below this index.
        /// </summary>
        int _powerCount;

        public GUISummonerPowerButton[] Buttons
        {
            get { return _buttons; }
        }

        public void Init()
        {
            _powerCount = _buttons.Length;
            for (int i = 0; i < _powerCount; i++)
            {
                // Unsubscribing first keeps repeated Init calls from attaching the handler twice.
                _buttons[i].Command.Clicked -= OnButtonClick;
                _buttons[i].Command.Clicked += OnButtonClick;
            }
        }

        /// <summary>
        /// Expects no more powers than buttons; the extra buttons are hidden. With an empty array
        /// nothing is selected and no callback fires.
        /// </summary>
        public void UpdatePowers(SummonerPowerInfo[] powers)
        {
            _powerCount = powers.Length;

            for (int i = _powerCount; i < _buttons.Length; i++)
            {
                _buttons[i].gameObject.SetActive(false);
            }

            for (int i = 0; i < _powerCount; i++)
            {
                _buttons[i].gameObject.SetActive(true);
                _buttons[i].UpdateInfo(powers[i]);
            }

            if (powers.Length > 0)
            {
                _selectedButton = _buttons[0];
                OnSummonerPowerSelect(_selectedButton.Info);
                UpdateButtonsState();
            }
        }

        /// <summary>
        /// -1 selects the first power. An id that matches no visible power leaves the previous
        /// selection in place but still raises the callback for it.
        /// </summary>
        public void SelectPower(short summonerPowerID)
        {
            if (_powerCount > 0)
            {
                if (summonerPowerID == -1)
                {
                    _selectedButton = _buttons[0];
                }
                else
                {
                    for (int i = 0; i < _powerCount; i++)
                    {
                        if (_buttons[i].Info.id == summonerPowerID)
                        {
                            _selectedButton = _buttons[i];
                            break;
                        }
                    }
                }

                OnSummonerPowerSelect(_selectedButton.Info);
                UpdateButtonsState();
            }
        }

        void OnButtonClick(View button)
        {
            _selectedButton = button as GUISummonerPowerButton;
            OnSummonerPowerSelect(_selectedButton.Info);
            UpdateButtonsState();
        }

        void UpdateButtonsState()
        {
            for (int i = 0; i < _powerCount; i++)
            {
                // Highlights only the button that is the current selection.
                _buttons[i].ChangeSelectedState(_buttons[i].Equals(_selectedButton));
            }
        }
    }
}
