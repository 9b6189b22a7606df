/*
 * Holds the blob joystick's three ability buttons, gives each a reference back to the panel in
 * Init, and records which button is currently pressed through SetPressedButton and
 * CancelPressButton. Show moves the panel to a screen position before activating it, and Hide
 * deactivates it.
 */
using UnityEngine;

namespace MobaUI
{
    public class BlobSkillsPanel : MonoBehaviour
    {
        public Control.JoystickButton CurrentPrressedButton;

        [SerializeField]
        private Control.BlobJoystickButton _abilityButton1 = null;

        [SerializeField]
        private Control.BlobJoystickButton _abilityButton2 = null;

        [SerializeField]
        private Control.BlobJoystickButton _abilityButton3 = null;

        private Control.BlobJoystick _joystick = null;

        public Control.JoystickButton AbilityButton1 { get { return _abilityButton1; } }
        public Control.JoystickButton AbilityButton2 { get { return _abilityButton2; } }
        public Control.JoystickButton AbilityButton3 { get { return _abilityButton3; } }

        /// <summary>
        /// BlobJoystick.Awake calls this, so the buttons get their panel reference before the panel
        /// is first shown.
        /// </summary>
        public void Init(Control.BlobJoystick joystick)
        {
            _joystick = joystick;
            _abilityButton1.Init(this);
            _abilityButton2.Init(this);
            _abilityButton3.Init(this);
        }

        public void Show(Vector2 position)
        {
            (transform as RectTransform).position = position;

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void SetPressedButton(Control.BlobJoystickButton button)
        {
            CurrentPrressedButton = button;
        }

        /// <summary>
        /// Clears the pressed button whichever button is passed in.
        /// </summary>
        public void CancelPressButton(Control.BlobJoystickButton button)
        {
            CurrentPrressedButton = null;
        }
    }
}
