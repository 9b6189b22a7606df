/*
 * Receives raised button events with their type, button, direction and position, and receives
 * attack events.
 */
using Client.Battle;
using Geom2d;
namespace Control
{
	public interface IJoystickButtonsPanelEventHandler
	{
		void RaiseButtonEvent(JoystickButtonEventArgs.EventType typeOfEvent, JoystickButtonType joystickButtonType, float direction, Vector position);
		void RaiseAttackEvent(DefaultAttackButtonEventArgs arg);
	}
}
