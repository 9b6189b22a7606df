/*
 * Coordinates joystick buttons. It marks an ability button ready and records use with a tap type
 * that defaults to ShortTap. It also tracks attack button pressing and button changes.
 */
using Client.Battle;
namespace MobaUI
{
	public interface IJoystickButtonsMediator
	{
		void SetReadyToUseButton(AbilityButton button);
		void ButtonUsed(IJoystickButton button, JoystickButtonEventArgs.EventType tapType = JoystickButtonEventArgs.EventType.ShortTap);
		void StartPressedAttackButton(bool isPressed);
		void SetButtonChanged(IJoystickButton button);
	}
}
