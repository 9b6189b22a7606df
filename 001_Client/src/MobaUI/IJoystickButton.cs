/*
 * One joystick button. It exposes its type, pressed state, direction and position. It also handles
 * icon changes, enabling, disabling with a message, cooldown, status marking, post-cast, clearing
 * and end-of-battle.
 */
using Client.Battle;
using Geom2d;
namespace MobaUI
{
	public interface IJoystickButton
	{
		JoystickButtonType JoystickButtonType
		{
			get;
		}
		bool IsPressed
		{
			get;
		}
		void ChangeIcon(ushort iconId);
		float GetButtonDirection();
		Vector GetButtonPosition();
		void Enable();
		void Disable(string message);
		void SetCoolDown(float readiness, float coolDownTime);
		void SetUnderStatus();
		void ResetUnderStatus();
		void AfterCast();
		void Clear();
		void EndBattle();
	}
}
