/*
 * Turns an ability button into a small on-screen joystick. While pressed, the touch offset from
 * the joystick centre becomes an aim direction rotated by the camera's yaw, which the mediator
 * reads through GetButtonDirection and GetButtonPosition. Init registers the subclass states. A
 * press enters StayInDeathZoneState, which sets the first offset and moves to
 * PressedMiniJoystickState on the next frame. That state updates the aim every frame, shows the
 * joystick once the press passes 0.3 seconds and reports a short tap on release. CanCancel keeps
 * aiming with the joystick in its cancel look, and Idle, Disable and CoolDown hide the joystick.
 */
using Client.Battle;
using static Shared.Battle.Common;
using UnityEngine;

namespace MobaUI
{
    public class AbilityButtonMiniJoystick : AbilityButton
    {
        #region Fields

        [SerializeField]
        private MiniJoystickUi _miniJoystick;

        private float _moveDirection;
        private float _nubMaxOffset;
        private Vector2 _moveDirectionVector;

        private Transform _cameraTransform;
        private Camera _guiCamera;

        private float _startPressedTime;

        private Vector2 _prevMoveDirection;

        private Vector3 _cachedNewDirection;

        #endregion

        public override void Init(IJoystickButtonsMediator controller, JoystickButtonType buttonType, Camera camera,
            Camera guiCamera, GameObject clickFx, GameObject coolDownFx, int abilityId)
        {
            _startClickFx = clickFx;
            _endCooldownFx = coolDownFx;
            _buttonsMediator = controller;
            JoystickButtonType = buttonType;
            AbilityId = abilityId;
            _cameraTransform = camera.transform;
            _guiCamera = guiCamera;
            _spriteController.Init(AbilityButtonStates.Idle);
            _text.gameObject.SetActive(false);

            _fsm = new FiniteStateMachine<AbilityButtonStates>();
            _fsm.AddState(AbilityButtonStates.Idle, new IdleMiniJoysticknState(this));
            _fsm.AddState(AbilityButtonStates.Pressed, new StayInDeathZoneState(this));
            _fsm.AddState(AbilityButtonStates.PressedSelectTarget, new PressedMiniJoystickState(this));
            _fsm.AddState(AbilityButtonStates.CanCancel, new CanCancelMiniJoystickState(this));
            _fsm.AddState(AbilityButtonStates.CoolDown, new MinijoystickCoolDownState(this));
            _fsm.AddState(AbilityButtonStates.Disable, new DisableMiniJoysticknButtonState(this));
            _fsm.AddState(AbilityButtonStates.UnderStatus, new UnderStatusState(this));
            _fsm.AddState(AbilityButtonStates.BattleEnd, new BattleEndState(this));
            _fsm.SetStartState(AbilityButtonStates.Idle);
            _icon.gameObject.transform.position += iconOffset;
            // Half the travel space left for the nub inside the underlay. The cast applies to the
            // difference, then integer division halves it: widths 201 and 80 give 121 / 2 = 60.
            _nubMaxOffset = (int) (_miniJoystick.RectTransformUnderlay.rect.width - _miniJoystick.RectTransformNub.rect.width)/2;
            _miniJoystick.Init((int)_nubMaxOffset);
        }

        /// <summary>
        /// Unlike the base method, this hides the joystick and goes to Idle from any state,
        /// BattleEnd included.
        /// </summary>
        public override void CancelUse()
        {
            _miniJoystick.Hide();
            idle();
        }

        /// <summary>
        /// True enters CanCancel from any state. False resumes aiming in PressedSelectTarget only
        /// from a press, and leaves the other states alone.
        /// </summary>
        public override void SetCanCancel(bool canCancel)
        {
            if (canCancel) {
                this.canCancel ();
            } else {
                switch (_fsm.CurrentStateType) {
                    case AbilityButtonStates.Pressed:
                    case AbilityButtonStates.PressedSelectTarget:
                    case AbilityButtonStates.CanCancel:
                        pressedSelectTarget ();
                        break;
                    case AbilityButtonStates.Idle:
                    case AbilityButtonStates.CoolDown:
                    case AbilityButtonStates.Disable:
                    case AbilityButtonStates.UnderStatus:
                        break;
                }
            }
        }

        private void pressedSelectTarget()
        {
            _fsm.SwitchState(AbilityButtonStates.PressedSelectTarget, false);
        }

        public override float GetButtonDirection()
        {
            return _moveDirection;
        }

        /// <summary>
        /// Divides by _nubMaxOffset so that a nub at the rim gives length 1, maps screen x/y to
        /// ground x/z, rotates the result by the camera's yaw and stores the angle in radians.
        /// Example: offset (60, 0) with max 60 gives (1, 0, 0). At yaw 0 the angle is 0; at yaw 90
        /// the vector turns to (0, 0, -1) and the angle is -π/2.
        /// </summary>
        private void SetMoveDirection(Vector2 moveDirection)
        {
            moveDirection = moveDirection/_nubMaxOffset;
            _moveDirectionVector = moveDirection;
            _cachedNewDirection.x = moveDirection.x;
            _cachedNewDirection.y = 0;
            _cachedNewDirection.z = moveDirection.y;
            var rot = Quaternion.Euler(0, _cameraTransform.rotation.eulerAngles.y, 0);
            _cachedNewDirection = rot*_cachedNewDirection;
            _moveDirection = Mathf.Atan2(_cachedNewDirection.z, _cachedNewDirection.x);

            // For the first 0.3 seconds the previous direction is held at zero, so no change is
            // reported. After that, each frame whose direction differs beyond Unity's Vector2
            // equality tolerance notifies the mediator.
            float inputTime = Time.time - _startPressedTime;
            // If we are changing from one point to another during swipe.
            if (inputTime >= 0.3f)
            {
                if (moveDirection != _prevMoveDirection)
                {
                    _buttonsMediator.SetButtonChanged(this);
                }
                _prevMoveDirection = _moveDirectionVector;
            }
            else
            {
                _prevMoveDirection = Vector2.zero;
            }
        }

        public void StartPress(Vector2 dir)
        {
            // Seeds the previous direction with the nub offset at the start of the press.
            _prevMoveDirection = dir;
        }

        /// <summary>
        /// Returns the rotated ground direction capped at length 1. For example, (1.2, 1.6) has
        /// magnitude 2 and becomes (0.6, 0.8), while shorter vectors pass through unchanged.
        /// </summary>
        public override Geom2d.Vector GetButtonPosition()
        {
            Geom2d.Vector direction = new Geom2d.Vector(_cachedNewDirection.x, _cachedNewDirection.z);
            float magnitude = direction.Magnitude();
            if (magnitude > 1f)
            {
                direction /= magnitude;
            }
            return direction;
        }

        /// <summary>
        /// Screen-space vector from the underlay centre, projected through the GUI camera, to the
        /// last touch.
        /// </summary>
        private Vector2 CalcTouchOffset()
        {
            Vector3 centerPos = _guiCamera.WorldToScreenPoint(_miniJoystick.RectTransformUnderlay.position);
            Vector2 touchOffset = _touchPosition - (Vector2) centerPos;
            return touchOffset;
        }

        #region States

        /// <summary>
        /// Adds hiding the joystick to the base Idle entry.
        /// </summary>
        protected class IdleMiniJoysticknState : IdleButtonState
        {
            private AbilityButtonMiniJoystick localContext;

            public IdleMiniJoysticknState(AbilityButtonMiniJoystick context) : base(context)
            {
                localContext = _context as AbilityButtonMiniJoystick;
            }

            public override void Enter()
            {
                base.Enter();
                localContext._miniJoystick.Hide();
            }
        }

        protected class DisableMiniJoysticknButtonState : DisableButtonState
        {
            private AbilityButtonMiniJoystick localContext;

            public DisableMiniJoysticknButtonState(AbilityButtonMiniJoystick context) : base(context)
            {
                localContext = _context as AbilityButtonMiniJoystick;
            }

            public override void Enter()
            {
                base.Enter();
                localContext._miniJoystick.Hide();
            }
        }

        protected class PressedMiniJoystickState : PressedButtonState
        {
            /// <summary>
            /// Typed copy of the context that gives access to the subclass's private members; it
            /// hides the base field of the same name.
            /// </summary>
            protected AbilityButtonMiniJoystick _context;

            private bool isLongTap;

            public PressedMiniJoystickState(AbilityButtonMiniJoystick context) : base(context)
            {
                _context = context;
            }

            /// <summary>
            /// Start time, IsPressed and FX are set only on the first entry of a press. Because
            /// IsPressed is then true, the base Enter skips its FX and just sets the sprite and
            /// tells the mediator the button is ready.
            /// </summary>
            public override void Enter()
            {
                if (!_context.IsPressed)
                {
                    _context._startPressedTime = Time.time;
                    _context.IsPressed = true;
                    _context.PlayStartPressFX ();
                }
                Vector2 touchOffset = _context._miniJoystick.SetTouchOffset(_context.CalcTouchOffset());
                _context.StartPress(touchOffset);
                isLongTap = false;
                base.Enter();
            }

            /// <summary>
            /// Does not call the base Execute, so changes reach the mediator through
            /// SetMoveDirection, and the joystick is shown once after 0.3 seconds. On release it
            /// reports a ShortTap and hides the joystick, but stays in this state until another
            /// call switches it.
            /// </summary>
            public override void Execute(float deltaTime)
            {
                Vector2 touchOffset = _context._miniJoystick.SetTouchOffset(_context.CalcTouchOffset());
                _context.SetMoveDirection(touchOffset);

                if (!isLongTap && (Time.time - _context._startPressedTime) > 0.3f)
                {
                    _context._miniJoystick.Show();
                    isLongTap = true;
                }
                if (!_context._isPointerDown)
                {
                    _context._buttonsMediator.ButtonUsed(_context, JoystickButtonEventArgs.EventType.ShortTap);
                    _context._miniJoystick.Hide();
                }
            }
        }

        /// <summary>
        /// Registered for Pressed and lasts one frame: Enter sets the first offset and direction,
        /// and the first Execute moves on to PressedSelectTarget.
        /// </summary>
        protected class StayInDeathZoneState : PressedButtonState
        {
            private AbilityButtonMiniJoystick _context;
            private readonly float _deathZoneSize;
            private Vector2 _deathZoneCenter;

            public StayInDeathZoneState(AbilityButtonMiniJoystick context) : base(context)
            {
                _context = context;
                _deathZoneSize = 0;
            }

            /// <summary>
            /// Mirrors the base Pressed entry and also records the press start time on the first
            /// entry, which the 0.3-second checks later read.
            /// </summary>
            public override void Enter()
            {
                _context._spriteController.SetSprite(AbilityButtonStates.Pressed);
                _context._buttonsMediator.SetReadyToUseButton(_context);

                if (!_context.IsPressed)
                {
                    _context._startPressedTime = Time.time;
                    _context.IsPressed = true;
                    _context.PlayStartPressFX ();
                }

                //Init
                _deathZoneCenter = _context.CalcTouchOffset();
                Vector2 touchOffset = _context._miniJoystick.SetTouchOffset(_deathZoneCenter);
                _context.SetMoveDirection(touchOffset);
            }

            public override void Execute(float deltaTime)
            {
                _context.pressedSelectTarget();
            }
        }

        protected class CanCancelMiniJoystickState : CanCancelButtonState
        {
            private AbilityButtonMiniJoystick _context;

            private bool isLongTap;
            private Vector2 _cachedTouchOffset;

            public CanCancelMiniJoystickState(AbilityButtonMiniJoystick context) : base(context)
            {
                _context = context;
            }

            /// <summary>
            /// isLongTap restarts on each entry. If the press is already past 0.3 seconds, the
            /// joystick is shown on the first Execute.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                isLongTap = false;
                _context._miniJoystick.SetState(MiniJoystickUi.MiniJoystickState.CanCancel);
            }

            /// <summary>
            /// Keeps aiming while the press is cancellable. This passes the raw touch offset, not
            /// SetTouchOffset's return value, to SetMoveDirection, and makes no release check of
            /// its own.
            /// </summary>
            public override void Execute(float deltaTime)
            {
                if (!isLongTap && (Time.time - _context._startPressedTime) > 0.3f)
                {
                    _context._miniJoystick.Show();
                    isLongTap = true;
                }

                _cachedTouchOffset = _context.CalcTouchOffset();

                _context._miniJoystick.SetTouchOffset(_cachedTouchOffset);
                _context.SetMoveDirection(_cachedTouchOffset);

                base.Execute(deltaTime);
            }

            /// <summary>
            /// Returns the joystick to its normal look on any exit from CanCancel.
            /// </summary>
            public override void Exit()
            {
                base.Exit();
                _context._miniJoystick.SetState(MiniJoystickUi.MiniJoystickState.Normal);
            }
        }

        protected class MinijoystickCoolDownState : CoolDownButtonState
        {
            private AbilityButtonMiniJoystick _context;

            public MinijoystickCoolDownState(AbilityButtonMiniJoystick context) : base(context)
            {
                _context = context;
            }

            /// <summary>
            /// Hides the joystick on entering cooldown; the base Enter has already cleared
            /// IsPressed.
            /// </summary>
            public override void Enter()
            {
                base.Enter();
                _context.IsPressed = false;
                _context._miniJoystick.Hide();
            }
        }

        #endregion
    }
}
