/*
 * A floating virtual joystick: a press inside a work area places the stick at the press point,
 * clamped so its underlay fits, and dragging away from that point reports movement as a
 * camera-relative angle through MoveEvent. Pointer callbacks set the shared press flag and
 * position, and a state machine built in Init and ticked in Update reads them each frame to switch
 * between idle, centred, moving and disabled modes and to update the stick UI. Ability button
 * calls are forwarded to a JoystickButtonsPanel passed in through Init, which must run, together
 * with its camera, before the first Update.
 */
using System;
using Client.Battle;
using Geom2d;
using MobaUI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Control
{
    public class Joystick : MonoBehaviour, IJoystick, IJoystickButtonsPanelEventHandler, IPointerDownHandler, IDragHandler, IDropHandler, IEndDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Screen region where a press can start the joystick; its scaled width and height also
        /// serve as the far limits when the start point is clamped.
        /// </summary>
        [SerializeField]
        private RectTransform _workArea = null;

        [SerializeField]
        private JoystickUIWithGuide _joystickUi = null;

        // state machine
        private FiniteStateMachine<JoystickStates> _fsm = null;

        /// <summary>
        /// Centre of the stick in screen pixels, set from the clamped press in IdleState.Exit and
        /// reset to zero in IdleState.Enter; every offset is measured from it.
        /// </summary>
        private Vector2 _startPressedPosition;

        private JoystickButtonsPanel joystickButtonsPanel;

        /// <summary>
        /// Written by the pointer callbacks and read by the states each frame.
        /// </summary>
        private bool _isPointerDown;
        private Vector2 _pressedPosition;
        private Transform _cameraTransform;
        /// <summary>
        /// Scratch vector for SetMoveDirection; each call overwrites all three components.
        /// </summary>
        private Vector3 newMoveDirection;

        #region MonoBehaviour

        public void OnPointerDown(PointerEventData eventData)
        {
            _isPointerDown = true;
            _pressedPosition = eventData.position;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _isPointerDown = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            _pressedPosition = eventData.position;
        }

        /// <summary>
        /// A drop or the end of a drag counts as a release, just like pointer up.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            _isPointerDown = false;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _isPointerDown = false;
        }

        #endregion

        #region IJoystick

        public event Action<float, float> MoveEvent;
        public event Action<DefaultAttackButtonEventArgs> AttackEvent;
        public event Action<JoystickButtonEventArgs> JoystickButtonEvent;
        public event Action<Vector2> ScreenTapEvent;

        public float MoveDirection { get; private set; }
        public float MovePower { get; private set; }

        /// <summary>
        /// Update dereferences _fsm, so this must run before the first frame the component is
        /// enabled; the camera transform is cached to turn drags into world angles.
        /// </summary>
        public void Init(JoystickButtonsPanel buttonPanel, Camera camera)
        {
            _cameraTransform = camera.transform;
          
            _joystickUi.Init(160);
            
            _fsm = new FiniteStateMachine<JoystickStates>();
            _fsm.AddState(JoystickStates.Move, new MoveState(this));
            _fsm.AddState(JoystickStates.MoveInCenter, new MoveInCenterState(this));
            _fsm.AddState(JoystickStates.StayInCenter, new StayInCenterState(this));
            _fsm.AddState(JoystickStates.Disable, new DisableState(this));
            _fsm.AddState(JoystickStates.Idle, new IdleState(this));
          
            _fsm.SetStartState(JoystickStates.Idle);

            joystickButtonsPanel = buttonPanel;
        }

        public void OnDisable()
        {
            // Clears the flag so that a press held when the component was disabled does not read
            // as held once it is enabled again.
            _isPointerDown = false;
        }

        private void Update()
        {
            _fsm.Execute(Time.deltaTime);
        }

        public float CommandButtonDirection(JoystickButtonType button)
        {
            // This and the status methods further down call the panel with no null check, so they
            // need Init first; the cooldown and enable/disable methods instead log and return.
            return joystickButtonsPanel.getCommandButtonDirection(button);
        }

        public void SetButtonCooldown(JoystickButtonType button, float readiness, float coolDownTime)
        {
            if (joystickButtonsPanel == null)
            {
                Log.e("Joystick.setCoolDownButton: _joystickButtonsPanel is null");
                return;
            }

            joystickButtonsPanel.setCoolDownButton(button, readiness, coolDownTime);
        }

        public void DisableAbilityButton(JoystickButtonType button, string message)
        {
            if (joystickButtonsPanel == null)
            {
                Log.e("Joystick.disableAbilityButton: _joystickButtonsPanel is null");
                return;
            }

            joystickButtonsPanel.disableAbilityButton(button, message);
        }

        public void EnableAbilityButton(JoystickButtonType button)
        {
            if (joystickButtonsPanel == null)
            {
                Log.e("Joystick.enableAbilityButton: _joystickButtonsPanel is null");
                return;
            }

            joystickButtonsPanel.enableAbilityButton(button);
        }

        /// <summary>
        /// Cancels every button from ATTACK up to SPECIAL before switching state, which relies on
        /// those enum values being consecutive.
        /// </summary>
        public void DisableJoystick(bool isDisable)
        {
            for (var buttonType = JoystickButtonType.ATTACK; buttonType <= JoystickButtonType.SPECIAL; buttonType++)
                RaiseButtonEvent(JoystickButtonEventArgs.EventType.CancelPressed, buttonType, 0f, Vector.Zero);

            // The state switch happens before the panel's buttons are changed; isDisable is passed
            // straight through to the panel.
            if (isDisable)
                _fsm.SwitchState(JoystickStates.Disable);
            else
                _fsm.SwitchState(JoystickStates.Idle);

            joystickButtonsPanel.DisableAllButtons(isDisable);
        }

        public void CantCast(JoystickButtonType buttonType)
        {
            joystickButtonsPanel.SetButtonUnderStatus(buttonType);
        }

        public void ResetButtonUnderStatus(JoystickButtonType buttonType)
        {
            joystickButtonsPanel.ResetButtonUnderStatus(buttonType);
        }

        public void SetAfterCast(JoystickButtonType buttonType)
        {
            joystickButtonsPanel.SetAfterCast(buttonType);
        }

        public void SetEndBattle(JoystickButtonType buttonType)
        {
            joystickButtonsPanel.SetEndBattle(buttonType);
        }

        public void Reset()
        {
            // Returns to Idle without touching the buttons, unlike DisableJoystick(false).
            _fsm.SwitchState(JoystickStates.Idle);
        }
        #endregion

        #region Events

        public void RaiseButtonEvent(JoystickButtonEventArgs.EventType typeOfEvent,
            JoystickButtonType joystickButtonType, float direction, Vector position)
        {
        }

        public void RaiseAttackEvent(DefaultAttackButtonEventArgs arg)
        {
            // Nothing is raised when AttackEvent has no subscribers.
            if (AttackEvent != null)
                AttackEvent(arg);
        }

        #endregion

        #region States

        private enum JoystickStates
        {
            Move,
            StayInCenter,
            MoveInCenter,
            Idle,
            Disable
        }

        /// <summary>
        /// MovePower is 1 while in this state, 0 while the finger rests on the start point; Exit
        /// sends a final event with power 0 so that listeners stop.
        /// </summary>
        private class MoveState : BaseState<Joystick, JoystickStates>
        {
            public MoveState(Joystick context) : base(context)
            {
            }

            /// <summary>
            /// Shows the stick at full scale with the guide visible; MoveInCenterState shares this
            /// Enter and Exit.
            /// </summary>
            public override void Enter()
            {
                _context._joystickUi.SetJoystickScale(1f);
                _context._joystickUi.SetJoystickTransparency(255f);
                _context._joystickUi.SetGuideActive(true);

                _context.MovePower = 1f;
            }

            public override void Execute(float deltaTime)
            {
                if (!_context._isPointerDown)
                {
                    StateMachine.SwitchState(JoystickStates.Idle);
                    return;
                }

                // Offset in screen pixels from the stick centre: with a start of (100, 100) and a
                // finger at (130, 140) the offset is (30, 40), the direction uses (0.6, 0.8), and
                // the UI gets the raw (30, 40).
                var offset = _context._pressedPosition - _context._startPressedPosition;

                if (offset.magnitude < 0f)
                {
                    StateMachine.SwitchState(JoystickStates.MoveInCenter);
                    return;
                }

                _context.MovePower = offset == Vector2.zero ? 0f : 1f;
                _context.SetMoveDirection(offset.normalized);
                _context._joystickUi.SetTouchOffset(offset);
            }

            public override void Exit()
            {
                _context.MovePower = 0f;
                // A zero vector gives Atan2(0, 0) = 0, so the final MoveEvent carries power 0 and
                // direction 0.
                _context.SetMoveDirection(Vector2.zero);
                _context._joystickUi.SetGuideActive(false);
            }
        }

        /// <summary>
        /// Reuses MoveState's Enter and Exit with its own Execute: any non-zero offset goes back to
        /// Move, and after 2 s of accumulated time at exactly zero offset it moves on to
        /// StayInCenter. With a zero offset the direction works out to 0, while MovePower keeps the
        /// 1 set by the inherited Enter.
        /// </summary>
        private class MoveInCenterState : MoveState
        {
            private float _duration;

            public MoveInCenterState(Joystick context) : base(context)
            {
            }

            public override void ReInit()
            {
                _duration = 0f;
                base.ReInit();
            }

            public override void Execute(float deltaTime)
            {
                if (!_context._isPointerDown)
                {
                    StateMachine.SwitchState(JoystickStates.Idle);
                    return;
                }

                var offset = _context._pressedPosition - _context._startPressedPosition;

                if (offset.magnitude > 0f)
                {
                    StateMachine.SwitchState(JoystickStates.Move);
                    return;
                }

                _context.SetMoveDirection(offset.normalized);
                _context._joystickUi.SetTouchOffset(offset);

                _duration += deltaTime;
                if (_duration >= 2f)
                {
                    StateMachine.SwitchState(JoystickStates.StayInCenter);
                    return;
                }
            }
        }

        /// <summary>
        /// Entered from Idle on a new press; the stick stays shown, without the guide, until the
        /// finger moves. Direction and touch offset are sent before the release check, so the frame
        /// that returns to Idle still raises a MoveEvent. MovePower is not set here, so these
        /// events carry whatever value it holds, which MoveState.Exit sets to 0.
        /// </summary>
        private class StayInCenterState : BaseState<Joystick, JoystickStates>
        {
            public StayInCenterState(Joystick context) : base(context)
            {
            }

            public override void Enter()
            {
                _context._joystickUi.SetJoystickScale(1f);
                _context._joystickUi.SetJoystickTransparency(255f);
                _context._joystickUi.SetGuideActive(false);
            }

            public override void Execute(float deltaTime)
            {
                var offset = _context._pressedPosition - _context._startPressedPosition;

                _context.SetMoveDirection(offset.normalized);
                _context._joystickUi.SetTouchOffset(offset);

                if (!_context._isPointerDown)
                {
                    StateMachine.SwitchState(JoystickStates.Idle);
                    return;
                }

                // Any non-zero offset, even one pixel, switches to Move. The offset starts at zero
                // because IdleState.Exit writes the clamped point back into _pressedPosition, and
                // it changes with the next drag event.
                if (offset.magnitude > 0f)
                {
                    StateMachine.SwitchState(JoystickStates.Move);
                    return;
                }
            }
        }

        /// <summary>
        /// Overrides nothing; in this file only DisableJoystick(false) and Reset switch it back to
        /// Idle.
        /// </summary>
        private class DisableState : BaseState<Joystick, JoystickStates>
        {
            public DisableState(Joystick context) : base(context)
            {
            }
        }

        private class IdleState : BaseState<Joystick, JoystickStates>
        {
            public IdleState(Joystick context) : base(context)
            {
            }

            public override void Enter()
            {
                // Parks the stick at its reset position, dimmed, and clears the centre.
                _context._joystickUi.ResetJoystickPosition();

                _context._joystickUi.SetJoystickScale(1f);
                _context._joystickUi.SetJoystickTransparency(0.2f);
                _context._startPressedPosition = Vector2.zero;
            }

            public override void Execute(float deltaTime)
            {
                if (!_context._isPointerDown)
                    return;

                // The position is checked again every frame, so a press that starts outside the
                // work area still starts the stick if it is dragged inside while held.
                if (!RectTransformUtility.RectangleContainsScreenPoint(_context._workArea, _context._pressedPosition))
                    return;

                StateMachine.SwitchState(JoystickStates.StayInCenter);
            }

            public override void Exit()
            {
                _context._joystickUi.SetJoystickScale(1f);
                _context._joystickUi.SetJoystickTransparency(255f);

                // Clamps the press so the stick fits the work area and makes that point the centre
                // before StayInCenter starts measuring offsets.
                var pressedPosition = _context.CalcPressedPositionWithScale();

                _context._startPressedPosition = pressedPosition;
                _context._joystickUi.SetJoystickPosition(pressedPosition);
            }
        }

        #endregion

        /// <summary>
        /// Uses the same mapping as BlobJoystick: 2D x and y become world x and z, the camera's
        /// rotation is applied, and Atan2(z, x) is the angle in radians from world +X toward +Z.
        /// The vector is not normalised, since the angle does not depend on its length. MoveEvent
        /// gets power, then angle.
        /// </summary>
        private void SetMoveDirection(Vector2 moveDirection)
        {
            newMoveDirection.x = moveDirection.x;
            newMoveDirection.y = 0;
            newMoveDirection.z = moveDirection.y;

            newMoveDirection = _cameraTransform.TransformDirection(newMoveDirection);
            MoveDirection = Mathf.Atan2(newMoveDirection.z, newMoveDirection.x);
          
            if (MoveEvent != null)
                MoveEvent(MovePower, MoveDirection);
        }

        /// <summary>
        /// Clamps _pressedPosition in place, axis by axis, so that half the underlay fits between
        /// screen 0 and the work area's scaled size, then returns it. With scale 1, a work width of
        /// 800 and an underlay width of 200 (half 100): x = 750 gives sx = 50, so x becomes 700; x
        /// = 40 gives sx = -660 and dx = -60, so x becomes 100; x = 300 is kept. Y is handled the
        /// same way using heights.
        /// </summary>
        private Vector2 CalcPressedPositionWithScale()
        {
            var sx = _pressedPosition.x -
                     (_workArea.rect.width * _workArea.lossyScale.x -
                      _joystickUi.RectTransformUnderlay.rect.width / 2f * _joystickUi.RectTransformUnderlay.lossyScale.x);
            if (sx > 0f)
            {
                _pressedPosition.x -= sx;
            }
            else
            {
                var dx = _pressedPosition.x -
                         _joystickUi.RectTransformUnderlay.rect.width / 2f * _joystickUi.RectTransformUnderlay.lossyScale.x;
                if (dx < 0f)
                    _pressedPosition.x -= dx;
            }

            var sy = _pressedPosition.y -
                     (_workArea.rect.height * _workArea.lossyScale.y -
                      _joystickUi.RectTransformUnderlay.rect.height / 2f * _joystickUi.RectTransformUnderlay.lossyScale.y);
            if (sy > 0f)
            {
                _pressedPosition.y -= sy;
            }
            else
            {
                var dy = _pressedPosition.y -
                         _joystickUi.RectTransformUnderlay.rect.height / 2f * _joystickUi.RectTransformUnderlay.lossyScale.y;
                if (dy < 0f)
                    _pressedPosition.y -= dy;
            }

            return _pressedPosition;
        }
    }
}
