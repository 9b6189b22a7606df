/*
 * Registers joystick types, marks one as active, and raises OnJoystickSelect with a chosen type.
 */
using System;
using Control;

namespace Client.SharedInterfaces
{
    public interface IJoystickSelector
    {
        event Action<JoystickManager.JoystickType> OnJoystickSelect;

        void AddJoystick(JoystickManager.JoystickType joystickType);
        void SetActiveJoystick(JoystickManager.JoystickType joystickType);
    }
}
