/*
 * Bit flags, so Locked, Disabled and Blocked can combine, and None means no flag is set.
 */
using System;
namespace Client.Control
{
    [Flags]
    public enum JoystickState
    {
        None = 0,
        Locked = 1,
        Disabled = 2,
        Blocked = 4
    }
}
