/*
 * On-screen joystick contract. Events report movement, ability buttons, attacks and screen taps.
 * Methods set per-button cooldowns, enabling, cast feedback and end-of-battle state, or disable
 * and reset the whole joystick.
 */
using System;
using Client.Battle;
using Geom2d;
using UnityEngine;
namespace Control
{
	public interface IJoystick
	{
		event Action<float, float> MoveEvent;
		event Action<JoystickButtonEventArgs> JoystickButtonEvent;
		event Action<DefaultAttackButtonEventArgs> AttackEvent;
		event Action<Vector2> ScreenTapEvent;
		float MoveDirection
		{
			get;
		}
		float MovePower
		{
			get;
		}
		float CommandButtonDirection(JoystickButtonType buttonType);
		void SetButtonCooldown(JoystickButtonType buttonType, float readinness, float coolDownTime);
		void DisableAbilityButton(JoystickButtonType buttonType, string message);
		void EnableAbilityButton(JoystickButtonType buttonType);
		/// <summary>
		/// Takes a flag, so this one method both disables and re-enables the joystick.
		/// </summary>
		void DisableJoystick(bool isDisable);
		void CantCast(JoystickButtonType buttonType);
		void ResetButtonUnderStatus(JoystickButtonType buttonType);
		void SetAfterCast(JoystickButtonType buttonType);
		void SetEndBattle(JoystickButtonType buttonType);
		void Reset();
	}
}
