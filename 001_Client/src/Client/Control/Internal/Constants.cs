/*
 * Static lookup from each InternalJoystickState to an array of integer state values.
 */
using System.Collections.Generic;

namespace Client.Control.Internal
{
    public static class Constants
    {
        public static int[] idleFallback = {0};
        public static int[] pressedIdleFallback = { 1, 0 };
        public static int[] disabledIdleFallback = { 5, 0 };

        /// <summary>
        /// Several states share one array instance, so changing an element of pressedIdleFallback
        /// changes the entry for Pressed, CanCancel and LongPresses together.
        /// </summary>
        public static Dictionary<int, int[]> fallbackMap = new Dictionary<int, int[]>
        {
            { (int)InternalJoystickState.Idle, idleFallback },
            { (int)InternalJoystickState.Moved, idleFallback },
            { (int)InternalJoystickState.Pressed, pressedIdleFallback },
            { (int)InternalJoystickState.CanCancel, pressedIdleFallback },
            { (int)InternalJoystickState.LongPresses, pressedIdleFallback },
            { (int)InternalJoystickState.Disabled, idleFallback },
            { (int)InternalJoystickState.Locked, disabledIdleFallback }
        };
    }
}
