/*
 * Tracks when the player last moved and, while the autoattack setting is on, raises
 * StartAutoattackingEvent(true) once 0.30 s of world time has passed since that move. Move
 * switches autoattacking off and restamps the time. Attach must run before Move or Update, because
 * both read the world through _worldCtl. StartAutoattacking raises its event only when the state
 * actually changes, so listeners never see two identical values in a row.
 */
using System;
using Client.Battle;
using Geom2d;
using Shared;
using Shared.Battle;
using Shared.Battle.Blueprints;


namespace Client.Visual
{
    namespace Modules
    {
        class ClientInputHandler
        {
            /// <summary>
            /// World tick time of the last Move; Update compares it against the current tick to
            /// decide when to resume autoattacking.
            /// </summary>
            Time _lastMoveTime;

            IUntrustedWorldCtl _worldCtl;

            bool _autoattackEnable;

            IUnit _controledUnit;

            /// <summary>
            /// Both actions start as empty lambdas, so they can be invoked without a null check
            /// even when nothing is subscribed.
            /// </summary>
            public Action<bool> EnableAutoattack = a => { };
            public Action<bool> StartAutoattackingEvent = a => { };
            /// <summary>
            /// Last value sent through StartAutoattackingEvent.
            /// </summary>
            bool _isAutoattaking;


            public ClientInputHandler()
            {
            }


            public void ControledUnitChanged(IUnit unit)
            {
                _controledUnit = unit;
            }

            public void Attach(IUntrustedWorldCtl worldCtl)
            {
                _worldCtl = worldCtl;

                // Resetting to zero lets the first Update after attaching start autoattacking as
                // soon as the world time reaches 0.30 s.
                _lastMoveTime = Time.Zero;
                Director.Instance.GameConfig.UseAutoattack.Bind(OnAutoattackValueChanged, executeCallbackOnBinding: true);
            }

            public void Detach()
            {
                Director.Instance.GameConfig.UseAutoattack.Detach(OnAutoattackValueChanged);                
            }

            public void Move(Vector moveDirection, float movePower)
            {
                // Any movement stops autoattacking at once; it resumes only after Update sees 0.30
                // s without another Move.
                StartAutoattacking(false);
                _lastMoveTime = _worldCtl.World.TickStart;
            }

            public void AbilityAction(JoystickButtonEventArgs buttonEvent)
            {

            }

            public void AttackAction(DefaultAttackButtonEventArgs args)
            {

            }

            public void TryCastResult(TryCastResult data)
            {
            }

            public void Update()
            {
                if (_autoattackEnable)
                {
                    // Example: last move at 10.0 s; at 10.2 s nothing happens, and from 10.3 s
                    // onward autoattacking starts.
                    if (_lastMoveTime + DeltaTime.FromSeconds(0.30f) <= _worldCtl.World.TickStart)
                        StartAutoattacking(true);
                }
            }


            void OnAutoattackValueChanged(bool value)
            {
                _autoattackEnable = value;
                EnableAutoattack(value);

                // Turning the setting off also stops any autoattack already running.
                if (value == false)
                    StartAutoattacking(false);
            }

            void StartAutoattacking(bool value)
            {
                if (_isAutoattaking != value)
                {
                    _isAutoattaking = value;
                    StartAutoattackingEvent(value);
                }
            }
        }
    }
}
