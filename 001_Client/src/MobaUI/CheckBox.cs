/*
 * A checkbox toggled by pointer clicks. Each click flips the state, shows or hides the check mark,
 * then reports the new state to OnSwitch.
 */
using System;

using UnityEngine;
using UnityEngine.EventSystems;

namespace MobaUI
{
    public class CheckBox : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        private GameObject _checkMark;

        public Action<bool> OnSwitch;

        private bool _isOn;

        /// <summary>
        /// Sets the state and mark without calling OnSwitch, so code can set the initial state
        /// silently.
        /// </summary>
        public void SetOn(bool isOn)
        {
            _isOn = isOn;
            _checkMark.gameObject.SetActive(isOn);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            SetOn(!_isOn);
            if (OnSwitch != null) OnSwitch(_isOn);
        }
    }
}
