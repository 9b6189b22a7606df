/*
 * Buttons are numbered 0 to 4, so _COUNT (5) counts them and NONE (-1) lies outside that range.
 */
namespace Client.Battle
{
    public enum JoystickButtonType
    {
        NONE = -1,
        ATTACK = 0,
        BUTTON_1 = 1,
        BUTTON_2 = 2,
        BUTTON_3 = 3,
        SPECIAL = 4,
        _COUNT = 5
    }
}
