/*
 * A button that raises Clicked and then locks itself for five seconds. Update makes it
 * interactable again once Time.time reaches the stored deadline.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Client
{
    public class PingButton : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty delegate so OnClicked can call it without a null check.
        /// </summary>
        public Action Clicked = () => { };
        [SerializeField]
        private Button _button;

        private float _cooldownTill;
        private bool _isCooldown;

        private void Awake()
        {
            if (_button != null)
            {
                _button.onClick.AddListener(OnClicked);
            }
        }

        private void OnClicked()
        {
            Clicked();
            _button.interactable = false;
            // A click at 12.0 s unlocks the button on the first frame at or after 17.0 s.
            _cooldownTill = Time.time + 5;
            _isCooldown = true;
        }

        private void Update()
        {
            if (_isCooldown && _cooldownTill <= Time.time)
            {
                _isCooldown = false;
                _button.interactable = true;
            }
        }
    }
}
