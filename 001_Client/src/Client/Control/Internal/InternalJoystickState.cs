/*
 * Internal joystick states as single values, unlike the flag-based JoystickState.
 */
namespace Client.Control.Internal
{
	public enum InternalJoystickState
	{
		Idle,
		Pressed,
		LongPresses,
		Moved,
		CanCancel,
		Disabled,
		Locked
	}
}
