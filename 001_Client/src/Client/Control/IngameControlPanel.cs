/*
 * Joins the move joystick, a full-screen tap joystick and the button panel into one set of
 * gameplay events: TapEvent, MoveEvent, AbilityButtonEvent and AttackButtonEvent. Both joysticks
 * report back through the explicit ITapJoystickHandler methods, each tagged with the id given in
 * Init. All of these methods except OnTap ignore any id other than the move joystick's. When
 * attack-with-move is on, tapping or long-pressing the move joystick without dragging also starts
 * an attack. OnAttackButtonEvent merges these joystick attacks with the real attack button, so the
 * outside world sees a single start and a single cancel. Init must run before any input arrives,
 * because it wires the controls and gestures.
 */
using System;
using Client.Battle;
using Client.Control.Gesture;
using UnityEngine;

namespace Client.Control
{
    public class IngameControlPanel : MonoBehaviour, ITapJoystickHandler
    {
        /// <summary>
        /// Ids handed to the two joysticks in SetupControls so that the shared handler methods can
        /// tell them apart.
        /// </summary>
        private const int MOVE_JOYSTICK_ID = -2;
        private const int TAP_CONTROL_ID = -4;

        [SerializeField, Header("Buttons")]
        private ButtonControlPanel _buttonPanel;
        
        [SerializeField, Header("Joystick")]
        private TapJoystick _moveControl;
        [SerializeField]
        private TapJoystick _fullScreenTapControl;
        [SerializeField]
        private GestureController _fullScreenController;
        [SerializeField]
        private GestureController _fixedSizeController;
        
        /// <summary>
        /// True only while UseExperimentalJoystick is on; it is set nowhere else.
        /// </summary>
        private bool _canAttackWithMove;
        /// <summary>
        /// True once the move joystick has been dragged during the current press. A drag turns that
        /// press from a possible attack into plain movement.
        /// </summary>
        private bool _isMoved;
        /// <summary>
        /// True while an attack started from the move joystick is in progress.
        /// </summary>
        private bool _isAttacked;        
        /// <summary>
        /// True while the real attack button is held.
        /// </summary>
        private bool _isBtnAttackPressed;
        
        [SerializeField]       
        private bool _useExperimentalJoystick;
        
        [SerializeField]
        private bool _useSlimeJoystick;

        /// <summary>
        /// Starting each event with an empty lambda lets the code invoke it without a null check.
        /// </summary>
        public event Action<Vector2> TapEvent = (a) => { };
        public event Action<Vector2, float> MoveEvent = (a, b) => { };
        public event Action<JoystickButtonEventArgs> AbilityButtonEvent = (a) => { };
        public event Action<DefaultAttackButtonEventArgs> AttackButtonEvent = (a) => { };
        
        void ITapJoystickHandler.OnTap(int id, Vector2 screenPos)
        {
            TapEvent(screenPos);

            // A quick tap gives an attack that starts and ends at once. If the attack button is
            // held at the same moment, the Cancel is held back by OnAttackButtonEvent.
            if (id == MOVE_JOYSTICK_ID && _canAttackWithMove && _buttonPanel.ActiveButton == JoystickButtonType.NONE)
            {
                _isAttacked = true;
                OnAttackButtonEvent(
                    new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start), true);

                _isAttacked = false;
                OnAttackButtonEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel), true);
            }
        }

        void ITapJoystickHandler.OnPress(int id)
        {
            if (id != MOVE_JOYSTICK_ID)
            {
                return;
            }

            // A new press begins with no movement and no attack.
            _isMoved = false;
            _isAttacked = false;
        }

        void ITapJoystickHandler.OnLongPress(int id)
        {
            if (id != MOVE_JOYSTICK_ID)
            {
                return;
            }
            
            // A long press starts an attack only if the finger has not dragged yet and no ability
            // button is active.
            if (_canAttackWithMove && !_isMoved && _buttonPanel.ActiveButton == JoystickButtonType.NONE)
            {   
                _isAttacked = true;
                OnAttackButtonEvent(
                    new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start), true);
            }
        }

        void ITapJoystickHandler.OnMove(int id, float power, Vector2 direction, bool cancelZone)
        {
            if (id != MOVE_JOYSTICK_ID)
            {
                return;
            }

            // The first drag after a long-press attack cancels it, before the move itself is sent.
            if (_canAttackWithMove && !_isMoved && _isAttacked)
            {
                _isAttacked = false;
                OnAttackButtonEvent(
                    new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel), true);
            }
            
            // The joystick's power is not passed on, because MoveEvent always gets 1 as its second
            // argument.
            MoveEvent(direction, 1);
            _isMoved = true;
        }

        void ITapJoystickHandler.OnCancel(int id)
        {
            if (id != MOVE_JOYSTICK_ID)
            {
                return;
            }
            
            // Cancel and release close a pending long-press attack in the same way, and both clear
            // the moved flag for the next press.
            if (_canAttackWithMove && !_isMoved && _isAttacked)
            {
                _isAttacked = false;
                OnAttackButtonEvent(
                    new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel), true);
            }

            _isMoved = false;
            
        }

        void ITapJoystickHandler.OnRelease(int id, float power, Vector2 direction)
        {
            if (id != MOVE_JOYSTICK_ID)
            {
                return;
            }
            
            if (_canAttackWithMove && !_isMoved && _isAttacked)
            {
                _isAttacked = false;
                OnAttackButtonEvent(
                    new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel), true);
            }

            _isMoved = false;
        }

        public ButtonControlPanel ButtonPanel => _buttonPanel;

        public bool UseExperimentalJoystick
        {
            get { return _useExperimentalJoystick; }
            // Only an actual change does anything. Turning it on moves the joystick to the
            // full-screen controller with a free anchor and allows attack-with-move. Turning it
            // off puts the joystick back on the fixed-size controller with a fixed anchor, and
            // keeps the full-screen controller enabled.
            set
            {
                if (_useExperimentalJoystick != value)
                {
                    _useExperimentalJoystick = value;
                    _canAttackWithMove = value;
                    
                    if (_useExperimentalJoystick)
                    {
                        _moveControl.GestureController = _fullScreenController;
                        _moveControl.JoystickFreeAnchor = true;
                    }
                    else
                    {
                        _moveControl.GestureController = _fixedSizeController;
                        _moveControl.JoystickFreeAnchor = false;
                        _fullScreenController.enabled = true;
                    }
                }
            }
        }

        public bool UseSlimeJoystick
        {
            get
            {
                return _useSlimeJoystick;
            }
            set
            {
                // The backing field and the joystick are set on every assignment, even when the
                // value does not change.
                _useSlimeJoystick = value;
                _moveControl.UseSlimeJoystick = value;
            }
        }

        /// <summary>
        /// SetupControls subscribes to the button panel each time it runs, so calling Init twice
        /// would deliver each button event twice.
        /// </summary>
        public void Init()
        {
            SetupControls();
            
            _isMoved = false;
            _isAttacked = false;          
            _isBtnAttackPressed = false;
        }

        /// <summary>
        /// Differs from RefreshControls only in asking the joystick to reset rather than refresh.
        /// </summary>
        public void ResetControls()
        {
            _moveControl.ResetJoystick();
            _buttonPanel.ResetPanel();
            
            _isMoved = false;
            _isAttacked = false;
            _isBtnAttackPressed = false;
        }

        public void RefreshControls()
        {
            _isMoved = false;
            _isAttacked = false;
            _isBtnAttackPressed = false;

            _moveControl.RefreshJoystick();
            _buttonPanel.ResetPanel();
        }

        public void ApplyJoystickState(JoystickState state)
        {
            _moveControl.AddState(state);
        }

        public void RemoveJoystickState(JoystickState state)
        {
            _moveControl.RemoveState(state);
        }

        private void SetupControls()
        {
            _buttonPanel.Init();
            _buttonPanel.AbilityButtonEvent += OnAbilityButtonEvent;
            // Button presses go through with local false, so they can set and clear
            // _isBtnAttackPressed, while joystick attacks cannot.
            _buttonPanel.AttackButtonEvent += (arg) => OnAttackButtonEvent(arg, false);
            
            _moveControl.Init(this, MOVE_JOYSTICK_ID);
            _useSlimeJoystick = _moveControl.UseSlimeJoystick;
            
            _fullScreenTapControl.Init(this, TAP_CONTROL_ID);
            
            // A tap must be lifted within 0.2 seconds on the fixed-size area, with up to 2
            // touches.
            Gesture.Gesture c1 = new TapGesture(_fullScreenTapControl, 0.2f);
            c1.MaxTouchCount = 2;
            _fixedSizeController.AddGesture(c1);
            
            // Tap gestures for the full-screen tap joystick also accept up to 2 touches. Its Meta
            // and LongPress gestures are removed, so it gets taps only.
            var fsGestures = _fullScreenController.GetGesturesForHandler(_fullScreenTapControl, GestureType.Tap);
            int fsLength = 0;
            
            if (fsGestures != null)
            {
                fsLength = fsGestures.Length;
                
                for (int i = 0; i < fsLength; i++)
                {
                    fsGestures[i].MaxTouchCount = 2;
                }
            }
            
            _fullScreenController.RemoveGesturesForHandler(_fullScreenTapControl, GestureType.Meta);
            _fullScreenController.RemoveGesturesForHandler(_fullScreenTapControl, GestureType.LongPress);
        }

        private void OnAbilityButtonEvent(JoystickButtonEventArgs arg)
        {
            // A finished or cancelled ability press unlocks the panel. Any other ability event
            // locks every button except the active one.
            if (arg.Event == JoystickButtonEventArgs.EventType.LongTap
                || arg.Event == JoystickButtonEventArgs.EventType.ShortTap
                || arg.Event == JoystickButtonEventArgs.EventType.CancelPressed)
            {
                _buttonPanel.UnlockButtons();
            }
            else
            {
                _buttonPanel.LockButtons(_buttonPanel.ActiveButton);
            }
            
            AbilityButtonEvent(arg);
        }

        /// <summary>
        /// Merges the two attack sources. Start goes out if either the joystick or the button is
        /// attacking, and locks the panel to ATTACK. Cancel goes out only when neither is
        /// attacking, and then unlocks the panel. For example, with the button held, a joystick tap
        /// sends Start again, but its Cancel is held back until the button is released.
        /// </summary>
        private void OnAttackButtonEvent(DefaultAttackButtonEventArgs arg, bool local = false)
        {
            if (arg.State ==  DefaultAttackButtonEventArgs.AttackButtonState.Cancel)
            {
                if (!local && _isBtnAttackPressed)
                {
                    _isBtnAttackPressed = false;
                }
                
                if (!_isAttacked && !_isBtnAttackPressed)
                {
                    _buttonPanel.UnlockButtons();
                    AttackButtonEvent(arg);
                }
            }
            else
            {
                if (!local && !_isBtnAttackPressed)
                {
                    _isBtnAttackPressed = true;
                }
                if (_isAttacked || _isBtnAttackPressed)
                {
                    _buttonPanel.LockButtons(JoystickButtonType.ATTACK);
                    AttackButtonEvent(arg);
                }
            }
        }
    }
}
