/*
 * Wraps the joystick window. Input from its control panel is re-raised through this controller's
 * own public events, two config flags are pushed into the control panel, and ability, cooldown,
 * block and lock state is relayed to the button panel. The constructor applies both flags and
 * binds them for later changes. OnWindowWillShow connects the panel's events to the private
 * forwarders, which pass each argument on unchanged.
 */
using System;
using Client.Battle;
using Client.Control;
using Shared;
using Shared.Battle;
using Shared.Battle.Components;
using UnityEngine;

namespace Client.Visual.Controllers
{
    public class JoystickController : UISystem.BaseWindowController
    {
        public IWorldView World;

        /// <summary>
        /// Each event starts with an empty handler, so the forwarders can raise it with no
        /// subscribers.
        /// </summary>
        public event Action<Vector2, float> MoveEvent = (a, b) => { };
        public event Action<JoystickButtonEventArgs> AbilityButtonEvent = a => { };
        public event Action<DefaultAttackButtonEventArgs> AttackEvent = a => { };
        public event Action<Vector2> ScreenTapEvent = a => { };

        JoystickView _joystickView;
        /// <summary>
        /// Casts the base View on first access and caches the result; it is null if View is not a
        /// JoystickView.
        /// </summary>
        JoystickView JoystickView
        {
            get
            {
                if (_joystickView == null)
                    _joystickView = View as JoystickView;
                return _joystickView;
            }
        }

        /// <summary>
        /// The base receives null and the Joystick window type. Each config property is bound for
        /// later changes, and its current value is also applied directly.
        /// </summary>
        public JoystickController(Camera mainCamera, Camera uiCamera) : base(null, UISystem.Constants.WindowType.Joystick)
        {
            JoystickView.Init();

            var useTapJoystickProp = Director.Instance.GameConfig.UseJoystickWithTap;
            useTapJoystickProp.Bind((v) => changeJoystickType(v), true);
            changeJoystickType(useTapJoystickProp.Get());

            var useSlimeJoystickProp = Director.Instance.GameConfig.UseSlimeJoystick;
            useSlimeJoystickProp.Bind((v) => changeSlimeJoystick(v), true);
            changeSlimeJoystick(useSlimeJoystickProp.Get());
        }

        void changeJoystickType(bool useTapJoystickProp)
        {
            JoystickView.ControlPanel.UseExperimentalJoystick = useTapJoystickProp;
        }

        void changeSlimeJoystick(bool useSlimeJoystick)
        {
            JoystickView.ControlPanel.UseSlimeJoystick = useSlimeJoystick;
        }

        /// <summary>
        /// Handlers are added each time the window is about to show, after removing any earlier ones.
        /// Showing it again keeps a single subscription each.
        /// </summary>
        public override void OnWindowWillShow()
        {
            JoystickView.ControlPanel.AbilityButtonEvent -= OnAbilityButtonEvent;
            JoystickView.ControlPanel.AttackButtonEvent -= OnAttackButtonEvent;
            JoystickView.ControlPanel.MoveEvent -= OnMoveEvent;
            JoystickView.ControlPanel.TapEvent -= OnScreenTapEvent;
            JoystickView.ControlPanel.AbilityButtonEvent += OnAbilityButtonEvent;
            JoystickView.ControlPanel.AttackButtonEvent += OnAttackButtonEvent;
            JoystickView.ControlPanel.MoveEvent += OnMoveEvent;
            JoystickView.ControlPanel.TapEvent += OnScreenTapEvent;
        }

        public void ChangeAbility(JoystickButtonType joystickButtonType, bool useMiniJoystick, UInt16 joystickIconPrefabId, int abilityId)
        {
            JoystickView.ControlPanel.ButtonPanel.ChangeAbility(joystickButtonType, useMiniJoystick, joystickIconPrefabId, abilityId);
        }

        public void SetButtonCooldown(JoystickButtonType joystickButtonType, float timeLeft, float coolDownTime)
        {
            // The arguments reach SetCooldown as (coolDownTime, timeLeft), the reverse of this
            // method's own parameter order.
            JoystickView.ControlPanel.ButtonPanel.SetCooldown(joystickButtonType, coolDownTime, timeLeft);
        }

        public void RefreshParamSet(IUnitParams component)
        {
            // Walks every button from ATTACK to SPECIAL, so this depends on those enum values
            // being contiguous.
            for (JoystickButtonType jt = JoystickButtonType.ATTACK; jt <= JoystickButtonType.SPECIAL; jt++)
            {
                // A null component blocks every button. Otherwise ATTACK follows Blind and every
                // other button follows Silence. Example: Silence true and Blind false leaves
                // ATTACK usable and blocks the rest.
                bool blockButton = (component == null || (jt == JoystickButtonType.ATTACK ? component.Blind : component.Silence));
                if (blockButton)
                    JoystickView.ControlPanel.ButtonPanel.BlockButton(jt);
                else
                    JoystickView.ControlPanel.ButtonPanel.UnblockButton(jt);
            }
        }

        public void ResetJoystick()
        {
            JoystickView.ControlPanel.ResetControls();
        }

        public void RefreshJoystick()
        {
            JoystickView.ControlPanel.RefreshControls();
        }

        public void EndBattle(bool isBattleEnd)
        {
            // Passes NONE to LockButtons and puts the whole joystick into the Locked state.
            JoystickView.ControlPanel.ButtonPanel.LockButtons(JoystickButtonType.NONE);
            JoystickView.ControlPanel.ApplyJoystickState(JoystickState.Locked);
        }

        /// <summary>
        /// The forwarders let outside code subscribe to this controller instead of the control
        /// panel, whose subscriptions are replaced on every show.
        /// </summary>
        void OnScreenTapEvent(Vector2 pos)
        {
            ScreenTapEvent(pos);
        }

        void OnMoveEvent(Vector2 direction, float power)
        {
            MoveEvent(direction, power);
        }

        void OnAbilityButtonEvent(JoystickButtonEventArgs arg)
        {
            AbilityButtonEvent(arg);
        }

        void OnAttackButtonEvent(DefaultAttackButtonEventArgs arg)
        {
            AttackEvent(arg);
        }
    }
}
