/*
 * Implements IJoystick by forwarding every call and property to an inner joystick and re-raising
 * its four events as its own. ChangeJoystick moves the event subscriptions from the old inner
 * joystick to the new one. Listeners attached to the proxy therefore keep receiving input across a
 * switch without resubscribing. A proxy built with null has nothing to forward to, so
 * ChangeJoystick must run before any forwarded call.
 */
using Client.Battle;
using System;
using UnityEngine;

namespace Control
{
    public class JoystickProxy : IJoystick
    {
        /// <summary>
        /// The current target. It is null only between a construction with null and the first
        /// ChangeJoystick.
        /// </summary>
        private IJoystick _joystick;

        public JoystickProxy(IJoystick joystick)
        {
            _joystick = joystick;

            // A null joystick is accepted here and subscribed later by ChangeJoystick.
            if(_joystick != null)
            {
                _joystick.JoystickButtonEvent += OnInnerJoystickEvent;
                _joystick.MoveEvent += OnMoveEvent;
                _joystick.AttackEvent += OnAttackEvent;
                _joystick.ScreenTapEvent += OnScreenTap;
            }
        }

        public event Action<float, float> MoveEvent;
        public event Action<DefaultAttackButtonEventArgs> AttackEvent;
        public event Action<JoystickButtonEventArgs> JoystickButtonEvent;       
	    public event Action<UnityEngine.Vector2> ScreenTapEvent;

		/// <summary>
		/// Each of these handlers re-raises only when the proxy has listeners, since invoking a
		/// null event delegate would throw.
		/// </summary>
		private void OnAttackEvent(DefaultAttackButtonEventArgs args)
        {
            if (AttackEvent != null)
            {
                AttackEvent(args);
            }
        }

        private void OnMoveEvent(float movePower, float moveDirection)
        {
            if (MoveEvent != null)
            {
                MoveEvent(movePower, moveDirection);
            }
        }

        private void OnScreenTap(Vector2 pos)
        {
            if (ScreenTapEvent != null)
            {
                ScreenTapEvent(pos);
            }
        }

        private void OnInnerJoystickEvent(JoystickButtonEventArgs arg)
        {
            if (JoystickButtonEvent != null)
            {
                JoystickButtonEvent(arg);
            }
        }

        /// <summary>
        /// Read from the inner joystick on every access, so the value always reflects the current
        /// target.
        /// </summary>
        public float MoveDirection
        {
            get { return _joystick.MoveDirection; }
        }

        public float MovePower
        {
            get { return _joystick.MovePower; }
        }

        public float CommandButtonDirection(JoystickButtonType button)
        {
            return _joystick.CommandButtonDirection(button);
        }

        public void SetButtonCooldown(JoystickButtonType button, float readinness, float cooldownTime)
        {
            _joystick.SetButtonCooldown(button, readinness, cooldownTime);
        }

        public void DisableAbilityButton(JoystickButtonType button, string message)
        {
            _joystick.DisableAbilityButton(button, message);
        }

        public void EnableAbilityButton(JoystickButtonType button)
        {
            _joystick.EnableAbilityButton(button);
        }

        public void DisableJoystick(bool isDisable)
        {
            _joystick.DisableJoystick(isDisable);
        }

        public void CantCast(JoystickButtonType buttonType)
        {
            _joystick.CantCast(buttonType);
        }

        public void ResetButtonUnderStatus(JoystickButtonType buttonType) 
        {
            _joystick.ResetButtonUnderStatus(buttonType);
        }

        public void SetAfterCast(JoystickButtonType buttonType)
        {
            _joystick.SetAfterCast(buttonType);
        }

        public void SetEndBattle(JoystickButtonType buttonType)
        {
            _joystick.SetEndBattle(buttonType);
        }

        public void Reset()
        {
            _joystick.Reset();
        }

        /// <summary>
        /// Rejects null with a log and keeps the current joystick. Otherwise it unsubscribes from
        /// the old joystick first, so its events no longer reach proxy listeners, then subscribes
        /// to the new one. Passing the same joystick again leaves exactly one subscription, because
        /// removal happens before adding.
        /// </summary>
        public void ChangeJoystick(IJoystick newJoystick)
        {
            if(newJoystick == null)
            {
                Log.e("JoystickProxy.ChangeJoystick: newJoystick is null");
                return;
            }

            if(_joystick != null)
            {
                _joystick.JoystickButtonEvent -= OnInnerJoystickEvent;
                _joystick.MoveEvent -= OnMoveEvent;
                _joystick.AttackEvent -= OnAttackEvent;
                _joystick.ScreenTapEvent -= OnScreenTap;
            }

            _joystick = newJoystick;

            _joystick.JoystickButtonEvent += OnInnerJoystickEvent;
            _joystick.MoveEvent += OnMoveEvent;
            _joystick.AttackEvent += OnAttackEvent;
            _joystick.ScreenTapEvent += OnScreenTap;
        }
    }
}
