/*
 * Adapts a toggle group for joystick selection: each joystick type becomes a toggle whose id is
 * the enum's integer value, and toggle changes are cast back to the enum and forwarded through
 * OnJoystickSelect.
 */
using System;
using Control;
using MobaUI;

namespace Client.SharedInterfaces
{
    public class JoystickSelector : IJoystickSelector
    {
        public event Action<JoystickManager.JoystickType> OnJoystickSelect;
        private TogglesGroupControl _joystickTogglesGroup;

        public JoystickSelector(TogglesGroupControl joystickTogglesGroup)
        {
            _joystickTogglesGroup = joystickTogglesGroup;
            _joystickTogglesGroup.OnChangeOptionEvent += OnToggleSelected;
        }

        /// <summary>
        /// The cast here round-trips only because AddJoystick and SetActiveJoystick use the same
        /// integer ids.
        /// </summary>
        private void OnToggleSelected(int arg)
        {
            if (OnJoystickSelect != null)
                OnJoystickSelect((JoystickManager.JoystickType) arg);
        }

        public void AddJoystick(JoystickManager.JoystickType joystickType)
        {
            _joystickTogglesGroup.CreateToggle((int) joystickType, joystickType.ToString());
        }

        public void SetActiveJoystick(JoystickManager.JoystickType joystickType)
        {
            _joystickTogglesGroup.SetActiveToggle((int) joystickType);
        }
    }
}
