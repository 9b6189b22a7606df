/*
 * Turns player controls into battle actions. It covers movement by direction and power, ability
 * and attack presses that return a result, target setting, and autoattack switches.
 */
using System;
using Geom2d;
using Shared.Battle;
namespace Client.Battle
{
    public interface IUserInputHandler
    {
        void Move(Vector moveDirection, float movePower);
        /// <summary>
        /// Takes a castSend callback keyed by button type and target selector, which the
        /// implementation may invoke.
        /// </summary>
        AbilityActionResult AbilityAction(JoystickButtonEventArgs buttonEvent, Action<JoystickButtonType, ITargetSelector> castSend);
        AbilityActionResult AttackAction(DefaultAttackButtonEventArgs args);
        void SetTargetListener(ITargetListener targetListener);
        void SetStrongTarget(IUnit target);
        void EnableAutoattack(bool value);
        void StartAutoattacking(bool value);
        void Reset();
    }
}
