/*
 * Drives one on-screen ability button in battle through a state machine that swaps its sprite,
 * icon scale and tint, cooldown text and radial fill. Init builds the machine, and Update runs the
 * current state's Execute every frame. Outside calls such as SetCoolDown, Disable, Enable,
 * SetCanCancel, AfterCast, Clear and EndBattle switch state only from the states each one lists,
 * so a call that does not fit the current state is ignored. The pointer handlers record the touch
 * position and whether the touch is held. The Pressed state reads that flag each frame and reports
 * either a change or a short tap to the joystick buttons mediator.
 */
using System;
using Client;
using Client.Battle;
using static Shared.Battle.Common;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace MobaUI
{
    /// <summary>
    /// The pointer interfaces let the EventSystem deliver touches straight to the button. Pointer
    /// events and the public state calls read _fsm, which only Init creates.
    /// </summary>
    public class AbilityButton : MonoBehaviour, IJoystickButton, IPointerDownHandler, IDragHandler, IDropHandler, IEndDragHandler, IPointerUpHandler
    {
        #region Fields

        [SerializeField]
        protected Image _icon;

        /// <summary>
        /// -1 can never equal a ushort icon id, so the first ChangeIcon call always loads.
        /// </summary>
        protected int _iconId = -1;
        /// <summary>
        /// Screen position of the latest pointer-down or drag event; the mini joystick subclass
        /// measures its offset from this point.
        /// </summary>
        protected Vector2 _touchPosition;
        /// <summary>
        /// True from pointer down until pointer up, drop or drag end. Pressed states treat false as
        /// the release of the button.
        /// </summary>
        protected bool _isPointerDown;

        [SerializeField]
        protected Text _text;

        [SerializeField]
        protected AbilityButtonSpriteController _spriteController;

        [SerializeField]
        protected Image CoolDownRadialImage;

        [SerializeField]
        protected Image _silenceImage;

        /// <summary>
        /// Added to the icon's world position when leaving Idle and removed on entering Idle; Init
        /// also adds it once.
        /// </summary>
        [SerializeField]
        protected Vector3
            iconOffset = new Vector3 (12, -12, 0);

        protected GameObject _startClickFx;
        protected GameObject _endCooldownFx;

        /// <summary>
        /// Shown rounded up in the cooldown text and divided by _coolDownTime for the radial fill.
        /// SetCoolDown writes both values.
        /// </summary>
        protected float _coolDownReadinness;

        protected float _coolDownTime;
        /// <summary>
        /// Null until Init runs; Update skips the tick while it is null.
        /// </summary>
        protected FiniteStateMachine<AbilityButtonStates> _fsm;
        protected IJoystickButtonsMediator _buttonsMediator;

        #endregion

        #region Properties

        public int AbilityId { get; protected set; }

        /// <summary>
        /// Reloads only when the id differs from the last one. An id with no GUI resource path
        /// hides the icon but is still stored, so repeating that id does not retry the lookup.
        /// </summary>
        public void ChangeIcon(ushort iconId)
        {
            if (_iconId != iconId) {
                string res = ResourcesHelper.GetGuiResource(iconId);
                if (!String.IsNullOrEmpty(res)) {
                    var sprite = ResourceSystem.Instance.LoadAsset<Sprite> (res);
                    _icon.sprite = sprite;
                    _icon.gameObject.SetActive(true);
                }
                else
                {
                    _icon.gameObject.SetActive(false);
                }
                _iconId = iconId;
            }
        }

        #endregion

        #region Events

        public bool IsPressed { get; protected set; }
        public JoystickButtonType JoystickButtonType { get; protected set; }

        #endregion

        /// <summary>
        /// The base Init registers no state for PressedSelectTarget. The subclass does, and the
        /// public switches list it so they also cover that case.
        /// </summary>
        public enum AbilityButtonStates
        {
            Idle,
            Pressed,
            PressedSelectTarget,
            CoolDown,
            Disable,
            CanCancel,
            UnderStatus,
            BattleEnd
        }

        #region States

        /// <summary>
        /// Enter and Exit are paired. Exit shrinks the icon to 0.9 and shifts it by iconOffset, and
        /// Enter restores scale 1 and shifts it back, so each Idle visit cancels the previous exit.
        /// With the default offset (12, -12, 0), a non-idle icon sits 12 units along x and -12
        /// along y.
        /// </summary>
        protected class IdleButtonState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public IdleButtonState(AbilityButton context) : base(context) { }

            public override void Enter()
            {
                _context.IsPressed = false;
                _context._spriteController.SetSprite(AbilityButtonStates.Idle);
                _context._icon.gameObject.transform.localScale = Vector3.one * 1f;
                _context._icon.gameObject.transform.position -= _context.iconOffset;
            }

            public override void Exit()
            {
                base.Exit();
                _context._icon.gameObject.transform.localScale = Vector3.one * 0.9f;
                _context._icon.gameObject.transform.position += _context.iconOffset;
            }
        }

        protected class PressedButtonState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public PressedButtonState(AbilityButton context) : base(context) { }

            /// <summary>
            /// Tells the mediator this button is ready to use. The start FX plays only when
            /// IsPressed was false. CanCancel leaves IsPressed true, so returning here from
            /// CanCancel during the same press does not replay the FX.
            /// </summary>
            public override void Enter()
            {
                _context._spriteController.SetSprite(AbilityButtonStates.Pressed);
                _context._buttonsMediator.SetReadyToUseButton(_context);

                if (!_context.IsPressed) {
                    _context.PlayStartPressFX ();
                }

                _context.IsPressed = true;
            }

            /// <summary>
            /// While the pointer is held, this reports SetButtonChanged on every frame; once it is
            /// released, it reports a ShortTap. The state does not switch itself afterwards, so
            /// leaving Pressed depends on a call such as AfterCast, CancelUse or SetCoolDown.
            /// </summary>
            public override void Execute(float deltaTime)
            {
                if (!_context._isPointerDown)
                {
                    _context._buttonsMediator.ButtonUsed(_context, JoystickButtonEventArgs.EventType.ShortTap);
                }
                else
                {
                    _context._buttonsMediator.SetButtonChanged(_context);
                }
            }
            public override void Exit()
            {
                base.Exit();
            }
        }

        protected class CoolDownButtonState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public CoolDownButtonState(AbilityButton context) : base(context) { }

            /// <summary>
            /// Fades the icon to a third of its opacity and shows the countdown text and, when
            /// assigned, the radial image. Exit restores full alpha and hides both.
            /// </summary>
            public override void Enter()
            {
                _context.IsPressed = false;
                _context._spriteController.SetSprite(AbilityButtonStates.CoolDown);
                _context._text.gameObject.SetActive(true);
                _context._icon.color = new Color(_context._icon.color.r, _context._icon.color.g, _context._icon.color.b, 0.33f);

                if (_context.CoolDownRadialImage != null)
                {
                    _context.CoolDownRadialImage.gameObject.SetActive(true);
                }
            }

            /// <summary>
            /// Reads the fields every frame, so SetCoolDown calls made while already in CoolDown
            /// update the display without re-entering the state. Example: readiness 2.1 with time 7
            /// shows "3" and a fill of 0.3. A zero _coolDownTime makes the float division give
            /// Infinity or NaN rather than throw.
            /// </summary>
            public override void Execute(float deltaTime)
            {
                _context._text.text = Mathf.CeilToInt(_context._coolDownReadinness).ToString();

				if (_context.CoolDownRadialImage != null)
				{
					_context.CoolDownRadialImage.fillAmount = _context._coolDownReadinness / _context._coolDownTime;
				}
            }

            public override void Exit()
            {
                if (_context.CoolDownRadialImage != null)
                {
                    _context.CoolDownRadialImage.gameObject.SetActive(false);
                }
                _context._icon.color = new Color(_context._icon.color.r, _context._icon.color.g, _context._icon.color.b, 1f);
                _context._text.gameObject.SetActive(false);
                base.Exit();
            }
        }

        protected class DisableButtonState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public DisableButtonState(AbilityButton context) : base(context) { }

            /// <summary>
            /// Shows _text, which disable() fills before switching, so the message is visible on
            /// entry. After AfterCast the text is empty.
            /// </summary>
            public override void Enter()
            {
                _context.IsPressed = false;
                _context._spriteController.SetSprite(AbilityButtonStates.Disable);
                _context._text.gameObject.SetActive (true);
                _context._icon.color = new Color(_context._icon.color.r, _context._icon.color.g, _context._icon.color.b, 0.33f);
            }

            public override void Exit()
            {
                _context._spriteController.SetSprite(AbilityButtonStates.Idle);
                _context._text.gameObject.SetActive (false);
                _context._icon.color = new Color(_context._icon.color.r, _context._icon.color.g, _context._icon.color.b, 1f);
                base.Exit();
            }
        }

        protected class UnderStatusState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public UnderStatusState(AbilityButton context) : base(context) { }

            public override void Enter()
            {
                _context.IsPressed = false;
                _context._spriteController.SetSprite(AbilityButtonStates.UnderStatus);
                _context._silenceImage.gameObject.SetActive (true);
                // The icon takes the silence image's RGB at 0.30 alpha. Exit keeps that RGB and
                // restores full alpha.
                _context._icon.color = new Color(_context._silenceImage.color.r, _context._silenceImage.color.g, _context._silenceImage.color.b, 0.30f);
            }

            public override void Exit()
            {
                base.Exit();
                _context._silenceImage.gameObject.SetActive (false);
                _context._icon.color = new Color(_context._silenceImage.color.r, _context._silenceImage.color.g, _context._silenceImage.color.b, 1f);
            }
        }

        /// <summary>
        /// Only swaps the sprite. IsPressed keeps its value, which lets Pressed skip its start FX
        /// when the press resumes.
        /// </summary>
        protected class CanCancelButtonState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public CanCancelButtonState(AbilityButton context) : base(context) { }

            public override void Enter()
            {
                _context._spriteController.SetSprite(AbilityButtonStates.CanCancel);
            }
        }

        protected class AfterCastState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public AfterCastState(AbilityButton context) : base(context) { }
        }

        /// <summary>
        /// Has no behaviour of its own. No public method in this class lists BattleEnd as a source
        /// state, so once the button enters it, it stays there.
        /// </summary>
        protected class BattleEndState : BaseState<AbilityButton, AbilityButtonStates>
        {
            public BattleEndState(AbilityButton context) : base(context) { }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Stores the FX objects, mediator, button type and ability id, resets the sprite and hides
        /// the text. It then registers one state per handled enum value, starts in Idle, and
        /// finally adds the icon offset.
        /// </summary>
        public virtual void Init(IJoystickButtonsMediator controller, JoystickButtonType buttonType, Camera camera,
                                 Camera guiCamera, GameObject clickFx, GameObject coolDownFx, int abilityId)
        {
            _startClickFx = clickFx;
            _endCooldownFx = coolDownFx;
            JoystickButtonType = buttonType;
            _buttonsMediator = controller;
            AbilityId = abilityId;
            _spriteController.Init (AbilityButtonStates.Idle);
            _text.gameObject.SetActive (false);

            _fsm = new FiniteStateMachine<AbilityButtonStates>();
            _fsm.AddState(AbilityButtonStates.Idle, new IdleButtonState(this));
            _fsm.AddState(AbilityButtonStates.Pressed, new PressedButtonState(this));
            _fsm.AddState(AbilityButtonStates.CanCancel, new CanCancelButtonState(this));
            _fsm.AddState(AbilityButtonStates.CoolDown, new CoolDownButtonState(this));
            _fsm.AddState(AbilityButtonStates.Disable, new DisableButtonState(this));
            _fsm.AddState(AbilityButtonStates.UnderStatus, new UnderStatusState(this));
            _fsm.AddState(AbilityButtonStates.BattleEnd, new BattleEndState(this));
            _fsm.SetStartState(AbilityButtonStates.Idle);
            _icon.gameObject.transform.position += iconOffset;
        }

        /// <summary>
        /// Switches to Disable with the given message from any state except Disable and BattleEnd.
        /// While the button is already disabled, a new message is not written.
        /// </summary>
        public void Disable(string message)
        {
            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.Idle:
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CoolDown:
                case AbilityButtonStates.CanCancel:
                case AbilityButtonStates.UnderStatus:
                    disable(message);
                    break;
            }
        }

        /// <summary>
        /// The values are stored even when the state does not change, so a call made during
        /// CoolDown just refreshes the numbers. Disable, UnderStatus and BattleEnd keep their
        /// state.
        /// </summary>
        public void SetCoolDown(float readinness, float coolDownTime)
        {
            _coolDownReadinness = readinness;
            _coolDownTime = coolDownTime;

            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.Idle:
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CanCancel:
                    cooldown();
                    break;
            }
        }

        /// <summary>
        /// Every state except BattleEnd goes to CanCancel on true; false goes back to Pressed only
        /// from a press (Pressed, PressedSelectTarget, CanCancel), so an idle, cooling-down,
        /// disabled or stunned button stays as it is.
        /// </summary>
        public virtual void SetCanCancel(bool canCancel)
        {
            switch (_fsm.CurrentStateType) {
                case AbilityButtonStates.Idle:
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CoolDown:
                case AbilityButtonStates.Disable:
                case AbilityButtonStates.CanCancel:
                case AbilityButtonStates.UnderStatus:
                    if (canCancel) {
                        this.canCancel ();
                    } else if (_fsm.CurrentStateType == AbilityButtonStates.Pressed || _fsm.CurrentStateType == AbilityButtonStates.PressedSelectTarget
                               || _fsm.CurrentStateType == AbilityButtonStates.CanCancel) {
                        pressed ();
                    }
                    break;
            }
        }

        /// <summary>
        /// Called from OnPointerDown. A press during CoolDown, Disable, UnderStatus or BattleEnd is
        /// ignored.
        /// </summary>
        public virtual void SetPressed()
        {
            switch (_fsm.CurrentStateType) {
                case AbilityButtonStates.Idle:
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CanCancel:
                    pressed();
                    break;
            }
        }

        /// <summary>
        /// Drops a press or a cooldown back to Idle. Disable and UnderStatus are left for Enable,
        /// ResetUnderStatus or Clear.
        /// </summary>
        public virtual void CancelUse() {
            switch (_fsm.CurrentStateType) {
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CoolDown:
                case AbilityButtonStates.CanCancel:
                    idle ();
                    break;
            }
        }

        /// <summary>
        /// Leaving CoolDown plays the end-of-cooldown FX before going Idle; leaving Disable plays
        /// none.
        /// </summary>
        public void Enable()
        {
            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.CoolDown:
                    PlayEndCooldownFX ();
                    idle ();
                    break;
                case AbilityButtonStates.Disable:
                    idle();
                    break;
            }
        }

        /// <summary>
        /// Overrides every state except BattleEnd and UnderStatus itself, including Disable and
        /// CoolDown.
        /// </summary>
        public void SetUnderStatus()
        {
            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.Idle:
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CoolDown:
                case AbilityButtonStates.Disable:
                case AbilityButtonStates.CanCancel:
                    setUnderStatus();
                    break;
            }
        }

        public void ResetUnderStatus()
        {
            var currentState = _fsm.CurrentStateType;
            if (currentState != AbilityButtonStates.UnderStatus)
            {
                return;
            }
            idle();
        }

        /// <summary>
        /// A cast made from a press moves the button to Disable with empty text. Other states
        /// ignore the call.
        /// </summary>
        public void AfterCast()
        {
            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                    disable(string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Returns every state except Idle and BattleEnd to Idle.
        /// </summary>
        public void Clear()
        {
            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CoolDown:
                case AbilityButtonStates.Disable:
                case AbilityButtonStates.CanCancel:
                case AbilityButtonStates.UnderStatus:
                    idle();
                    break;
            }
        }

        /// <summary>
        /// Reachable from every state other than BattleEnd itself.
        /// </summary>
        public void EndBattle()
        {
            switch (_fsm.CurrentStateType)
            {
                case AbilityButtonStates.Idle:
                case AbilityButtonStates.Pressed:
                case AbilityButtonStates.PressedSelectTarget:
                case AbilityButtonStates.CoolDown:
                case AbilityButtonStates.Disable:
                case AbilityButtonStates.CanCancel:
                case AbilityButtonStates.UnderStatus:
                    endBattle();
                    break;
            }
        }

        #endregion

        #region States methods

        /// <summary>
        /// The message is written before the switch so that DisableButtonState.Enter already shows
        /// it.
        /// </summary>
        protected void disable(string message)
        {
            _text.text = message;
            _fsm.SwitchState(AbilityButtonStates.Disable, false);
        }

        protected void idle()
        {
            _fsm.SwitchState(AbilityButtonStates.Idle, false);
        }

        protected void canCancel()
        {
            _fsm.SwitchState(AbilityButtonStates.CanCancel, false);
        }

        protected void setUnderStatus()
        {
            _fsm.SwitchState(AbilityButtonStates.UnderStatus, false);
        }

        protected void pressed()
        {
            _fsm.SwitchState(AbilityButtonStates.Pressed, false);
        }

        private void cooldown()
        {
            _fsm.SwitchState(AbilityButtonStates.CoolDown, false);
        }

        private void endBattle()
        {
            _fsm.SwitchState(AbilityButtonStates.BattleEnd, false);
        }

        #endregion

        #region IJoystickButton

        // Override if needed
        public virtual float GetButtonDirection()
        {
            return 0;
        }

        // Override if needed
        public virtual Geom2d.Vector GetButtonPosition()
        {
            return Geom2d.Vector.Zero;
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Ticks the current state once per frame with the frame's delta time.
        /// </summary>
        protected virtual void Update()
        {
            if (_fsm != null) {
                _fsm.Execute (Time.deltaTime);
            }
        }

        // IPointerDownHandler
        public void OnPointerDown(PointerEventData eventData)
        {
			// The flag and position are set before SetPressed, so the state entered by that call
			// already sees a held pointer and the current touch point.
			_isPointerDown = true;
        	_touchPosition = eventData.position;
			SetPressed();
        }

        // IPointerUpHandler
        public void OnPointerUp(PointerEventData eventData)
        {
			// Marks the release; the Pressed state reports the tap on its next Execute.
			_isPointerDown = false;
        }

        // IDragHandler
        public void OnDrag(PointerEventData eventData)
        {
         	// Only the position follows the drag. The states pick up the new position when they
         	// next Execute.
         	_touchPosition = eventData.position;
        }

        //IDropHandler
        public void OnDrop(PointerEventData eventData)
        {
			// A drop also counts as a release, so a press that ends in a drag is still reported.
			_isPointerDown = false;
        }

        // IEndDragHandler
        public void OnEndDrag(PointerEventData eventData)
        {
			// The end of a drag clears the held flag as well.
			_isPointerDown = false;
        }

        #endregion

        #region Internal

        /// <summary>
        /// Switching an already active effect off first makes SetActive(true) run its enable logic
        /// again, which restarts the effect on quick repeated presses. A null FX is skipped.
        /// </summary>
        protected void PlayStartPressFX() {
            if (_startClickFx != null) {
                if (_startClickFx.activeSelf) {
                    _startClickFx.SetActive (false);
                }
                _startClickFx.SetActive (true);
            }
        }

        /// <summary>
        /// Uses the same restart for the end-of-cooldown effect, which Enable plays.
        /// </summary>
        protected void PlayEndCooldownFX() {
            if (_endCooldownFx != null) {
                if (_endCooldownFx.activeSelf) {
                    _endCooldownFx.SetActive (false);
                }
                _endCooldownFx.SetActive (true);
            }
        }

        #endregion
    }
}
