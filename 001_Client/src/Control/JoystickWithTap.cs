/*
 * Turns pointer input on this panel into two independent controls: a movement stick driven by one
 * finger's pan, and a default attack driven by taps and holds. Unity pointer callbacks are passed
 * to a fixed pool of per-pointer gesture recognizers, which call back into the tap, hold and pan
 * handlers here; those handlers record which pointer owns move and which owns attack in two index
 * fields. Each Update runs the move state machine, which reads the recorded touch positions to set
 * MovePower and MoveDirection and drive the stick UI, then updates the recognizers, repeats the
 * attack while a hold lasts, and restores normal dead zones once attacks stop. Init must run
 * before Update or any pointer callback, because it creates the recognizers and the state machine.
 * Button calls are forwarded to the buttons panel.
 */
namespace Control {
    using Client;
    using Client.Battle;
    using Client.Control;
    using DG.Tweening;
    using UnityEngine.UI;
    using Geom2d;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using System;
    using System.Collections.Generic;

    public class JoystickWithTap : MonoBehaviour, ISingleFingerGestureRecognizerHandler, IJoystick, IJoystickButtonsPanelEventHandler, IPointerDownHandler, IDragHandler, IPointerUpHandler {

        #region Joystick properties
        /// <summary>
        /// Init creates one recognizer per index 0..3 and gives it that index as PointerID, so a
        /// recognizer's PointerID always equals its position in gestureRecognizers, which
        /// expandDeadZone relies on.
        /// </summary>
        public const int MAX_FINGERS = 4;

        /// <summary>
        /// Passed to every recognizer as MaxTapTime in Init.
        /// </summary>
        public const float BLOBJOY_TAP_TIME = 0.1f;

        /// <summary>
        /// Normal dead zone given to every recognizer; setDeadZonesToNormal restores this value.
        /// </summary>
        public const float BLOBJOY_DEADZONE_RANGE = 32;

        /// <summary>
        /// Doubled dead zone (64) put on a recognizer while it attacks, so small finger drift
        /// during a tap or hold series is less likely to start a pan.
        /// </summary>
        public const float BLOBJOY_DEADZONE_ATTACKING_RANGE = BLOBJOY_DEADZONE_RANGE * 2;

        /// <summary>
        /// Seconds, compared against Time.time in Update: once no attack has happened for longer
        /// than this, every recognizer gets the normal dead zone back.
        /// </summary>
        public const float BLOBJOY_ATTACK_SERIES_MAX_DELAY = 0.5f;

        public const bool BLOBJOY_IGNORE_DEADZONE_ON_ATTACK = false;

        /// <summary>
        /// When true, a pan starts a move only if its start position lies inside MoveJoystickArea;
        /// with the flag on and a null area, no pan can start a move.
        /// </summary>
        public bool LimitMoveJoystickArea;
        public RectTransform MoveJoystickArea;
        /// <summary>
        /// IdleState leaves only when the current move touch is inside this rect.
        /// </summary>
        [SerializeField]
        private RectTransform _workArea;
        [SerializeField]
        private MobaUI.JoystickUIWithGuide _joystickUi;

        private JoystickButtonsPanel joystickButtonsPanel;

        private Transform _cameraTransform;
        public bool CanAttack = true;
        public bool ShowTouchIndicator = true;
        private Camera uiCamera;
        private List<SingleFingerGestureRecognizer> gestureRecognizers;
        private bool disableMoveJoystick = false;

        private FiniteStateMachine<MoveJoystickStates> moveStateMachine;

        /// <summary>
        /// True from the moment a pan acquires move until that pointer's pan ends; every moving
        /// state falls back to Idle when it turns false.
        /// </summary>
        private bool IsMoveTouchDown;
        /// <summary>
        /// Pointer ID that owns the move stick, or -1 when none does; at most one pointer owns it
        /// at a time.
        /// </summary>
        private int moveGestureRecognizerIndex = -1;
        /// <summary>
        /// Pointer ID that owns a held attack, or -1 when none does; tracked separately from the
        /// move owner.
        /// </summary>
        private int attackGestureRecognizerIndex = -1;
        /// <summary>
        /// Recognizer start position of the move pan; the stick offset is always current minus this
        /// value, and IdleState.Enter zeroes it.
        /// </summary>
        private Vector2 startMoveTouchPosition;
        private Vector2 currentMoveTouchPosition;
        /// <summary>
        /// Time.time of the latest attack; starts at 0 and is set to -1 after the dead-zone reset,
        /// so the check in Update only fires while an attack series is pending.
        /// </summary>
        private float lastAttackTime;

        /// <summary>
        /// Set by DisableJoystick; while true, RaiseAttackEvent drops every attack event.
        /// </summary>
        private bool isJoystickDisabled;

        /// <summary>
        /// Reused buffer that SetMoveDirection fills each call instead of allocating a new vector.
        /// </summary>
        private Vector3 newMoveDirection;
        #endregion Joystick properties

        #region Events & event raisers declaration

        public event Action<DefaultAttackButtonEventArgs> AttackEvent;
        public event Action<JoystickButtonEventArgs> JoystickButtonEvent;
        /// <summary>
        /// Raised for every tap and every hold start, even when CanAttack is false or another
        /// pointer already owns the attack.
        /// </summary>
        public event Action<Vector2> ScreenTapEvent;
        /// <summary>
        /// Arguments are (MovePower, MoveDirection), raised from SetMoveDirection.
        /// </summary>
        public event Action<float, float> MoveEvent;

        #endregion Events & event raisers declaration

        #region Default attack implementation

        void ISingleFingerGestureRecognizerHandler.OnTap(SingleFingerGestureRecognizer recognizer, Vector2 pos) {
            trySingleAttack(recognizer.PointerID, pos);
        }

        void ISingleFingerGestureRecognizerHandler.OnHoldBegan(SingleFingerGestureRecognizer recognizer, Vector2 pos) {
            tryAcquireAttack(recognizer.PointerID, pos);
        }

        /// <summary>
        /// Repeats during a hold are sent from Update through attackIfHold, not from here.
        /// </summary>
        void ISingleFingerGestureRecognizerHandler.OnHoldUpdate(SingleFingerGestureRecognizer recognizer, Vector2 pos) { }

        void ISingleFingerGestureRecognizerHandler.OnHoldEnded(SingleFingerGestureRecognizer recognizer, Vector2 pos) {
            tryReleaseAttack(recognizer.PointerID, pos);
        }
        #endregion Default attack implementation

        #region Move implementation

        void ISingleFingerGestureRecognizerHandler.OnPanBegan(SingleFingerGestureRecognizer recognizer, Vector2 pos) {
            // Because && binds tighter than ||, this reads as "not limited, or area set and
            // containing the start point"; the test uses the pan's start position, not its current
            // one.
            if (!LimitMoveJoystickArea || MoveJoystickArea != null && RectTransformUtility.RectangleContainsScreenPoint(MoveJoystickArea, recognizer.StartPosition, uiCamera)) {
                tryAcquireMove(recognizer.PointerID, recognizer.StartPosition, pos);
            }
        }

        void ISingleFingerGestureRecognizerHandler.OnPanUpdate(SingleFingerGestureRecognizer recognizer, Vector2 pos) {
            tryUpdateMove(recognizer.PointerID, pos);
        }

        void ISingleFingerGestureRecognizerHandler.OnPanEnded(SingleFingerGestureRecognizer recognizer, Vector2 pos) {
            tryReleaseMove(recognizer.PointerID, pos);
        }
        #endregion Move implementation

        #region General joystick properties
        /// <summary>
        /// Angle in radians from Atan2 of the camera-rotated direction on the world XZ plane, in
        /// the range -π to π.
        /// </summary>
        public float MoveDirection { get; private set; }
        /// <summary>
        /// Only ever 0 or 1: MoveState sets 1 on entry and while the offset is non-zero, and 0 on
        /// exit.
        /// </summary>
        public float MovePower { get; private set; }
        #endregion General joystick properties

        #region Unity callbacks

        /// <summary>
        /// Must run before the first Update: Update, OnDisable and the pointer callbacks all use
        /// the recognizer list and the state machine created here.
        /// </summary>
        public void Init(JoystickButtonsPanel buttonPanel, Camera mainCamera, Camera uiCamera) {

            #region Setting up gesture recognizer

            gestureRecognizers = new List<SingleFingerGestureRecognizer>(MAX_FINGERS);

            for (int i = 0; i < MAX_FINGERS; i++) {
                var gesture = new SingleFingerGestureRecognizer();
                gesture.PointerID = i;
                // Holding and panning are not exclusive, so a hold that later drags past the dead
                // zone fires both hold and pan callbacks; tryAcquireMove resolves that case.
                gesture.IgnorePanOnHold = false;
                gesture.MaxTapTime = BLOBJOY_TAP_TIME;
                gesture.DeadZoneRange = BLOBJOY_DEADZONE_RANGE;
                gesture.Handler = this;
                gestureRecognizers.Add(gesture);
            }
            #endregion

            _cameraTransform = mainCamera.transform;
            this.uiCamera = uiCamera;

            // 160 is the nub's maximum offset passed to the joystick UI.
            _joystickUi.Init(160);

            moveStateMachine = new FiniteStateMachine<MoveJoystickStates>();

            moveStateMachine.AddState(MoveJoystickStates.Move, new MoveState(this));
            moveStateMachine.AddState(MoveJoystickStates.MoveInCenter, new MoveInCenterState(this));
            moveStateMachine.AddState(MoveJoystickStates.StayInCenter, new StayInCenterState(this));
            moveStateMachine.AddState(MoveJoystickStates.Disable, new DisableState(this));
            moveStateMachine.AddState(MoveJoystickStates.Idle, new IdleState(this));
            moveStateMachine.SetStartState(MoveJoystickStates.Idle);

            joystickButtonsPanel = buttonPanel;
        }

        /// <summary>
        /// The state machine runs first, on touch positions recorded by the previous frame's
        /// pointer callbacks; recognizers then update, which may fire tap or hold callbacks that
        /// change ownership before attackIfHold runs.
        /// </summary>
        private void Update() {
            moveStateMachine.Execute(Time.deltaTime);
            for (int i = 0, count = gestureRecognizers.Count; i < count; i++) {
                gestureRecognizers[i].Update();
            }

            attackIfHold();

            // Example: last attack at Time.time 10.0; at 10.6 the gap is 0.6 > 0.5, so dead zones
            // are reset and lastAttackTime becomes -1. During a hold attackIfHold refreshes
            // lastAttackTime every frame, so the reset waits until 0.5 s after the hold ends.
            if (lastAttackTime > 0 && Time.time - lastAttackTime > BLOBJOY_ATTACK_SERIES_MAX_DELAY) {
                setDeadZonesToNormal();
                lastAttackTime = -1;
            }
        }


        /// <summary>
        /// Puts every recognizer back to idle so a gesture in progress does not carry over when the
        /// component is re-enabled; the null check covers a component disabled before Init ran.
        /// </summary>
        void OnDisable() {
            if (gestureRecognizers != null) {
                for (int i = 0, count = gestureRecognizers.Count; i < count; i++) {
                    gestureRecognizers[i].Idle();
                }
            }
        }
        #endregion Unity callbacks

        #region Public functions
        public float CommandButtonDirection(JoystickButtonType button) {
            return joystickButtonsPanel.getCommandButtonDirection(button);
        }

        /// <summary>
        /// This method and the two after it log and return when Init has not set the panel; the
        /// other panel forwarders have no such guard.
        /// </summary>
        public void SetButtonCooldown(JoystickButtonType button, float readinness, float cooldownTime) {
            if (joystickButtonsPanel == null) {
                Log.e("Joystick.setCoolDownButton: _joystickButtonsPanel is null");
                return;
            }
            joystickButtonsPanel.setCoolDownButton(button, readinness, cooldownTime);
        }

        public void DisableAbilityButton(JoystickButtonType button, string message) {
            if (joystickButtonsPanel == null) {
                Log.e("Joystick.disableAbilityButton: _joystickButtonsPanel is null");
                return;
            }
            joystickButtonsPanel.disableAbilityButton(button, message);
        }

        public void EnableAbilityButton(JoystickButtonType button) {
            if (joystickButtonsPanel == null) {
                Log.e("Joystick.enableAbilityButton: _joystickButtonsPanel is null");
                return;
            }
            joystickButtonsPanel.enableAbilityButton(button);
        }

        /// <summary>
        /// Disabling parks the stick in DisableState, which overrides none of Enter, Execute or
        /// Exit, and also blocks attack events through isJoystickDisabled; enabling returns the
        /// stick to Idle.
        /// </summary>
        public void DisableJoystick(bool isDisable) {
            // This relies on ATTACK through SPECIAL being contiguous in the enum. Every button
            // in that range gets CancelPressed, whether the joystick is being enabled or disabled.
            for (var btn = JoystickButtonType.ATTACK; btn <= JoystickButtonType.SPECIAL; btn++) {
                RaiseButtonEvent(JoystickButtonEventArgs.EventType.CancelPressed, btn, 0, Vector.Zero);
            }
            if (isDisable) {
                moveStateMachine.SwitchState(MoveJoystickStates.Disable);
            } else {
                moveStateMachine.SwitchState(MoveJoystickStates.Idle);
            }
            isJoystickDisabled = isDisable;
            joystickButtonsPanel.DisableAllButtons(isDisable);
        }

        public void CantCast(JoystickButtonType buttonType) {
            joystickButtonsPanel.SetButtonUnderStatus(buttonType);
        }


        public void ResetButtonUnderStatus(JoystickButtonType buttonType) {
            joystickButtonsPanel.ResetButtonUnderStatus(buttonType);
        }

        public void SetAfterCast(JoystickButtonType buttonType) {
            joystickButtonsPanel.SetAfterCast(buttonType);
        }

        public void SetEndBattle(JoystickButtonType buttonType) {
            joystickButtonsPanel.SetEndBattle(buttonType);
        }


        #endregion Public functions

        #region Public utilities

        /// <summary>
        /// Clears move ownership only: the attack owner and the current state are kept, and on the
        /// next Execute any moving state sees IsMoveTouchDown false and switches to Idle.
        /// </summary>
        public void Reset() {
            IsMoveTouchDown = false;
            currentMoveTouchPosition = Vector2.zero;
            moveGestureRecognizerIndex = -1;
        }

        #region Joystick raisers

        public void RaiseButtonEvent(JoystickButtonEventArgs.EventType typeOfEvent, JoystickButtonType joystickButtonType,
            float direction, Geom2d.Vector position) {
        }

        /// <summary>
        /// Events are dropped while the joystick is disabled, so Start, Continue and Cancel are all
        /// suppressed alike.
        /// </summary>
        public void RaiseAttackEvent(DefaultAttackButtonEventArgs arg) {
            if (AttackEvent != null && !isJoystickDisabled) {
                AttackEvent(arg);
            }
        }
        #endregion Joystick raisers
        #endregion Public utilities

        #region Private utilities

        /// <summary>
        /// Maps the screen-space stick vector onto the XZ plane (screen x to world x, screen y to
        /// world z) and turns it by the camera, so pushing up means the camera's forward. Example:
        /// camera facing +z with no yaw, input (0,1) gives (0,0,1) and Atan2(1,0) = π/2. MoveEvent
        /// carries the current MovePower, so callers set MovePower before calling this.
        /// </summary>
        private void SetMoveDirection(Vector2 moveDirection) {
            newMoveDirection.x = moveDirection.x;
            newMoveDirection.y = 0;
            newMoveDirection.z = moveDirection.y;

            newMoveDirection = _cameraTransform.TransformDirection(newMoveDirection);

            MoveDirection = Mathf.Atan2(newMoveDirection.z, newMoveDirection.x);

            if (MoveEvent != null) {
                MoveEvent(MovePower, MoveDirection);
            }
        }

        private Vector2 CalcPressedPositionWithScale() {
            var positionDiffRight = currentMoveTouchPosition.x -
                                    (_workArea.rect.width * _workArea.lossyScale.x - _joystickUi.RectTransformUnderlay.rect.width / 2 * _joystickUi.RectTransformUnderlay.lossyScale.x);
            if (positionDiffRight > 0) {
                currentMoveTouchPosition.x -= positionDiffRight;
            } else {
                var positionDiffLeft = currentMoveTouchPosition.x - _joystickUi.RectTransformUnderlay.rect.width / 2 * _joystickUi.RectTransformUnderlay.lossyScale.x;
                if (positionDiffLeft < 0) {
                    currentMoveTouchPosition.x -= positionDiffLeft;
                }
            }

            var positionDiffTop = currentMoveTouchPosition.y - (_workArea.rect.height * _workArea.lossyScale.y - _joystickUi.RectTransformUnderlay.rect.height / 2 * _joystickUi.RectTransformUnderlay.lossyScale.y);
            if (positionDiffTop > 0) {
                currentMoveTouchPosition.y -= positionDiffTop;
            } else {
                var positionDiffDown = currentMoveTouchPosition.y - _joystickUi.RectTransformUnderlay.rect.height / 2 * _joystickUi.RectTransformUnderlay.lossyScale.y;
                if (positionDiffDown < 0) {
                    currentMoveTouchPosition.y -= positionDiffDown;
                }
            }
            return currentMoveTouchPosition;
        }
        #endregion Private utilities

        #region Pointer callbacks
        /// <summary>
        /// Every recognizer receives every pointer event; which events each one acts on is decided
        /// inside the recognizer.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) {
            if (ShowTouchIndicator) {
                showTouchIndicator(eventData.position);
            }

            for (int i = 0, count = gestureRecognizers.Count; i < count; i++) {
                gestureRecognizers[i].OnPointerDown(eventData);
            }
        }

        public void OnPointerUp(PointerEventData eventData) {
            for (int i = 0, count = gestureRecognizers.Count; i < count; i++) {
                gestureRecognizers[i].OnPointerUp(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData) {
            for (int i = 0, count = gestureRecognizers.Count; i < count; i++) {
                gestureRecognizers[i].OnDrag(eventData);
            }
        }
        #endregion Pointer callbacks

        #region Move logic
        /// <summary>
        /// A second pan while another pointer owns move is ignored. If this pointer already holds
        /// the attack (a hold that then dragged past its dead zone), the attack is cancelled first,
        /// so one finger never both moves and attacks.
        /// </summary>
        private void tryAcquireMove(int pointerID, Vector2 startPos, Vector2 pos) {
            if (moveGestureRecognizerIndex == -1) {
                if (attackGestureRecognizerIndex == pointerID) {
                    tryReleaseAttack(pointerID, pos);
                }
                moveGestureRecognizerIndex = pointerID;
                IsMoveTouchDown = true;
                currentMoveTouchPosition = pos;
                startMoveTouchPosition = startPos;
            }
        }

        private void tryUpdateMove(int pointerID, Vector2 pos) {
            if (moveGestureRecognizerIndex == pointerID) {
                currentMoveTouchPosition = pos;
            }
        }

        /// <summary>
        /// currentMoveTouchPosition keeps the final position; the moving states switch to Idle on
        /// their next Execute.
        /// </summary>
        private void tryReleaseMove(int pointerID, Vector2 pos) {
            if (moveGestureRecognizerIndex == pointerID) {
                IsMoveTouchDown = false;
                currentMoveTouchPosition = pos;
                moveGestureRecognizerIndex = -1;
            }
        }
        #endregion Move logic
        #region Attack logic
        /// <summary>
        /// Only the first holding pointer takes the attack; later holds still raise ScreenTapEvent
        /// but start nothing.
        /// </summary>
        private void tryAcquireAttack(int pointerID, Vector2 pos) {
            if (ScreenTapEvent != null) {
                ScreenTapEvent(pos);
            }
            if (CanAttack && attackGestureRecognizerIndex == -1) {
                attackGestureRecognizerIndex = pointerID;
                RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start));
                expandDeadZone(pointerID);
                lastAttackTime = Time.time;
            }
        }

        private void tryReleaseAttack(int pointerID, Vector2 pos) {
            if (attackGestureRecognizerIndex == pointerID) {
                attackGestureRecognizerIndex = -1;
                RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));
            }
        }

        /// <summary>
        /// A tap sends Start and Cancel back to back as one attack. It is allowed when no hold owns
        /// the attack, or when the owner is this same pointer, and it leaves the hold's ownership
        /// unchanged.
        /// </summary>
        private void trySingleAttack(int pointerID, Vector2 pos) {
            if (ScreenTapEvent != null) {
                ScreenTapEvent(pos);
            }
            if (CanAttack && (attackGestureRecognizerIndex == -1 || attackGestureRecognizerIndex == pointerID)) {
                RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Start));
                RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Cancel));
                expandDeadZone(pointerID);
                lastAttackTime = Time.time;
            }
        }

        /// <summary>
        /// Called every frame: while a hold owns the attack, it sends Continue and keeps that
        /// pointer's dead zone expanded and the series timer fresh.
        /// </summary>
        private void attackIfHold() {
            if (attackGestureRecognizerIndex != -1) {
                RaiseAttackEvent(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Continue));
                expandDeadZone(attackGestureRecognizerIndex);
                lastAttackTime = Time.time;
            }
        }

        /// <summary>
        /// Indexes by pointer ID, which is in range because each recognizer's PointerID equals its
        /// list index.
        /// </summary>
        private void expandDeadZone(int pointerID) {
            gestureRecognizers[pointerID].DeadZoneRange = BLOBJOY_DEADZONE_ATTACKING_RANGE;
        }

        /// <summary>
        /// Resets every recognizer, not only the one that attacked.
        /// </summary>
        private void setDeadZonesToNormal() {
            for (int i = 0, count = gestureRecognizers.Count; i < count; i++) {
                gestureRecognizers[i].DeadZoneRange = BLOBJOY_DEADZONE_RANGE;
            }
        }
        #endregion Attack logic

        #region Move states
        /// <summary>
        /// Active stick state: Enter shows the guide at full opacity and sets full power, Execute
        /// pushes the offset from the start point as direction and UI offset, and Exit sends zero
        /// power and a zero direction.
        /// </summary>
        private class MoveState : BaseState<JoystickWithTap, MoveJoystickStates> {
            public MoveState(JoystickWithTap context) : base(context) {
            }

            public override void Enter() {
                _context._joystickUi.SetJoystickScale(1);
                _context._joystickUi.SetJoystickTransparency(255f);
                _context._joystickUi.SetGuideActive(true);

                _context.MovePower = 1f;
            }

            public override void Execute(float deltaTime) {
                if (!_context.IsMoveTouchDown) {
                    StateMachine.SwitchState(MoveJoystickStates.Idle);
                    return;
                }

                // Example: start (100,100), current (130,140) gives diff (30,40), magnitude 50,
                // normalized (0.6,0.8) and MovePower 1.
                var diff = _context.currentMoveTouchPosition - _context.startMoveTouchPosition;

                if (diff.magnitude < 0f) {
                    StateMachine.SwitchState(MoveJoystickStates.MoveInCenter);
                    return;
                }

                _context.MovePower = diff == Vector2.zero ? 0f : 1f;
                _context.SetMoveDirection(diff.normalized);
                _context._joystickUi.SetTouchOffset(diff);
            }

            /// <summary>
            /// SetMoveDirection with a zero vector gives Atan2(0,0) = 0, so listeners receive
            /// MoveEvent(0, 0).
            /// </summary>
            public override void Exit() {
                _context.MovePower = 0;
                _context.SetMoveDirection(Vector2.zero);
                _context._joystickUi.SetGuideActive(false);
            }
        }
        /// <summary>
        /// Reuses MoveState's Enter and Exit and replaces Execute: any non-zero offset goes back to
        /// Move, and after 2 seconds of accumulated frame time at zero offset it moves to
        /// StayInCenter. ReInit clears the timer, so the count restarts whenever the state machine
        /// calls it.
        /// </summary>
        private class MoveInCenterState : MoveState {
            private float _duration;

            public MoveInCenterState(JoystickWithTap context) : base(context) {
            }

            public override void ReInit() {
                _duration = 0;
                base.ReInit();
            }

            public override void Execute(float deltaTime) {
                if (!_context.IsMoveTouchDown) {
                    StateMachine.SwitchState(MoveJoystickStates.Idle);
                    return;
                }

                var diff = _context.currentMoveTouchPosition - _context.startMoveTouchPosition;

                if (diff.magnitude > 0) {
                    StateMachine.SwitchState(MoveJoystickStates.Move);
                    return;
                }
                _context.SetMoveDirection(diff.normalized);
                _context._joystickUi.SetTouchOffset(diff);

                _duration += deltaTime;
                if (_duration >= 2) {
                    StateMachine.SwitchState(MoveJoystickStates.StayInCenter);
                    return;
                }
            }
        }

        /// <summary>
        /// Entered from Idle when a move touch begins inside the work area: the stick is shown
        /// without the guide, and any non-zero offset, even one pixel, switches to Move. Only
        /// MoveState's Enter and Exit change MovePower, so this state sets no power of its own.
        /// </summary>
        private class StayInCenterState : BaseState<JoystickWithTap, MoveJoystickStates> {
            public StayInCenterState(JoystickWithTap context) : base(context) {
            }

            public override void Enter() {
                _context._joystickUi.SetJoystickScale(1);
                _context._joystickUi.SetJoystickTransparency(255f);
                _context._joystickUi.SetGuideActive(false);
            }

            public override void Execute(float deltaTime) {
                // Direction and UI are pushed before the release check, so the last frame's offset
                // still reaches listeners.
                var diff = _context.currentMoveTouchPosition - _context.startMoveTouchPosition;
                _context.SetMoveDirection(diff.normalized);
                _context._joystickUi.SetTouchOffset(diff);

                if (!_context.IsMoveTouchDown) {
                    StateMachine.SwitchState(MoveJoystickStates.Idle);
                    return;
                }

                if (diff.magnitude > 0f) {
                    StateMachine.SwitchState(MoveJoystickStates.Move);
                    return;
                }
            }
        }

        private class DisableState : BaseState<JoystickWithTap, MoveJoystickStates> {
            public DisableState(JoystickWithTap context) : base(context) {
            }
        }

        /// <summary>
        /// Resting state: Enter returns the stick to its home position at low opacity and clears
        /// the start point, Execute waits for a move touch inside the work area, and Exit places
        /// the stick where the touch started.
        /// </summary>
        private class IdleState : BaseState<JoystickWithTap, MoveJoystickStates> {
            public IdleState(JoystickWithTap context) : base(context) {
            }

            public override void Enter() {
                _context._joystickUi.ResetJoystickPosition();
                _context._joystickUi.SetJoystickScale(1);
                _context._joystickUi.SetJoystickTransparency(0.2f);
                _context.startMoveTouchPosition = Vector2.zero;
            }

            public override void Execute(float deltaTime) {
                // The check uses the current touch position, not the start position, so a pan that
                // begins outside the work area starts once it drags inside.
                if (_context.IsMoveTouchDown && RectTransformUtility.RectangleContainsScreenPoint(_context._workArea, _context.currentMoveTouchPosition, _context.uiCamera)) {
                    StateMachine.SwitchState(MoveJoystickStates.StayInCenter);
                    return;
                }
            }

            public override void Exit() {
                _context._joystickUi.SetJoystickScale(1);
                _context._joystickUi.SetJoystickTransparency(255f);
                // tryAcquireMove sets startMoveTouchPosition in the same call that sets
                // IsMoveTouchDown, so this reads the real start, not the zero written by Enter.
                _context._joystickUi.SetJoystickPosition(_context.uiCamera.ScreenToWorldPoint(new Vector3(_context.startMoveTouchPosition.x, _context.startMoveTouchPosition.y, 0)));
            }
        }
        private enum MoveJoystickStates {
            Move,
            StayInCenter,
            MoveInCenter,
            Idle,
            Disable
        }
        #endregion Move states

        #region Touch Indicator

        /// <summary>
        /// Spawns a pooled image under this panel at the touch point; it grows from scale 0 to 2
        /// while fading to alpha 0, both over 0.3 s with OutQuad easing, and goes back to the pool
        /// when the scale tween completes.
        /// </summary>
        private void showTouchIndicator(Vector2 pos) {
            var touchIndicator = GameObjectsPool.InstanceForScene(gameObject.scene).SpawnAndReturnComponent<Image>(Constants.TouchIndicatorPrefabPath);
            touchIndicator.transform.SetParent(transform, false);
            if (touchIndicator != null) {
                (touchIndicator.transform as RectTransform).position = uiCamera.ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0));

                touchIndicator.gameObject.SetActive(true);
                touchIndicator.transform.localScale = Vector3.zero;

                touchIndicator.color = Color.white;
                touchIndicator.transform.DOScale(2, .3f).SetEase(Ease.OutQuad).OnComplete(() => {
                    GameObjectsPool.SafeDespawn(touchIndicator.gameObject);
                });

                touchIndicator.DOFade(0, 0.3f).SetEase(Ease.OutQuad);
            }
        }


        #endregion Touch Indicator
    }
}
