/*
 * A one-finger touch control for the blob hero. Pointer callbacks record whether the screen is
 * pressed and where, and a five-state machine ticked in every Update turns that into gestures. A
 * quick tap starts an attack sequence, a drag past a distance threshold becomes movement reported
 * through MoveEvent, and a long hold opens the ability panel at the touch point. The nested states
 * read the shared press flag and position straight from the outer instance and drive the move,
 * attack and skills UI. Button calls from IJoystick go through a map from button type to the
 * attack button or to the panel's three ability buttons.
 */
using System;
using System.Collections.Generic;
using Client.Battle;
using MobaUI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Control
{
    public class BlobJoystick : MonoBehaviour, IJoystick, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// Hold time in seconds after which a press opens the ability panel; with the default, a
        /// press still held after 0.6 s shows abilities instead of moving or attacking.
        /// </summary>
        [SerializeField]
        private float _showAbilitiesTimeCondition = 0.6f;

        /// <summary>
        /// A press released before this many seconds counts as a tap and starts the attack state.
        /// </summary>
        [SerializeField]
        private float _attackTimeCondition = 0.3f;

        /// <summary>
        /// Distance in screen pixels that the finger must travel from the press point before the
        /// press turns into movement.
        /// </summary>
        [SerializeField]
        private float _moveDistanceCondition = 10f;

        [SerializeField]
        private BlobMoveControl _blobMoveControl = null;

        [SerializeField]
        private BlobSkillsPanel _blobSkillsPanel = null;

        [SerializeField]
        private BlobAttackControl _attackControl = null;

        private FiniteStateMachine<BlobJoystickStates> _fsm = null;

        private FakeJoystickButton _attackButton = null;

        /// <summary>
        /// Filled in Awake, so it is null before then; holds ATTACK and BUTTON_1 to BUTTON_3, and
        /// each method below handles other types in its own way.
        /// </summary>
        private Dictionary<JoystickButtonType, MobaUI.IJoystickButton> _buttonsMap = null;

        /// <summary>
        /// Written only by the pointer callbacks and read by the states each frame;
        /// _pressedPosition keeps its last value after release.
        /// </summary>
        private bool _isPointerPressed = false;
        private Vector2 _pressedPosition;
        private Transform _cameraTransform;

        #region IJoystick

        public event Action<float, float> MoveEvent;
        public event Action<DefaultAttackButtonEventArgs> AttackEvent;
        public event Action<JoystickButtonEventArgs> JoystickButtonEvent;
        public event Action<Vector2> ScreenTapEvent;

        public float MoveDirection { get; private set; }
        public float MovePower { get; private set; }

        /// <summary>
        /// Camera.main must exist when this runs, because its transform is cached for turning drag
        /// directions into world angles; every state gets this instance as context so it can reach
        /// the press fields and UI references.
        /// </summary>
        private void Awake()
        {
            _fsm = new FiniteStateMachine<BlobJoystickStates>();

            _fsm.AddState(BlobJoystickStates.Idle, new BlobJoystickIdleState(this));
            _fsm.AddState(BlobJoystickStates.Pressed, new BlobJoystickPressedState(this));
            _fsm.AddState(BlobJoystickStates.Move, new BlobJoystickMoveState(this));
            _fsm.AddState(BlobJoystickStates.Attack, new BlobJoystickAttackState(this));
            _fsm.AddState(BlobJoystickStates.ShowAbilities, new BlobJoystickShowAbilitiesState(this));

            _fsm.SetStartState(BlobJoystickStates.Idle);

            _cameraTransform = Camera.main.transform;

            // ATTACK is backed by a FakeJoystickButton, which the attack state marks clicked on
            // Enter and unclicked on Exit.
            _attackButton = new FakeJoystickButton();
            _blobSkillsPanel.Init(this);

            _buttonsMap = new Dictionary<JoystickButtonType, MobaUI.IJoystickButton>()
            {
                { JoystickButtonType.ATTACK, _attackButton},
                { JoystickButtonType.BUTTON_1, _blobSkillsPanel.AbilityButton1},
                { JoystickButtonType.BUTTON_2, _blobSkillsPanel.AbilityButton2},
                { JoystickButtonType.BUTTON_3, _blobSkillsPanel.AbilityButton3},
            };
        }

        private void Update()
        {
            _fsm.Execute(Time.deltaTime);
        }

        public void SetupRepeat(bool repeatePress = false, float repeatePeriod = 0f)
        {
        }

        /// <summary>
        /// Returns 0 for a type not in the map, otherwise that button's own direction.
        /// </summary>
        public float CommandButtonDirection(JoystickButtonType button)
        {
            if (!_buttonsMap.ContainsKey(button))
                return 0;
            return _buttonsMap[button].GetButtonDirection();
        }

        /// <summary>
        /// Indexes the map with no ContainsKey check, so any type besides the four mapped ones
        /// throws KeyNotFoundException, and a call before Awake throws NullReferenceException.
        /// </summary>
        public void SetButtonCooldown(JoystickButtonType button, float readinness, float coolDownTime)
        {
            _buttonsMap[button].SetCoolDown(readinness, coolDownTime);
        }

        public void DisableAbilityButton(JoystickButtonType button, string message)
        {
            // The null check covers calls made before Awake has built the map; both failures are
            // logged and the call is dropped.
            if (_buttonsMap == null)
            {
                Log.e("BlobJoystick.disableAbilityButton: blob joystick dont contains abilityButtons");
                return;
            }

            if (!_buttonsMap.ContainsKey(button))
            {
                Log.e("BlobJoystick.disableAbilityButton:  blob joystick dont contain abilityButtons: " + button);
                return;
            }

            _buttonsMap[button].Disable(message);

        }

        public void EnableAbilityButton(JoystickButtonType button)
        {
            if (!_buttonsMap.ContainsKey(button))
                return;
            _buttonsMap[button].Enable();
        }

        public void DisableJoystick(bool isDisable)
        {
            Log.e("Blob not implemented DisableMoveJoystick ");
        }

        public void CantCast(JoystickButtonType buttonType)
        {
            Log.e("Blob not implemented SetButtonUnderStatus ");
        }

        public void ResetButtonUnderStatus(JoystickButtonType buttonType)
        {
            Log.e("Blob not implemented ResetButtonUnderStatus ");
        }

        public void SetAfterCast(JoystickButtonType buttonType)
        {
            Log.e("Blob not implemented SetAfterCast ");
        }

        public void SetEndBattle(JoystickButtonType buttonType)
        {
            Log.e("Blob not implemented SetEndBattle ");
        }

        public void Reset()
        {
            Log.e("Reset not implemented SetEndBattle ");
        }

        public void ChangeButtonIcon(JoystickButtonType buttonType, string iconPath)
        {
        }

        /// <summary>
        /// Maps the 2D x and y to world x and z, applies the camera's rotation, and takes Atan2(z,
        /// x) as the angle in radians from world +X toward +Z. With an unrotated camera a drag
        /// right (1, 0) gives 0 and a drag up (0, 1) gives about 1.571. MoveEvent receives power
        /// first, then angle.
        /// </summary>
        private void SetMoveDirection(Geom2d.Vector moveDirection)
        {
            Vector3 newMoveDirection = _cameraTransform.TransformDirection(new Vector3(moveDirection.x, 0, moveDirection.y));
            newMoveDirection = newMoveDirection.normalized;
            MoveDirection = Mathf.Atan2(newMoveDirection.z, newMoveDirection.x);

            if (MoveEvent != null)
                MoveEvent(MovePower, MoveDirection);
        }

        private enum BlobJoystickStates
        {
            Idle,
            Pressed,
            Move,
            Attack,
            ShowAbilities
        }

        private class BlobJoystickIdleState : BaseState<BlobJoystick, BlobJoystickStates>
        {
            public BlobJoystickIdleState(BlobJoystick context) : base(context) { }

            public override void ReInit()
            {
                
            }

            public override void Enter()
            {
                
            }

            public override void Execute(float deltaTime)
            {
                // While an EventSystem has a selected object the press is not acted on, but the
                // flag stays set, so a finger still down once nothing is selected moves on to
                // Pressed.
                if (global::UnityEngine.EventSystems.EventSystem.current != null && global::UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
                    return;

                if (_context._isPointerPressed)
                    StateMachine.SwitchState(BlobJoystickStates.Pressed);
            }

            public override void Exit()
            {
                
            }
        }

        /// <summary>
        /// Classifies a fresh press by time and distance. The three checks run in order without
        /// returning, so one frame can request more than one switch. With the defaults: released
        /// after 0.2 s gives Attack, held 0.7 s gives ShowAbilities, dragged 12 px gives Move. A
        /// release between 0.3 s and 0.6 s without moving matches no branch until the timer passes
        /// 0.6 s; ShowAbilities is then entered, and its Execute returns to Idle because the finger
        /// is up.
        /// </summary>
        private class BlobJoystickPressedState : BaseState<BlobJoystick, BlobJoystickStates>
        {
            private float _pressedTime;
            private Vector2 _startPressedPosition;

            public BlobJoystickPressedState(BlobJoystick context) : base(context) { }

            public override void ReInit()
            {
                _pressedTime = 0f;
            }

            public override void Enter()
            {
                // Distance is measured from where the finger was when Pressed was entered, not
                // from where it is now.
                _startPressedPosition = _context._pressedPosition;
            }

            public override void Execute(float deltaTime)
            {
                _pressedTime += deltaTime;
                if (_pressedTime > _context._showAbilitiesTimeCondition)
                    StateMachine.SwitchState(BlobJoystickStates.ShowAbilities);

                if (_pressedTime < _context._attackTimeCondition && !_context._isPointerPressed)
                    StateMachine.SwitchState(BlobJoystickStates.Attack);

                if (_context._moveDistanceCondition < Vector2.Distance(_startPressedPosition, _context._pressedPosition))
                    StateMachine.SwitchState(BlobJoystickStates.Move);
            }

            public override void Exit()
            {
                
            }
        }

        private class BlobJoystickMoveState : BaseState<BlobJoystick, BlobJoystickStates>
        {
            private Vector2 _startPressedPosition;

            public BlobJoystickMoveState(BlobJoystick context) : base(context) { }

            public override void ReInit()
            {
                
            }

            public override void Enter()
            {
                // The move origin is the finger position on entering Move, which is already past
                // _moveDistanceCondition from the first press; a finger at (112, 100) on entry
                // that is dragged to (112, 130) gives offset (0, 30), which normalises to (0, 1),
                // straight up.
                _startPressedPosition = _context._pressedPosition;

              _context._blobMoveControl.Show(_context._pressedPosition);

              // наборот чтобы джойстик имел только направление
              _context.MovePower = 1f;
            }

            public override void Execute(float deltaTime)
            {
                if (!_context._isPointerPressed)
                {
                    StateMachine.SwitchState(BlobJoystickStates.Idle);
                    return;
                }

                // Normalised so only the direction counts; a zero offset stays zero and sets the
                // power to 0 until the finger leaves the move origin.
                Vector2 moveVector = (_context._pressedPosition - _startPressedPosition).normalized;
                _context.MovePower = moveVector == Vector2.zero ? 0f : 1f;
                _context.SetMoveDirection(new Geom2d.Vector(moveVector.x, moveVector.y));

                // Only the hat follows the finger; the base stays where Show placed it.
                _context._blobMoveControl.UpdatePosition(_context._pressedPosition);
            }

            public override void Exit()
            {
                // MovePower is zeroed here without raising MoveEvent, so the last event listeners
                // received is the one from Execute.
                _context._blobMoveControl.Hide();
                _context.MovePower = 0f;
            }
        }

        /// <summary>
        /// Runs a fixed-length attack once a tap is detected: Start on Enter, Continue every frame,
        /// Cancel on Exit. It ignores the pointer, so a new press during the roughly 0.5 s (about
        /// 30 frames at 60 fps) is acted on only after the return to Idle.
        /// </summary>
        private class BlobJoystickAttackState : BaseState<BlobJoystick, BlobJoystickStates>
        {
            const float _attakTimeDuration = 0.5f;

            private float _attackTime;

            public BlobJoystickAttackState(BlobJoystick context) : base(context) { }

            public override void ReInit()
            {
                _attackTime = 0f;
            }

            public override void Enter()
            {
                if (_context.AttackEvent != null)
                    _context.AttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start));

                _context._attackButton.SetClicked(true);
                _context._attackControl.Show(_context._pressedPosition);
            }

            public override void Execute(float deltaTime)
            {
                // Continue is raised before the timer check, so the final frame still sends
                // Continue before Exit sends Cancel.
                if (_context.AttackEvent != null)
                    _context.AttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Continue));

                _attackTime += deltaTime;

                if (_attackTime > _attakTimeDuration)
                {
                    StateMachine.SwitchState(BlobJoystickStates.Idle);
                    return;
                }
            }

            public override void Exit()
            {
                if (_context.AttackEvent != null)
                    _context.AttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));

                _context._attackButton.SetClicked(false);
                _context._attackControl.Hide();
            }
        }

        private class BlobJoystickShowAbilitiesState : BaseState<BlobJoystick, BlobJoystickStates>
        {
            public BlobJoystickShowAbilitiesState(BlobJoystick context) : base(context) { }

            public override void ReInit()
            {

            }

            public override void Enter()
            {
                // The panel opens where the finger was when the hold threshold passed and stays
                // there while the finger is down; Exit hides it.
                _context._blobSkillsPanel.Show(_context._pressedPosition);
            }

            public override void Execute(float deltaTime)
            {
                if (!_context._isPointerPressed)
                    StateMachine.SwitchState(BlobJoystickStates.Idle);
            }

            public override void Exit()
            {
                _context._blobSkillsPanel.Hide();
            }
        }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// The callbacks only record the press; all gesture decisions are made by the states during
        /// Update.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            _isPointerPressed = true;
            _pressedPosition = eventData.position;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _isPointerPressed = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            _pressedPosition = eventData.position;
        }

        #endregion
    }
}
