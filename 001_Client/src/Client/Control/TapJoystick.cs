/*
 * Turns touch gestures from a GestureController into press, tap, long-press, move, release and
 * cancel callbacks on an ITapJoystickHandler, and keeps the button, back, nub and guide images in
 * step with an internal state machine. Gesture callbacks store screen positions and request
 * internal states. ChangeInternalState maps each request through the external JoystickState flags,
 * pulls visuals from the config with fallbacks, places the nub and guide, and picks the next move
 * routine. Flags added with AddState silence the handler until RemoveState clears them all. Init
 * must run before any gestures are registered.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Client.Control.Gesture;
using Client.Control.Internal;

namespace Client.Control{
	[RequireComponent(typeof(GestureController))]
	public class TapJoystick : MonoBehaviour, IGestureHandler, ILongPressGestureHandler, IMetaGestureHandler, ITapGestureHandler {
		#region IGestureHandler implementation

		/// <summary>
		/// If reset is raised, the tap only ends the touch and clears the flag. Clearing
		/// _isTouchInProgress also makes a later OnTouchEnded for the same touch return early, so a
		/// tap does not also produce a release.
		/// </summary>
		void ITapGestureHandler.OnTap(Vector2 position, Camera activeCamera) {
			if (reset) {
				reset = false;
				_isTouchInProgress = false;
				return;
			}

			_isTouchInProgress = false;

			if (_canUpdateHandler) {
				_handler.OnTap(_id, position);
			}

			ChangeInternalState(InternalJoystickState.Idle);
		}

		/// <summary>
		/// Ignored once the touch has left the dead zone (Moved or CanCancel). Entering LongPresses
		/// swaps in longPressDeathZoneRadius, so the pull needed before moving starts can change
		/// after a long press.
		/// </summary>
		void ILongPressGestureHandler.OnLongPress(Vector2 position, Camera activeCamera) {
			if (reset) {
				return;
			}

			if (_internalState != InternalJoystickState.Moved && _internalState != InternalJoystickState.CanCancel) {
				ChangeInternalState(InternalJoystickState.LongPresses);
				if (_canUpdateHandler) {
					_handler.OnLongPress(_id);
				}
			}
		}

		void IMetaGestureHandler.OnTouchBegan(Vector2 position, Camera activeCamera) {
			if (reset) {
				return;
			}

			// Power and direction are cleared so a release before leaving the dead zone reports
			// zero power and a zero direction.
			_startPosition = position;
			_currentPosition = position;
			_joystickPower = 0f;
			_joystickDirection = Vector2.zero;
			_isTouchInProgress = true;

			// With a free anchor, the screen point is turned into local coordinates of the back
			// image, so Pressed places the nub and guide under the finger. Without it,
			// _joystickStartPosition stays where the JoystickFreeAnchor setter or the Disabled and
			// Locked states left it.
			if (_joystickFreeAnchor) {
				if (_startPosition == Vector2.zero) {
					_joystickStartPosition = _startPosition;
				}
				else {
					RectTransformUtility.ScreenPointToLocalPointInRectangle(_imgBack.rectTransform, _startPosition, activeCamera, out _joystickStartPosition);
				}
			}

			// When external flags are set, this ends in Disabled or Locked instead of Pressed, and
			// no cancel zone is reserved.
			ChangeInternalState(InternalJoystickState.Pressed);

			if (_canUpdateHandler) {
				_handler.OnPress(_id);
			}
		}

		void IMetaGestureHandler.OnTouchMoved(Vector2 position, Camera activeCamera) {
			if (reset) {
				return;
			}

			_currentPosition = position;
			// The first routine is UpdateDeathZoneMove, which swaps itself for UpdateMove once the
			// dead zone is left. Idle, Disabled and Locked put the dead-zone check back.
			_onTouchMovedUpdate(activeCamera);
		}

		void IMetaGestureHandler.OnTouchEnded(Vector2 position, Camera activeCamera) {
			if (reset) {
				reset = false;
				_isTouchInProgress = false;
				return;
			}

			// Guards against a second end callback for a touch already closed by OnTap or
			// OnTouchCanceled.
			if (!_isTouchInProgress) {
				return;
			}

			_isTouchInProgress = false;
			_currentPosition = position;

			// A finger lifted over the cancel zone reports a cancel instead of a release. A
			// release passes the last power and direction computed by UpdateMove.
			var canBeCanceledByPull = _internalState == InternalJoystickState.CanCancel;

			if (_canUpdateHandler) {
				if (canBeCanceledByPull) {
					_handler.OnCancel(_id);
				}
				else {
					_handler.OnRelease(_id, _joystickPower, _joystickDirection);
				}
			}

			ChangeInternalState(InternalJoystickState.Idle);
		}

		void IMetaGestureHandler.OnTouchCanceled(Vector2 position, Camera cam) {
			if (reset) {
				reset = false;
				_isTouchInProgress = false;
				return;
			}

			// Unlike OnTouchEnded, no _isTouchInProgress check is made, so the cancel is reported
			// whenever handler updates are allowed.
			_isTouchInProgress = false;
			_currentPosition = position;

			if (_canUpdateHandler) {
				_handler.OnCancel(_id);
			}

			ChangeInternalState(InternalJoystickState.Idle);
		}

		#endregion

		/// <summary>
		/// Every use is null-checked. The zone is reserved on Pressed, or when RemoveState resumes
		/// a held touch, and released on Idle, Disabled and Locked.
		/// </summary>
		[AssertNotNull, SerializeField] protected JoystickCancelZone _cancelZone;
		[HeaderAttribute("Main setup")] GestureController _gController;
		/// <summary>
		/// The getter fetches the sibling component on first use, enables it and registers gestures
		/// if Init has run. The setter unregisters this handler's gestures from the old controller
		/// and disables it, then falls back to the sibling component when given null.
		/// </summary>
		public GestureController GestureController{
			private get {
				if (_gController == null) {
					_gController = GetComponent<GestureController>();
					if (_gController != null) {
						_gController.enabled = true;
						if (_init) {
							AddGestures();
						}
					}
				}

				return _gController;
			}
			set {
				if (_gController != null) {
					_gController.RemoveGesturesForHandler(this);
					_gController.enabled = false;
				}

				_gController = value;
				if (_gController == null) {
					_gController = GetComponent<GestureController>();
				}

				if (_gController != null) {
					_gController.enabled = true;
					if (_init) {
						AddGestures();
					}
				}
			}
		}
		[SerializeField, AssertNotNull] protected JoystickConfig _config;
		[SerializeField] protected bool _useKeyboardMoving;
		[SerializeField] protected bool _useArrowMoving;
		[SerializeField] protected bool _useKeyboardTap;
		[SerializeField] protected KeyCode _keyboardTapCode = KeyCode.Space;

		[SerializeField, AssertNotNull, Header("Button")] protected Image _imgButton;
		[SerializeField, AssertNotNull] protected Image _imgIcon;
		/// <summary>
		/// Write-only. A null sprite is ignored, so the short Init overload keeps whatever icon the
		/// image already shows.
		/// </summary>
		public Sprite Icon{
			set {
				if (value != null && _imgIcon.sprite != value) {
					_imgIcon.sprite = value;
				}
			}
		}

		[SerializeField, AssertNotNull, Header("Joystick")] protected Image _imgBack;
		[SerializeField, AssertNotNull] protected Image _imgNub;
		[SerializeField, AssertNotNull] protected Image _imgGuide;
		/// <summary>
		/// ApplyConfig overwrites this with whether the config has any joystick states. While it is
		/// false, GetJoystickState returns only the default visual state.
		/// </summary>
		public bool UseJoystick{
			get {
				return _useJoystick;
			}
			set {
				_useJoystick = value;
			}
		}

		public bool UseSlimeJoystick{
			get {
				return _useSlimeJoystick;
			}
			set {
				_useSlimeJoystick = value;
			}
		}

		public bool JoystickFreeAnchor{
			get { return _joystickFreeAnchor; }
			// Clearing the free anchor recentres the start position, so the next press starts at
			// the middle of the back image.
			set {
				_joystickFreeAnchor = value;
				if (!_joystickFreeAnchor) {
					_joystickStartPosition = Vector2.zero;
				}
			}
		}

		[SerializeField, AssertNotNull, Header("Blocker")] protected Image _imgBlocker;

		/// <summary>
		/// _state holds bit flags. _canUpdateHandler is false while there is no handler or while
		/// any flag is set.
		/// </summary>
		protected int _id;
		protected JoystickState _state;
		protected InternalJoystickState _internalState;
		protected ITapJoystickHandler _handler;
		protected bool _init;
		protected bool _canUpdateHandler;
		protected bool _isTouchInProgress;

		bool _reset;
		/// <summary>
		/// The setter ignores true while the internal state is Idle, Disabled or Locked; RemoveState
		/// raises the flag directly for a touch held through a block or disable. The next OnTap,
		/// OnTouchEnded or OnTouchCanceled clears the flag, ends the touch and swallows that callback.
		/// </summary>
		protected bool reset{
			get {
				return _reset;
			}
			set {
				if (_internalState == InternalJoystickState.Idle ||
				    _internalState == InternalJoystickState.Disabled ||
				    _internalState == InternalJoystickState.Locked) {
					_reset = false;
				}
				else {
					_reset = value;
				}
			}
		}

		/// <summary>
		/// Screen-space positions from the gestures. _joystickStartPosition, by contrast, is in the
		/// back image's local space and anchors the nub and guide.
		/// </summary>
		protected Vector2 _startPosition, 
							_currentPosition;
		Action<Camera> _onTouchMovedUpdate;

		/// <summary>
		/// Kept squared so UpdateDeathZoneMove can compare against sqrMagnitude without a square
		/// root.
		/// </summary>
		protected float _sqrDeathZoneRadius;

		/// <summary>
		/// _joystickMaxMoveRadius is the scaled pull that counts as full power. _joystickPower is
		/// clamped to 0..1 by UpdateMove.
		/// </summary>
		protected float _joystickMaxMoveRadius, 
						_joystickPower;
		protected Vector2 _joystickDirection, 
							_joystickStartPosition;


		protected ButtonState _defaultButtonState, 
								_currentButtonState;

		protected VisualState _defaultJoystickState, 
								_currentJoystickState;

		/// <summary>
		/// Slime speed is the per-move-event shift of a free anchor. It is reset to zero on Idle,
		/// Disabled and Locked.
		/// </summary>
		float _joystickSlimeAcceleration;
		float _joystickSlimeSpeed;
		float _joystickSlimeMaxAcceleration;

		protected bool _useJoystick, 
						_useSlimeJoystick, 
						_joystickFreeAnchor;


//--------------------------------------[Monobehaviour]------------------------------------
		void OnEnable() {
			// Before Init no gestures exist yet, so there is nothing to reactivate.
			if (_init) {
				GestureController.ChangeGesturesActiveState(this, true);
			}
		}

		void OnDisable() {
			GestureController.ChangeGesturesActiveState(this, false);
		}

		//--------------------------------------[Public]--------------------------------------
		public void Init(ITapJoystickHandler handler, int id, JoystickConfig config = null) {
			Init(handler, id, null, false, config);
		}

		/// <summary>
		/// Steps run in order: an override config replaces _config before the radius and
		/// ApplyConfig read it. _init is set only after ApplyConfig has registered gestures; from
		/// then on, OnEnable and the GestureController property may register them again.
		/// </summary>
		public void Init(ITapJoystickHandler handler, int id, Sprite icon, bool useJoystick, JoystickConfig config = null) {
			_handler = handler;
			_id = id;
			UseJoystick = useJoystick;
			Icon = icon;

			if (_imgBlocker != null && _imgBlocker.enabled) {
				_imgBlocker.enabled = false;
			}

			if (config != null) {
				_config = config;
			}

			// The radius is computed after an override config is assigned, so movedNub here
			// comes from the active config.
			if (_config.movedNub) {
				// Example: a back 200 wide and a nub 60 wide give 70, so the nub's edge stays
				// inside the back. Without movedNub the radius is 100.
				_joystickMaxMoveRadius = (_imgBack.rectTransform.rect.size.x - _imgNub.rectTransform.rect.size.x) / 2f;
			}
			else {
				_joystickMaxMoveRadius = _imgBack.rectTransform.rect.size.x / 2f;
			}

			UpdateGuidePivot();

			ApplyConfig();

			// With flags already set, handler updates stay off until RemoveState clears the last
			// flag.
			if (_state == JoystickState.None) {
				_canUpdateHandler = (_handler != null);
			}

			_init = true;

			// Passes through the flag mapping, so Init with flags set lands in Disabled or Locked.
			ChangeInternalState(InternalJoystickState.Idle);
		}

		public void ResetJoystick() {
			GestureController.ResetGestures(this);

			// Computed before RemoveState changes the state, so an interaction that was active
			// still gets OnCancel.
			var canBeCanceled = _internalState != InternalJoystickState.Idle &&
			                    _internalState != InternalJoystickState.Disabled &&
			                    _internalState != InternalJoystickState.Locked;
			if (_canUpdateHandler) {
				if (canBeCanceled) {
					_handler.OnCancel(_id);
				}
			}

			// Clears every flag at once. With no flags set, RemoveState returns at once.
			RemoveState(_state);
			ChangeInternalState(InternalJoystickState.Idle);

			_isTouchInProgress = false;

			// The state is now Idle, so the setter forces the flag to false, discarding any reset
			// raised by RemoveState.
			reset = false;
		}

		public void RefreshJoystick() {
			GestureController.RefreshGestures(this);
		}

		public void AddState(JoystickState state) {
			// Returns if any requested bit is already set.
			if ((_state & state) != 0) {
				return;
			}

			_state |= state;
			// Read before the state changes, so a press or drag in progress is cancelled on the
			// handler before updates are switched off.
			var canBeCanceled = _internalState != InternalJoystickState.Idle &&
			                    _internalState != InternalJoystickState.Disabled &&
			                    _internalState != InternalJoystickState.Locked;
			var stateToApply = _internalState;
			ApplyState(ref stateToApply);
			ChangeInternalState(stateToApply);

			if (_state != JoystickState.None) {
				if (_canUpdateHandler) {
					if (canBeCanceled) {
						_handler.OnCancel(_id);
					}
				}

				_canUpdateHandler = false;
			}
		}

		/// <summary>
		/// Returns unless at least one requested bit is set. While other flags remain, the state
		/// stays mapped to Disabled or Locked.
		/// </summary>
		public void RemoveState(JoystickState state) {
			if ((_state & state) == 0) {
				return;
			}

			_state = _state & ~state;
			var currState = _internalState;
			ApplyState(ref currState);

			if (_state == JoystickState.None) {
				// These config options apply only when the argument is exactly Blocked or
				// Disabled, not a combination.
				var withBlockUnlock = state == JoystickState.Blocked && _config.resetOnBlock;
				var withDisabledUnlock = state == JoystickState.Disabled && _config.resetOnDisable;
				if (withBlockUnlock || withDisabledUnlock) {
					currState = InternalJoystickState.Idle;
					_reset = _isTouchInProgress;
				}
				else if (currState == InternalJoystickState.Disabled || currState == InternalJoystickState.Locked) {
					if (_isTouchInProgress) {
						currState = InternalJoystickState.Moved;
						if (_cancelZone != null) {
							_cancelZone.TryReserveZone(this);
						}
					}
					else {
						currState = InternalJoystickState.Idle;
					}
				}

				_canUpdateHandler = (_handler != null);
			}

			ChangeInternalState(currState);
		}

		//-------------------------------------[Private]--------------------------------------
		void UpdateGuidePivot() {
			if (_imgGuide != null) {
				var p = new Vector2(0, 0.5f);
				var backRect = _imgBack.rectTransform.rect;
				var sizeScaled = backRect.size;
				p.x = -((sizeScaled.x * _imgBack.rectTransform.localScale.x + _config.guideOffset) /
				(_imgGuide.rectTransform.rect.size.x * _imgGuide.rectTransform.localScale.x) / 2f - 1);
				_imgGuide.rectTransform.pivot = p;
				_imgGuide.rectTransform.localPosition = Vector3.zero;
			}
		}

		void ApplyConfig() {
			AddGestures();

			_sqrDeathZoneRadius = _config.deathZoneRadius * _config.deathZoneRadius;

			// Defaults are reset to None first because GetButtonState and GetJoystickState start
			// from the current default. Otherwise a default from an earlier config could survive a
			// lookup that finds nothing.
			_defaultButtonState = ButtonState.None();
			_defaultButtonState = GetButtonState(InternalJoystickState.Idle);
			_currentButtonState = _defaultButtonState;
			_defaultJoystickState = VisualState.None();
			_defaultJoystickState = GetJoystickState(InternalJoystickState.Idle);
			_currentJoystickState = _defaultJoystickState;
			UseJoystick = _config.joystickStates.Length > 0;
			UseSlimeJoystick = _config.slimeJoystick;
			JoystickFreeAnchor = _config.freeAnchor;
			_joystickSlimeAcceleration = _config.slimeAcceleration;
			_joystickSlimeMaxAcceleration = _config.slimeMaxAcceleration;
		}

		/// <summary>
		/// Removing first keeps repeated calls from stacking gestures. A negative tapTime or
		/// longPressTime leaves that gesture out, while the MetaGesture that delivers begin, move,
		/// end and cancel is always added.
		/// </summary>
		void AddGestures() {
			GestureController.RemoveGesturesForHandler(this);

			if (_config.tapTime >= 0f) {
				GestureController.AddGesture(new TapGesture(this, _config.tapTime));
			}

			if (_config.longPressTime >= 0f) {
				GestureController.AddGesture(new LongPressGesture(this, _config.longPressTime));
			}

			GestureController.AddGesture(new MetaGesture(this));
		}

		/// <summary>
		/// Shows the blocker image exactly while Blocked is set, then maps the requested state
		/// through the flags.
		/// </summary>
		void ApplyState(ref InternalJoystickState nextState) {
			var blocked = ((_state & JoystickState.Blocked) != 0);
			if (_imgBlocker != null && _imgBlocker.enabled != blocked) {
				_imgBlocker.enabled = blocked;
			}

			nextState = GetNextInternalStateForCurrentState(nextState);
		}

		/// <summary>
		/// Precedence is Blocked, then Disabled, then Locked. Blocked and Disabled both map to the
		/// Disabled internal state. With no flags, the requested state passes through unchanged.
		/// </summary>
		InternalJoystickState GetNextInternalStateForCurrentState(InternalJoystickState nextState){
			var handled = false;
			if ((_state & JoystickState.Blocked) != 0) {
				nextState = InternalJoystickState.Disabled;
				handled = true;
			}

			if (!handled && (_state & JoystickState.Disabled) != 0) {
				nextState = InternalJoystickState.Disabled;
				handled = true;
			}

			if (!handled && (_state & JoystickState.Locked) != 0) {
				nextState = InternalJoystickState.Locked;
				handled = true;
			}

			return nextState;
		}

		void ChangeInternalState(InternalJoystickState nextState) {
			nextState = GetNextInternalStateForCurrentState(nextState);

			// Visual states are looked up only on a real change, but the images are refreshed on
			// every call.
			if (nextState != _internalState) {
				_currentButtonState = GetButtonState(nextState);
				_currentJoystickState = GetJoystickState(nextState);
			}

			UpdateButtonVisual();
			UpdateJoystickVisual();

			// Each case acts on the requested state before _internalState is updated at the end.
			switch (nextState) {
			case InternalJoystickState.Idle:
				_imgNub.rectTransform.anchoredPosition = Vector2.zero;
				_onTouchMovedUpdate = UpdateDeathZoneMove;
				_sqrDeathZoneRadius = _config.deathZoneRadius * _config.deathZoneRadius;
				if (_cancelZone != null) {
					// Idle recentres the nub but keeps _joystickStartPosition. Only Disabled and
					// Locked zero it.
					_cancelZone.ReleaseZone(this);
				}
				_joystickSlimeSpeed = 0;
				break;

			case InternalJoystickState.Pressed:
				if (_cancelZone != null && _state == JoystickState.None) {
					_cancelZone.TryReserveZone(this);
				}

				_imgNub.rectTransform.anchoredPosition = _joystickStartPosition;
				_imgGuide.rectTransform.anchoredPosition = _joystickStartPosition;
				break;

			case InternalJoystickState.LongPresses:
				_sqrDeathZoneRadius = _config.longPressDeathZoneRadius * _config.longPressDeathZoneRadius;
				break;

			case InternalJoystickState.Moved:
				_imgNub.rectTransform.anchoredPosition = _joystickStartPosition;
				_imgGuide.rectTransform.anchoredPosition = _joystickStartPosition;
				if (_config.movedNub) {
					// Example: start (0,0), direction (1,0), radius 70, power 0.5 puts the nub at
					// (35,0).
					_imgNub.rectTransform.anchoredPosition = (_joystickStartPosition + _joystickDirection * (_joystickMaxMoveRadius * _joystickPower));
				}

				var angles = _imgGuide.transform.localRotation.eulerAngles;
				// Vector2.Angle gives 0..180, and the sign of y picks the lower half. Direction
				// (0,−1) gives 90 × −1 = −90 degrees.
				angles.z = Vector2.Angle(Vector2.right, _joystickDirection) * Mathf.Sign(_joystickDirection.y);
				_imgGuide.transform.localRotation = Quaternion.Euler(angles);
				break;

			case InternalJoystickState.CanCancel:
				_imgNub.rectTransform.anchoredPosition = _joystickStartPosition;
				_imgGuide.rectTransform.anchoredPosition = _joystickStartPosition;
				if (_config.movedNub) {
					_imgNub.rectTransform.anchoredPosition = (_joystickStartPosition + _joystickDirection * (_joystickMaxMoveRadius * _joystickPower));
				}

				var q = _imgGuide.transform.localRotation.eulerAngles;
				q.z = Vector2.Angle(Vector2.right, _joystickDirection) * Mathf.Sign(_joystickDirection.y);
				_imgGuide.transform.localRotation = Quaternion.Euler(q);
				break;

			case InternalJoystickState.Disabled:
				_joystickStartPosition = Vector2.zero;
				_imgNub.rectTransform.anchoredPosition = Vector2.zero;
				_onTouchMovedUpdate = UpdateDeathZoneMove;
				_joystickSlimeSpeed = 0;
				if (_cancelZone != null) {
					_cancelZone.ReleaseZone(this);
				}
				break;

			case InternalJoystickState.Locked:
				_joystickStartPosition = Vector2.zero;
				_imgNub.rectTransform.anchoredPosition = Vector2.zero;
				_onTouchMovedUpdate = UpdateDeathZoneMove;
				_joystickSlimeSpeed = 0;
				if (_cancelZone != null) {
					_cancelZone.ReleaseZone(this);
				}
				break;
			}

			_internalState = nextState;
		}

		/// <summary>
		/// Writes happen only when a value differs. Icon tint and scale apply only while an icon
		/// sprite exists, and a button with no sprite is made fully transparent. Scale is compared
		/// on x and applied uniformly.
		/// </summary>
		void UpdateButtonVisual() {
			if (_imgIcon.sprite != null) {
				if (_imgIcon.color != _currentButtonState.iconColor) {
					_imgIcon.color = _currentButtonState.iconColor;
				}
				if (_imgIcon.transform.localScale.x != _currentButtonState.iconScale) {
					_imgIcon.transform.localScale = new Vector3(_currentButtonState.iconScale,
						_currentButtonState.iconScale, _currentButtonState.iconScale);
				}
			}

			if (_imgButton.sprite != _currentButtonState.image) {
				_imgButton.sprite = _currentButtonState.image;
			}
			if (_imgButton.sprite == null) {
				_imgButton.color = Color.clear;
			}
			else {
				if (_imgButton.color != _currentButtonState.color) {
					_imgButton.color = _currentButtonState.color;
				}
				if (_imgButton.transform.localScale.x != _currentButtonState.scale) {
					_imgButton.transform.localScale = new Vector3(_currentButtonState.scale, _currentButtonState.scale, _currentButtonState.scale);
				}
			}
		}

		/// <summary>
		/// Back, nub and guide share one colour and scale from the visual state. The guide pivot is
		/// recomputed because UpdateGuidePivot reads the guide's localScale.
		/// </summary>
		void UpdateJoystickVisual() {
			if (_imgBack.sprite != _currentJoystickState.back) {
				_imgBack.sprite = _currentJoystickState.back;
			}
			if (_imgBack.sprite == null) {
				_imgBack.color = Color.clear;
			}
			else {
				if (_imgBack.color != _currentJoystickState.color) {
					_imgBack.color = _currentJoystickState.color;
				}
				if (_imgBack.transform.localScale.x != _currentJoystickState.scale) {
					_imgBack.transform.localScale = new Vector3(_currentJoystickState.scale, _currentJoystickState.scale, _currentJoystickState.scale);
				}
			}

			if (_imgNub.sprite != _currentJoystickState.nub) {
				_imgNub.sprite = _currentJoystickState.nub;
			}
			if (_imgNub.sprite == null) {
				_imgNub.color = Color.clear;
			}
			else {
				if (_imgNub.color != _currentJoystickState.color) {
					_imgNub.color = _currentJoystickState.color;
				}
				if (_imgNub.transform.localScale.x != _currentJoystickState.scale) {
					_imgNub.transform.localScale = new Vector3(_currentJoystickState.scale, _currentJoystickState.scale, _currentJoystickState.scale);
				}
			}

			if (_imgGuide.sprite != _currentJoystickState.guide) {
				_imgGuide.sprite = _currentJoystickState.guide;
			}
			if (_imgGuide.sprite == null) {
				_imgGuide.color = Color.clear;
			}
			else {
				if (_imgGuide.color != _currentJoystickState.color) {
					_imgGuide.color = _currentJoystickState.color;
				}
				if (_imgGuide.transform.localScale.x != _currentJoystickState.scale) {
					_imgGuide.transform.localScale = new Vector3(_currentJoystickState.scale, _currentJoystickState.scale, _currentJoystickState.scale);
				}

				UpdateGuidePivot();
			}
		}

		/// <summary>
		/// Tries an exact state match first. Then, in order, each entry of Constants.fallbackMap
		/// for that state is tried, and the first config entry matching one wins. If none match,
		/// the default state is returned.
		/// </summary>
		VisualState GetJoystickState(InternalJoystickState state) {
			var st = _defaultJoystickState;
			if (_useJoystick) {
				var found = false;
				var j = _config.joystickStates.Length;
				for (var i = 0; i < j; ++i) {
					if (_config.joystickStates[i].state == state) {
						st = _config.joystickStates[i];
						found = true;
						break;
					}
				}

				if (!found) {
					var fallbackStates = Internal.Constants.fallbackMap[(int)state];
					var count = fallbackStates.Length;
					InternalJoystickState fallbackState;
					for (var i = 0; i < count; i++) {
						fallbackState = (InternalJoystickState)fallbackStates[i];
						for (var k = 0; k < j; ++k) {
							if (_config.joystickStates[k].state == fallbackState) {
								st = _config.joystickStates[k];
								found = true;
								break;
							}
						}
						if (found) {
							break;
						}
					}
				}
			}

			return st;
		}

		/// <summary>
		/// Same lookup as GetJoystickState, but it runs even when UseJoystick is false.
		/// </summary>
		ButtonState GetButtonState(InternalJoystickState state) {
			var st = _defaultButtonState;

			var found = false;
			var i = _config.buttonStates.Length;
			for (var q = 0; q < i; ++q) {
				if (_config.buttonStates[q].state == state) {
					st = _config.buttonStates[q];
					found = true;
					break;
				}
			}

			if (!found) {
				var fallbackStates = Internal.Constants.fallbackMap[(int)state];
				var count = fallbackStates.Length;
				InternalJoystickState fallbackState;
				for (var w = 0; w < count; w++) {
					fallbackState = (InternalJoystickState)fallbackStates[w];
					for (var e = 0; e < i; ++e) {
						if (_config.buttonStates[e].state == fallbackState) {
							st = _config.buttonStates[e];
							found = true;
							break;
						}
					}
					if (found) {
						break;
					}
				}
			}

			return st;
		}

		/// <summary>
		/// Example: a radius of 10 gives 100. A move of (6,8) has a squared distance of 100, which
		/// is not greater, so nothing happens. A move of (6,9) gives 117, so UpdateMove runs at
		/// once and the first move over the line is not lost.
		/// </summary>
		void UpdateDeathZoneMove(Camera camera) {
			var deathZoneViolationSqrDist = (_currentPosition - _startPosition).sqrMagnitude;
			if (deathZoneViolationSqrDist > _sqrDeathZoneRadius) {
				UpdateMove(camera);
				_onTouchMovedUpdate = UpdateMove;
			}
		}

		void UpdateMove(Camera camera) {
			// Checked before any anchor shift, against the raw touch position.
			var cancelZoneCheck = _cancelZone != null && _cancelZone.IsZoneContainTouch(_currentPosition, camera);

			_joystickDirection = _currentPosition - _startPosition;
			// GestureController.Scale turns the screen delta into the same units as the max
			// radius. Example: delta (30,40), scale (1,1) and radius 100 give direction (0.6,0.8)
			// and power 0.5.
			_joystickDirection = Vector2.Scale(_joystickDirection, GestureController.Scale);
			_joystickPower = _joystickDirection.magnitude;
			_joystickDirection /= _joystickPower;
			_joystickPower /= _joystickMaxMoveRadius;

	        // Slime runs only with a free anchor, slime enabled, a pull past full power and a
	        // nonzero start. The anchor is dragged toward the finger by a speed that grows by the
	        // acceleration while below half the excess pull, and is capped by
	        // slimeMaxAcceleration.
	        if (_joystickFreeAnchor && UseSlimeJoystick && _joystickPower > 1f) {
				if (_joystickStartPosition != Vector2.zero) {
					var currPath = (_joystickPower - 1f) * _joystickMaxMoveRadius;
					if (currPath > 0) {
						if (_joystickSlimeSpeed * 2f > currPath) {
							_joystickSlimeSpeed -= _joystickSlimeAcceleration;

							if (_joystickSlimeSpeed <= 0f) {
								_joystickSlimeSpeed = currPath;
							}
						}
						else {
							if (_joystickSlimeSpeed < _joystickSlimeAcceleration) {
								// Example: power 1.3 with radius 100 gives an excess of 30. With
								// speed 0 and acceleration 5 the speed becomes 5. At the next
								// event, with an excess of 25, it grows to 10 because 20 is not
								// above 25.
								_joystickSlimeSpeed = Mathf.Min(currPath, _joystickSlimeAcceleration);
							}
							else {
								_joystickSlimeSpeed += _joystickSlimeAcceleration;
								if (_joystickSlimeSpeed * 2f > currPath) {
									_joystickSlimeSpeed -= _joystickSlimeAcceleration;
								}
							}

							_joystickSlimeSpeed = Mathf.Min(_joystickSlimeSpeed, _joystickSlimeMaxAcceleration);
						}
					}
					else {
						_joystickSlimeSpeed = 0;
					}

					var ds = _joystickDirection * _joystickSlimeSpeed;
					_joystickStartPosition += ds;

					// The same shift is applied to the screen start, divided by the scale, so
					// screen and local anchors stay aligned.
					ds.x = ds.x / GestureController.Scale.x;
					ds.y = ds.y / GestureController.Scale.y;
					_startPosition += ds;
				}
			}

			// Clamping comes after slime so the excess pull above 1 can drive the anchor.
			_joystickPower = Mathf.Clamp(_joystickPower, 0f, 1f);

			if (cancelZoneCheck) {
				ChangeInternalState(InternalJoystickState.CanCancel);
			}
			else {
				ChangeInternalState(InternalJoystickState.Moved);
			}

			if (_canUpdateHandler) {
				// Reported after the state change, with the cancel-zone result, so the handler can
				// tell a pull that would cancel on release.
				_handler.OnMove(_id, _joystickPower, _joystickDirection, cancelZoneCheck);
			}
		}
	}
}
